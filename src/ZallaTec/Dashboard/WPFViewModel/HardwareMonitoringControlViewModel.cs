/*
 * Shows hardware readings (fan speed and mode, temperature, LED intensity, USB power settings and
 * per-disk SMART status) as bindable properties for a WPF view, and sends the user's edits back to
 * a remote service and the registry. The constructor checks that a named Windows service is
 * running, registers an event log source, and opens a named-pipe channel to the service. It then
 * reads the blink flag from the registry, loads first values straight into the backing fields, and
 * starts a 30-second polling timer. Each nested command class is stateless and takes the view
 * model as its parameter: one applies LED intensity right away, one writes every setting, one
 * reloads every setting, and one rebuilds the disk lists. RefreshDisks is shared by the
 * constructor, the timer and the commands, and it replaces both disk collections instead of
 * editing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;

using System.ServiceProcess;

using System.ServiceModel;

using LedManager;
using System.Security.AccessControl;

using System.Diagnostics;
using System.Timers;

using ZallaTec.Dashboard.Resources;
using Localization = ZallaTec.Dashboard.Resources.Localization;

namespace ZallaTec.Dashboard.WPFViewModel
{
    /// <summary>
    /// ViewModel for the hardware monitoring control.
    /// </summary>
    class HardwareMonitoringControlViewModel : INotifyPropertyChanged
    {

        #region private variable

        // The number of milliseconds between computer refresh operations.
        private const int REFRESH_TIME = 30000;
        
        /// <summary>
        /// The 30000 ms interval gives a tick every 30 seconds. The timer only starts at the end of
        /// the constructor, once the service channel exists. System.Timers.Timer raises Elapsed on
        /// a thread-pool thread, not on the UI thread.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer(REFRESH_TIME);

        // The path of the GarvoFen's registry key.
        private string REGKEY = global::ZallaTec.Dashboard.Resources.String.LACIEREGKEY;
        
        // The source name used in the computer's events log.
        protected string _source = global::ZallaTec.Dashboard.Resources.String.SOURCELOG;

        // The name of the computer's events log.
        protected string _eventLog = global::ZallaTec.Dashboard.Resources.String.EVENTLOG;

        // The remote service object
        private LedManager.IRemoteService service;

        // Computer variables
        /// <summary>
        /// The LED intensity.
        /// </summary>
        private int _ledIntensity;

        /// <summary>
        /// The spinning rate of the fan.
        /// </summary>
        private int _fanSpeed;

        /// <summary>
        /// The temperature of the computer.
        /// </summary>
        private string _temperatureValue;

        /// <summary>
        /// The operation mode of the fan.
        /// </summary>
        private int _fanMode;

        /// <summary>
        /// Holds the disks sorted by ascending DiskPosition. RefreshDisks swaps in a whole new
        /// collection each time rather than changing this one.
        /// </summary>
        private ObservableCollection<DiskInfo> _diskInfos;
        
        /// <summary>
        /// Holds raw SMART readings. RefreshDisks matches each reading to its DiskInfo by
        /// DiskPosition.
        /// </summary>
        private ObservableCollection<DiskSmartInfo> _diskSmartInfos;

        /// <summary>
        /// The flag indicating if the computer's USB ports are powered.
        /// </summary>
        private bool _usbPower;

        /// <summary>
        /// The flag indicating what should be the state of the computer's USB ports
        /// after electric problem.
        /// </summary>
        private int _usbPowerResume;

        /// <summary>
        /// The command objects keep no state. Each Execute casts its parameter to this view model,
        /// so the caller must pass the view model itself as the command parameter.
        /// </summary>
        private ICommand _setIntensity = new SetIntensityCommand();
        private ICommand _validate = new ValidateCommand();
        private ICommand _cancel = new CancelCommand();

        /// <summary>
        /// Does the same work that the timer and the Validate and Cancel commands do through
        /// RefreshDisks.
        /// </summary>
        private ICommand _refreshDisksCommand = new DiskListRefreshCommand();

        // Garvofen's Smart and Fan variable
        private bool _smartBlink = true;


        #endregion private variable

        #region public variable for binding

        /// <summary>
        /// The actual LED intensity value.
        /// </summary>
        public int LedIntensity
        {
            get { return _ledIntensity; }
            // Every bound setter stores the value and then raises PropertyChanged, even when the
            // value has not changed.
            set
            {
                _ledIntensity = value;
                OnPropertyChanged("LedIntensity");
            }
        }

        /// <summary>
        /// The actual fan rate of the speed.
        /// </summary>
        public int FanSpeed
        {
            get { return _fanSpeed; }
            set
            {
                _fanSpeed = value;
                OnPropertyChanged("FanSpeed");
            }
        }

        /// <summary>
        /// The actual temperature of the computer.
        /// </summary>
        public string TemperatureValue
        {
            get { return _temperatureValue; }
            set
            {
                _temperatureValue = value;
                OnPropertyChanged("TemperatureValue");
            }
        }

        /// <summary>
        /// The actual operation mode of the fan.
        /// </summary>
        public int FanMode
        {
            // The codes are 0 for the default duty-cycle mode and 1 for the maximum mode. Validate
            // and Cancel translate between these codes and the service's values.
            get { return _fanMode; }
            set
            {
                _fanMode = value;
                OnPropertyChanged("FanMode");
            }
        }

        /// <summary>
        /// The actual list of the computer's disk status.
        /// </summary>
        public ObservableCollection<DiskInfo> DiskInfos
        {
            get { return _diskInfos; }
            set
            {
                _diskInfos = value;
                OnPropertyChanged("DiskInfos");
            }
        }
        /// <summary>
        /// Unlike DiskInfos, this list is not sorted. It keeps whatever order GetDisksSmartInfo
        /// returns.
        /// </summary>
        public ObservableCollection<DiskSmartInfo> DiskSmartInfos
        {
            get { return _diskSmartInfos; }
            set
            {
                _diskSmartInfos = value;
                OnPropertyChanged("DiskSmartInfos");
            }
        }

        /// <summary>
        /// The actual flag indicating if the computer's USB ports are powered.
        /// </summary>
        public bool UsbPower
        {
            get { return _usbPower; }
            set
            {
                _usbPower = value;
                OnPropertyChanged("UsbPower");
            }
        }

        /// <summary>
        /// The actual flag indicating what should be the state of the computer's USB ports
        /// after electric problem.
        /// </summary>
        public int UsbPowerResume
        {
            // The codes are 0 for last state, 1 for power off and 2 for power on. They match the
            // ResumeMode switches in Validate, Cancel and the constructor.
            get { return _usbPowerResume; }
            set
            {
                _usbPowerResume = value;
                OnPropertyChanged("UsbPowerResume");
            }
        }

        /// <summary>
        /// The command to set the LED intensity.
        /// </summary>
        public ICommand SetIntensity
        {
            // Applies the level to the LEDs at once but does not save it; only Validate saves the
            // intensity.
            get { return _setIntensity; }
        }

        /// <summary>
        /// The command to validate modifications.
        /// </summary>
        public ICommand GetValidate
        {
            get { return _validate; }
        }

        /// <summary>
        /// The command to cancel modifications.
        /// </summary>
        public ICommand GetCancel
        {
            get { return _cancel; }
        }

        /// <summary>
        /// Retrieves disk information and refreshes the list box.
        /// </summary>
        public ICommand RefreshDisksCommand
        {
            get { return _refreshDisksCommand; }
        }

        /// <summary>
        /// Gets or sets the flag indicating blink for bad smart disks
        /// </summary>
        public bool SmartBlink
        {
            // Saved as registry value 1 or 0 by Validate. It decides whether disks that fail SMART
            // get the bad-smart LED colour or are all shown as healthy.
            get { return _smartBlink; }
            set
            {
                _smartBlink = value;
                OnPropertyChanged("SmartBlink");
            }
        }
        #endregion public variable for binding

        /// <summary>
        /// Sends the current LedIntensity to the service as a hardware level, without saving
        /// anything.
        /// </summary>
        public class SetIntensityCommand : ICommand
        {
            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                HardwareMonitoringControlViewModel hcvm = (HardwareMonitoringControlViewModel)parameter;

                short myValue = 0;
                // Maps the 0–7 slider range to controller constants. For example, LedIntensity 3
                // gives LED_LVL_3, while any value outside the range, such as -1 or 8, falls back
                // to LED_LVL_0.
                switch (hcvm.LedIntensity)
                {
                    case 0: myValue = LedManager.LedController.LED_LVL_0; break;
                    case 1: myValue = LedManager.LedController.LED_LVL_1; break;
                    case 2: myValue = LedManager.LedController.LED_LVL_2; break;
                    case 3: myValue = LedManager.LedController.LED_LVL_3; break;
                    case 4: myValue = LedManager.LedController.LED_LVL_4; break;
                    case 5: myValue = LedManager.LedController.LED_LVL_5; break;
                    case 6: myValue = LedManager.LedController.LED_LVL_6; break;
                    case 7: myValue = LedManager.LedController.LED_LVL_7; break;
                    default: myValue = LedManager.LedController.LED_LVL_0; break;
                }
                // The same level goes to both the POSILOCK and the USBONOFF LEDs.
                hcvm.service.SetLedMode(LedManager.LedController.POSILOCK, myValue);
                hcvm.service.SetLedMode(LedManager.LedController.USBONOFF, myValue);
            }
            #endregion
        }

        /// <summary>
        /// Commits all pending edits. It sends LED intensity, fan mode and USB settings to the
        /// service, writes USB and blink settings to the registry, and then recolours the disk
        /// LEDs.
        /// </summary>
        public class ValidateCommand : ICommand
        {
            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                HardwareMonitoringControlViewModel hcvm = (HardwareMonitoringControlViewModel)parameter;

                // Saves the intensity; SetIntensity only applied it to the hardware.
                hcvm.service.SetRegIntensity(hcvm.LedIntensity);

                string action = "";
                // FanMode 1 selects the maximum speed mode; 0 and any unknown code select the
                // default mode.
                switch (hcvm.FanMode)
                {
                    case 0: action = LedManager.LedController.DEFAULT_FAN_SPEED_MODE; break;
                    case 1: action = LedManager.LedController.DEFAULT_FAN_SPEED_MODE_MAX; break;
                    default: action = LedManager.LedController.DEFAULT_FAN_SPEED_MODE; break;
                }
                hcvm.service.SetDutyCycle(action);

                string mode = "";
                // Each case picks the registry string and also tells the service the matching
                // ResumeMode. An unknown code is treated as last state.
                switch (hcvm.UsbPowerResume)
                {
                    case 0: mode = LedManager.LedController.AFTER_POWER_FAIL_LAST; hcvm.service.SetUSBPowerResume(LedManager.LedController.ResumeMode.LAST_STATE); break;
                    case 1: mode = LedManager.LedController.AFTER_POWER_FAIL_OFF; hcvm.service.SetUSBPowerResume(LedManager.LedController.ResumeMode.POWER_OFF); break;
                    case 2: mode = LedManager.LedController.AFTER_POWER_FAIL_ON; hcvm.service.SetUSBPowerResume(LedManager.LedController.ResumeMode.POWER_ON); break;
                    default: mode = LedManager.LedController.AFTER_POWER_FAIL_LAST; hcvm.service.SetUSBPowerResume(LedManager.LedController.ResumeMode.LAST_STATE); break;
                }

                // A local LedController writes these two registry values in addition to the
                // service calls.
                LedManager.LedController ledController = new LedManager.LedController();
                ledController.SetRegValue(LedManager.LedController.AFTER_POWER_FAIL_KEY, mode);
                // USB power is stored in the registry as the string "1" or "0", not as a number.
                string power = "0";
                if (hcvm.UsbPower)
                {
                    power = "1";
                }
                hcvm.service.SetUSBPower(hcvm.UsbPower);
                ledController.SetRegValue(LedManager.LedController.POWER_USB_KEY, power);

                // Runs before the LED loop so that DiskInfos and each disk's SmartStatus are
                // current when colours are chosen.
                hcvm.RefreshDisks();

                // The key is opened writable, and created if it is missing, so that SetValue below
                // succeeds.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(hcvm.REGKEY, true);
                if (registryKey == null)
                {
                    registryKey = Registry.LocalMachine.CreateSubKey(hcvm.REGKEY);
                }

                // With blinking on, only disks whose SmartStatus is false get HDD_BAD_SMART. The
                // LEDs of the other disks are left as they are.
                if (hcvm.SmartBlink)
                {
                    registryKey.SetValue(global::ZallaTec.Dashboard.Resources.String.LACIEREGVALUE, 1);
                    // Set the led color to red for all disk having a smart status at false.
                    foreach (DiskInfo d in hcvm.DiskInfos)
                    {
                        if (!d.SmartStatus)
                        {
                            hcvm.service.updateWSSLed(d.DiskPosition, LedManager.LedController.HDD_BAD_SMART);
                        }
                    }
                }
                else
                {
                    registryKey.SetValue(global::ZallaTec.Dashboard.Resources.String.LACIEREGVALUE, 0);
                    foreach (DiskInfo d in hcvm.DiskInfos)
                    {
                        // With blinking off, every disk is set to healthy, whether failing or not.
                        hcvm.service.updateWSSLed(d.DiskPosition, LedManager.LedController.HDD_HEALTHY);
                    }
                }
                // Closes the key on the normal path only. An exception in the loops above skips
                // this call.
                registryKey.Close();
            }
            #endregion

        }

        /// <summary>
        /// Drops unsaved edits by reloading every setting from the registry and the service. It
        /// follows the constructor's loading steps but goes through the properties, so the view
        /// gets change notifications.
        /// </summary>
        public class CancelCommand : ICommand
        {
            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                HardwareMonitoringControlViewModel hcvm = (HardwareMonitoringControlViewModel)parameter;

                // Get the key for blink option
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(hcvm.REGKEY, true);
                // If the key is missing, it is created with blinking on (1), but SmartBlink itself
                // is not changed in this branch.
                if (registryKey == null)
                {
                    registryKey = Registry.LocalMachine.CreateSubKey(hcvm.REGKEY);
                    registryKey.SetValue(global::ZallaTec.Dashboard.Resources.String.LACIEREGVALUE, 1);
                }
                else
                {
                    // Falls back to 1 when the value is absent. The (int) cast needs the value to
                    // be stored as a DWORD.
                    int choice = (int)registryKey.GetValue(global::ZallaTec.Dashboard.Resources.String.LACIEREGVALUE, 1);
                    // Only 1 turns blinking on; 0 or any other number turns it off.
                    if (choice == 1)
                    {
                        hcvm.SmartBlink = true;
                    }
                    else
                    {
                        hcvm.SmartBlink = false;
                    }
                }
                registryKey.Close();

                hcvm.FanSpeed = hcvm.service.GetFanSpeed();

                int mode = hcvm.service.GetFanMode();
                // Only FAN_MODE_MANUAL_DUTY_CYCLE shows as 1 (maximum). Manual RPM and unknown
                // modes both show as 0.
                switch (mode)
                {
                    case LedManager.LedController.FAN_MODE_DUTY_CYCLE: hcvm.FanMode = 0; break;
                    case LedManager.LedController.FAN_MODE_MANUAL_DUTY_CYCLE: hcvm.FanMode = 1; break;
                    case LedManager.LedController.FAN_MODE_MANUAL_RPM: hcvm.FanMode = 0; break;
                    default: hcvm.FanMode = 0; break;
                }

                // Reads the stored intensity back from the service, which sets the view's LED
                // level to the saved value.
                hcvm.LedIntensity = hcvm.service.OpenKeyGarvofen();

                hcvm.TemperatureValue = hcvm.service.GetTemperatureValue();

                // Rebuilds both disk collections from fresh service data, just as the timer does.
                hcvm.RefreshDisks();

                LedManager.LedController.ResumeMode resumeMode = hcvm.service.GetUSBPowerResume();
                // There is no default case, so an unrecognised mode leaves UsbPowerResume as it
                // was.
                switch (resumeMode)
                {
                    case LedManager.LedController.ResumeMode.LAST_STATE: hcvm.UsbPowerResume = 0; break;
                    case LedManager.LedController.ResumeMode.POWER_OFF: hcvm.UsbPowerResume = 1; break;
                    case LedManager.LedController.ResumeMode.POWER_ON: hcvm.UsbPowerResume = 2; break;
                }

                // Restores the live USB power state, which replaces any unsaved toggle in the
                // view.
                hcvm.UsbPower = hcvm.service.GetUSBPower();
            }

            #endregion
        }

        /// <summary>
        /// Command used to update disk information display.
        /// </summary>
        public class DiskListRefreshCommand : ICommand
        {
            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// Reads the disk informations and bounds them to the disk list.
            /// </summary>
            /// <param name="parameter">The hardware monitoring view model.</param>
            public void Execute(object parameter)
            {
                // The parameter must be this view model; RefreshDisks does all the work.
                HardwareMonitoringControlViewModel viewModel = (HardwareMonitoringControlViewModel)parameter;
                viewModel.RefreshDisks();
            }
            #endregion
        }

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="HardwareMonitoringControlViewModel"/> class.
        /// </summary>
        public HardwareMonitoringControlViewModel()
        {
            // Chooses the registry path by platform before any registry access, replacing the
            // value the field started with.
            if (LedManager.LedController.GetPlatform() == LedManager.LedController.Platform.X64)
            {
                REGKEY = LedManager.LedController.HKLMNT6;
            }
            else
            {
                REGKEY = LedManager.LedController.HKLMNT5;
            }

            // Starting of the GarvoFen Service.
            System.ServiceProcess.ServiceController hwmService = null;
            System.ServiceProcess.ServiceController[] scServices;
            // Looks through all installed services for an exact, case-sensitive name match, then
            // builds a new controller for that name.
            scServices = System.ServiceProcess.ServiceController.GetServices();
            foreach (System.ServiceProcess.ServiceController scTemp in scServices)
            {
                if (scTemp.ServiceName.Equals("GarvoFenHWM"))
                {
                    hwmService = new ServiceController("GarvoFenHWM");
                }
            }
            // A missing service only shows a message. Construction goes on, and the pipe channel
            // below is still created.
            if (hwmService == null)
            {
                System.Windows.MessageBox.Show(Localization.ErrorMissingService);
            }
            else
            {
                try
                {
                    // A start is attempted only when the service is not running. WaitForStatus
                    // waits at most 20 seconds and throws if the status is not reached; the
                    // exception is reported and rethrown, so construction fails.
                    if (hwmService.Status != ServiceControllerStatus.Running)
                    {
                        hwmService.Start();
                        hwmService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 20));
                    }
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show(Localization.ErrorLaunchService);
                    throw;
                }
            }

            // Creation of the events' log
            if (!EventLog.SourceExists(_source))
            {
                // RefreshDisks writes to this source when a SMART reading cannot be matched to a
                // disk.
                EventLog.CreateEventSource(_source, _eventLog);
            }

            // Create a proxy to communicate with the GarvoFen service.
            ChannelFactory<LedManager.IRemoteService> factory = new ChannelFactory<LedManager.IRemoteService>(new NetNamedPipeBinding() { TransferMode = TransferMode.Streamed }, @"net.pipe://localhost/DraraRix");
            // The factory uses a streamed named-pipe binding to a local endpoint, and it is opened
            // before the channel is created from it.
            factory.Open();
            // All later hardware reads and writes go through this channel.
            service = RemoteServiceChannel.Create(factory);

            // Get the registry key for part status color
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(REGKEY, true);
            // Same registry logic as in CancelCommand: a missing key is created with blinking on,
            // and an existing one is read with 1 as the default.
            if (registryKey == null)
            {
                registryKey = Registry.LocalMachine.CreateSubKey(REGKEY);
                registryKey.SetValue(global::ZallaTec.Dashboard.Resources.String.LACIEREGVALUE, 1);
            }
            else
            {
                int choice = (int)registryKey.GetValue(global::ZallaTec.Dashboard.Resources.String.LACIEREGVALUE, 1);
                if (choice == 1)
                {
                    _smartBlink = true;
                }
                else
                {
                    _smartBlink = false;
                }
            }
            registryKey.Close();

            // Backing fields are set directly during construction, so no PropertyChanged events
            // fire here.
            _fanSpeed = service.GetFanSpeed();

            // Same mapping as in CancelCommand: only manual duty cycle becomes 1, and everything
            // else becomes 0.
            int mode = service.GetFanMode();
            switch (mode)
            {
                case LedManager.LedController.FAN_MODE_DUTY_CYCLE: _fanMode = 0; break;
                case LedManager.LedController.FAN_MODE_MANUAL_DUTY_CYCLE: _fanMode = 1; break;
                case LedManager.LedController.FAN_MODE_MANUAL_RPM: _fanMode = 0; break;
                default: _fanMode = 0; break;
            }

            _ledIntensity = service.OpenKeyGarvofen();
            
            _temperatureValue = service.GetTemperatureValue();

            // Bind the disks information to the listbox
            List<DiskInfo> tempData = service.GetDisksInfo();
            // These first collections are replaced almost at once by the RefreshDisks call below,
            // which fetches the data again and applies the SMART results.
            tempData.Sort((d1, d2) => d1.DiskPosition.CompareTo(d2.DiskPosition));
            _diskInfos = new ObservableCollection<DiskInfo>(tempData);
            _diskSmartInfos = new ObservableCollection<DiskSmartInfo>(service.GetDisksSmartInfo());
            RefreshDisks();

            // There is no default case, so an unknown mode leaves the field at 0 (last state).
            LedManager.LedController.ResumeMode resumeMode = service.GetUSBPowerResume();
            switch (resumeMode)
            {
                case LedManager.LedController.ResumeMode.LAST_STATE: _usbPowerResume = 0; break;
                case LedManager.LedController.ResumeMode.POWER_OFF: _usbPowerResume = 1; break;
                case LedManager.LedController.ResumeMode.POWER_ON: _usbPowerResume = 2; break;
            }

            _usbPower = service.GetUSBPower();

            // The handler is attached before the timer is enabled, so the first tick, about 30
            // seconds later, already has a handler.
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            timer.Enabled = true;
        }

        #endregion Constructor

        /// <summary>
        /// Each tick reloads only fan speed, temperature and the disks. Fan mode, LED intensity and
        /// USB settings change only through the commands.
        /// </summary>
        private void timer_Elapsed(object e, ElapsedEventArgs args)
        {
            FanSpeed = service.GetFanSpeed();
            TemperatureValue = service.GetTemperatureValue();
            RefreshDisks();
        }

        /// <summary>
        /// Refreshes the information about the disks.
        /// </summary>
        private void RefreshDisks()
        {
            // Fetches the disks again, sorts them by DiskPosition, and builds new collections so
            // that the bound ones are replaced rather than edited.
            List<DiskInfo> tempData = service.GetDisksInfo();
            tempData.Sort((d1, d2) => d1.DiskPosition.CompareTo(d2.DiskPosition));
            ObservableCollection<DiskInfo> diskInfos = new ObservableCollection<DiskInfo>(tempData);

            ObservableCollection<DiskSmartInfo> diskSmartInfos = new ObservableCollection<DiskSmartInfo>(service.GetDisksSmartInfo());

            // Here true means a SMART failure was found, which is the opposite of
            // DiskInfo.SmartStatus. Both variables are reset for each disk.
            bool smartStatus = false;
            string details;

            foreach (DiskSmartInfo diskSmart in diskSmartInfos)
            {
                details = null;
                smartStatus = false;
                // An attribute fails when its current value is below its threshold. Every failing
                // attribute adds its localized text to details. For example, a read error rate of
                // 50 against a threshold of 51 and a seek error rate of 30 against 40 give
                // SMARTReadErrRate followed by SMARTSeekErr.
                if (diskSmart.rawReadErrorRate_current < diskSmart.rawReadErrorRate_treshold)
                {
                    smartStatus = true;
                    details = global::ZallaTec.Dashboard.Resources.Localization.SMARTReadErrRate;
                }
                // Appending with += works even when details is still null, because C# string
                // concatenation treats null as empty.
                if (diskSmart.reallocErrorCount_current < diskSmart.reallocErrorCount_threshold)
                {
                    smartStatus = true;
                    details += global::ZallaTec.Dashboard.Resources.Localization.SMARTReallocErr;
                }
                if (diskSmart.seekErrorRate_current < diskSmart.seekErrorRate_threshold)
                {
                    smartStatus = true;
                    details += global::ZallaTec.Dashboard.Resources.Localization.SMARTSeekErr;
                }
                if (diskSmart.spinRetryCount_current < diskSmart.spinRetryCount_threshold)
                {
                    smartStatus = true;
                    details += global::ZallaTec.Dashboard.Resources.Localization.SMARTSpinRetryErr;
                }
                if (diskSmart.throughtput_perf_current < diskSmart.throughtput_perf_threshold)
                {
                    smartStatus = true;
                    details += global::ZallaTec.Dashboard.Resources.Localization.SMARTThroughput;
                }
                if (diskSmart.seekTimePerformance_current < diskSmart.seekTimePerformance_threshold)
                {
                    smartStatus = true;
                    details += global::ZallaTec.Dashboard.Resources.Localization.SMARTSeekTime;
                }
                if (diskSmart.ultraAtaCrcErrorRate_current < diskSmart.ultraAtaCrcErrorRate_threshold)
                {
                    smartStatus = true;
                    details += global::ZallaTec.Dashboard.Resources.Localization.SMARTUltraAta;
                }
                // Single throws when no disk, or more than one disk, has this DiskPosition. The
                // exception is logged and that reading is skipped.
                try
                {

                    // Get the actual DiskInfo object.
                    DiskInfo diskChanged = diskInfos.Single(s => s.DiskPosition == diskSmart.DiskPosition);

                    // Set the disk's smart status.
                    if (!smartStatus)
                    {
                        // When every attribute passes, only SmartDetails is set, and SmartStatus
                        // keeps the value GetDisksInfo returned.
                        details = "Smart Ok";
                        diskChanged.SmartDetails = details;
                    }
                    else
                    {
                        // Setting SmartStatus to false marks the disk for the HDD_BAD_SMART colour
                        // in ValidateCommand.
                        diskChanged.SmartStatus = false;
                        diskChanged.SmartDetails = details;
                    }
                }
                catch (Exception ex)
                {
                    // Writes the entry under the source created in the constructor, with event ID
                    // 0 and category 0.
                    EventLog.WriteEntry(_source, ex.Message + " " + ex.StackTrace, EventLogEntryType.Error, 0, 0);
                }
            }

            // Assigning through the properties raises PropertyChanged, so bound controls switch to
            // the new collections.
            DiskInfos = diskInfos;
            DiskSmartInfos = diskSmartInfos;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so that an unsubscribe between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
