/*
 * Runs as a Windows service that watches up to five SATA bays and the fan, and drives bay and
 * front-panel LEDs through a WCF client. That client is connected over a local named pipe to a
 * host opened in this same process. OnStart opens the host, connects the client, starts a
 * 10-minute disk timer and a 30-minute fan timer, then launches a worker that restores LED, fan
 * and power-resume settings, runs initLeds and starts a WMI disk watcher. Disk ticks, initLeds and
 * watcher events fill the per-bay arrays and end in CommitDisk, which turns them into LED states.
 * initLeds, the watcher handler and CommitDisk are synchronized on the instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Threading;
using System.IO;
using System.Diagnostics;
using LedManager;

using System.Management;
using System.ServiceModel;
using System.Reflection;							
using System.Runtime.CompilerServices;

namespace DraraRix
{

    public class GarvoFen : System.ServiceProcess.ServiceBase
    {
        #region variables
        /// <summary>
        /// WriteLog appends timestamped lines here and deletes the file first once it has grown
        /// past 1 MiB; if the folder does not exist every write fails and is silently dropped.
        /// </summary>
        private const string logFile = "C:\\windows\\Garvofen\\Servicelog.txt";

        /// <summary>
        /// Each file has a Garvofen-folder copy (the 1 constants) and a system32 copy (the 2
        /// constants); CheckMissSysFile tests all six paths.
        /// </summary>
        private const string MyguardPath1 = "C:\\windows\\Garvofen\\MyGuard.dll";
        private const string MyguardPath2 = "C:\\windows\\system32\\MyGuard.dll";
        private const string FintekSys1 = "C:\\windows\\Garvofen\\Fintek.sys";
        private const string FintekSys2 = "C:\\windows\\system32\\Fintek.sys";
        private const string FintekCat1 = "C:\\windows\\Garvofen\\Fintek.cat";
        private const string FintekCat2 = "C:\\windows\\system32\\Fintek.cat";

        /// <summary>
        /// Intervals in milliseconds: 600000 is 10 minutes between disk checks and 1800000 is 30
        /// minutes between fan checks. The first tick of each comes one full interval after
        /// OnStart.
        /// </summary>
        public const int timerHDD = 600000;
        public const int timerFan = 1800000;
        /// <summary>
        /// Bays are numbered 1 to 5, so the per-bay arrays are sized lastDrive + 1 and indexed
        /// directly by bay number. Index 0 is cleared by BeginComit and is where a disk whose
        /// position could not be parsed lands, but CommitDisk never reads it.
        /// </summary>
        private const int firstDrive = 1;
        private const int lastDrive = 5;

        private System.ComponentModel.IContainer components;
        private System.Diagnostics.EventLog eventLog1;

        /// <summary>
        /// Chosen in the constructor by platform; readSmartBlinkValue opens this path to read the
        /// SMART blink setting.
        /// </summary>
        private string currentRegKey;

        public ManagementEventWatcher watcher;
        public ManagementEventWatcher watcher2;
        public System.IO.StreamWriter objFile;
        public System.Threading.Thread thWorker;
        /// <summary>
        /// Re-read from the registry at the start of every CommitDisk. When false, SmartInfoCollect
        /// neither sets a failing disk's LED to blink nor records it in listSmartPb, so that bay
        /// keeps its previous SMART state.
        /// </summary>
        public bool smartBlink;

        /// <summary>
        /// Static, so the single host and its service instance belong to the type; OnStart creates
        /// them and OnStop closes the host.
        /// </summary>
        private static ServiceHost host;
        private static LedManager.RemoteService remoteService;
        /// <summary>
        /// Proxy to the pipe endpoint this process hosts; every disk, SMART, fan and LED call goes
        /// through it, while managerLed is called directly in-process.
        /// </summary>
        private LedManager.IRemoteService iRService;
        private System.Timers.Timer timer;
        private System.Timers.Timer fanTimer;
        /// <summary>
        /// Set by CommitDisk when none of bays 1 to 5 shows a disk. Nothing in this class clears
        /// it, so every later TimerHDDProc returns without doing anything.
        /// </summary>
        private bool raidFlag;

        /// <summary>
        /// Per-bay state. listDisk is 1 when a disk is present and 0 when absent. listSmart holds
        /// the temperature state: 1 below 60°C, 2 from 60 to under 65, 3 from 65 up. listSmartPb is 1
        /// when SMART is ok and 3 when an attribute is below its threshold. listEventNotification
        /// is 1 once the bad-SMART event has been logged for that bay.
        /// </summary>
        private int[] listDisk = new int[lastDrive + 1];
        private int[] listSmart = new int[lastDrive + 1];
        private int[] listSmartPb = new int[lastDrive + 1];
        private int[] listEventNotification = new int[lastDrive + 1];
        private int[] listMailNotification = new int[lastDrive + 1];
        private string[] listDiskInfo = new string[lastDrive + 1];
        /// <summary>
        /// Called in-process rather than through the pipe: used for the registry writes in
        /// OnStartWorker and for Shutdown on overheating.
        /// </summary>
        private LedManager.LedController managerLed = new LedController();
        /// <summary>
        /// Both start true. flagHddTemp is reset to true at each disk tick and cleared by any hot
        /// disk, while flagFan is set by the fan tick; the front LED is set steady only while both
        /// are true.
        /// </summary>
        public bool flagHddTemp = true;
        public bool flagFan = true;
        #endregion
        #region main
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // eventLog1
            this.eventLog1.Source = "GarvofenHWM";
            // GarvoFen
            this.ServiceName = "GarvoFen";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }
        #endregion
        #region public functions
        /// <summary>
        /// Runs before OnStart and picks the registry key readSmartBlinkValue reads: HKLMNT6 on a
        /// 64-bit platform, HKLMNT5 otherwise.
        /// </summary>
        public GarvoFen()
        {
            InitializeComponent();
            if (LedController.GetPlatform() == LedController.Platform.X64)
            {
                currentRegKey = LedController.HKLMNT6;
                WriteLog("platform = x64");
            }
            else
            {
                currentRegKey = LedController.HKLMNT5;
                WriteLog("platform = x86");
            }
        }
        /// <summary>
        /// Public way to run OnStart outside the service control manager; the two-slot array holds
        /// only nulls, and OnStart never reads its arguments.
        /// </summary>
        public void onStart()
        {
            string[] array = new string[2];
            OnStart(array);
        }
        protected override void OnStart(string[] args)
        {
            WriteLog("onstart start");
            WriteLog("                     **********************");
            WriteLog("                     **********************");
            WriteLog("                        starting service " + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion);
            WriteLog("                     **********************");
            WriteLog("                     **********************");
            //WCF
            remoteService = new RemoteService();
            // The host is given a ready-made service instance, so every client call is served by
            // that one RemoteService object; it listens on the named-pipe address below with
            // streamed transfer.
            host = new ServiceHost(remoteService);
            host.AddServiceEndpoint(typeof(IRemoteService), new NetNamedPipeBinding() { TransferMode = TransferMode.Streamed }, "net.pipe://localhost/DraraRix");
            host.Open();
            WriteLog("host opened");

            // The client is opened only after host.Open, so the pipe it connects to already
            // exists; its binding settings and address must stay identical to the host endpoint
            // above.
            ChannelFactory<LedManager.IRemoteService> chanFact = new ChannelFactory<LedManager.IRemoteService>(new NetNamedPipeBinding() { TransferMode = TransferMode.Streamed }, "net.pipe://localhost/DraraRix");
            chanFact.Open();
            iRService = RemoteServiceChannel.Create(chanFact);
            WriteLog("client listening");

            // Both timers are running before the worker starts; since the first disk tick comes 10
            // minutes later, initLeds normally finishes well before it.
            timer = new System.Timers.Timer(timerHDD);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
            timer.Enabled = true;

            fanTimer = new System.Timers.Timer(timerFan);
            fanTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.fanTimer_Elapsed);
            fanTimer.Enabled = true;

            // The returned value is ignored here; the worker calls OpenKeyGarvofen again and uses
            // its result as the LED intensity.
            iRService.OpenKeyGarvofen();
            // Loaded before the worker starts, so the first SmartInfoCollect in initLeds already
            // knows whether bad disks may blink.
            smartBlink = readSmartBlinkValue();

            // LED, fan, power-resume and watcher setup run on their own thread, so OnStart returns
            // without waiting on those WCF and WMI calls.
            thWorker = new System.Threading.Thread(new System.Threading.ThreadStart(OnStartWorker));
            thWorker.Start();
            eventLog1.WriteEntry("garvofen hwm starts");
            // Requests a SMART refresh right after the worker starts; initLeds on the worker
            // requests one again before collecting.
            iRService.UpdateSmartDiskInfo();

            WriteLog("end of onStart");
        }

        /// <summary>
        /// Only the string "0" turns blinking off. If the key is missing, OpenSubKey returns null,
        /// and if the value is missing GetValue returns null; either way the next call throws, the
        /// catch logs it, and the default "1" keeps blinking on. The result is both stored in
        /// smartBlink and returned.
        /// </summary>
        public bool readSmartBlinkValue()
        {
            Microsoft.Win32.RegistryKey smartBlinkKey = null;
            string smartValue = "1";
            try
            {
                smartBlinkKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(currentRegKey, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                smartValue = smartBlinkKey.GetValue(LedController.SMART_BLINK_KEY).ToString();
            }
            catch
            {
                WriteLog("Unenable to read Smart blink : use of default value");
            }
            finally
            {
                if (smartBlinkKey != null)
                {
                    smartBlinkKey.Close();
                }
            }

            if (smartValue == "0")
            {
                smartBlink = false;
                WriteLog("Smart Blink disabled");
            }
            else
            {
                smartBlink = true;
                WriteLog("Smart Blink enabled");
            }
            WriteLog("Smart Blink " + smartBlink);
            return smartBlink;
        }
        #endregion

        #region protected functions
        /// <summary>
        /// Returns true at the first absent file. The Garvofen folder copies are checked before the
        /// system32 copies. The permission demand is only logged and does not change the result.
        /// </summary>
        private bool CheckMissSysFile()
        {
            bool missing = false;

            // MyGuard.dll file
            if (!File.Exists(MyguardPath1))
            {
                WriteLog("miss C:\\windows\\Garvofen\\MyGuard.dll");
                missing = true;
                return missing;
            }
            if (!File.Exists(FintekCat1))
            {
                WriteLog("miss C:\\windows\\Garvofen\\Fintek.cat");
                missing = true;
                return missing;
            }
            if (!File.Exists(FintekSys1))
            {
                WriteLog("miss C:\\windows\\Garvofen\\Fintek.sys");
                missing = true;
                return missing;
            }

            System.Security.Permissions.FileIOPermission filePermission = new
            System.Security.Permissions.FileIOPermission(System.Security.Permissions.FileIOPermissionAccess.PathDiscovery, MyguardPath2);

            try
            {
                // Demand permission.
                filePermission.Demand();
                WriteLog("Read Access Accept");
            }
            catch
            {
                // Deal with permission exceptions.
                WriteLog("Read acces denied");
            }

            if (!File.Exists(MyguardPath2))
            {
                WriteLog("miss MyguardPath2 C:\\windows\\system32\\MyGuard.dll");
                missing = true;
                return missing;
            }
            if (!File.Exists(FintekCat2))
            {
                WriteLog("miss FintekCat2 C:\\windows\\system32\\Fintek.cat");
                missing = true;
                return missing;
            }
            if (!File.Exists(FintekSys2))
            {
                WriteLog("miss FintekCat2 C:\\windows\\system32\\Fintek.sys");
                missing = true;
                return missing;
            }
            return missing;
        }

        protected override void OnStop()
        {
            // Closing the host ends the pipe endpoint, so later calls through iRService from a
            // timer or watcher thread fail.
            host.Close();
            WriteLog("host closed");
            eventLog1.WriteEntry("garvofen hwm stop");
            // The worker creates the watcher; it is missing when the worker has not got that far.
            if (watcher != null)
            {
                watcher.Stop();
            }
        }
        protected override void OnContinue()
        {
            // Runs the whole start-up worker again: intensity, fan mode and power-resume are
            // reapplied, initLeds rescans, and a new watcher replaces the one stored in watcher.
            thWorker = new System.Threading.Thread(new System.Threading.ThreadStart(OnStartWorker));
            thWorker.Start();
        }

        private void fanTimer_Elapsed(System.Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Each tick runs its work on a new thread, so a slow WCF call does not delay the next
            // tick and two runs can overlap.
            Thread thFanWorker = new Thread(new ThreadStart(ProcFanTimer));
            thFanWorker.Start();
        }

        private void timer_Elapsed(System.Object sender, System.Timers.ElapsedEventArgs e)
        {
            Thread thWorker = new Thread(new ThreadStart(TimerHDDProc));
            thWorker.Start();
        }

        private void TimerHDDProc()
        {
            // While raidFlag is set the whole check is skipped, including the front LED update and
            // CommitDisk.
            if (!raidFlag)
            {
                WriteLog("---------------------------------------------------------------------------------- timer hdd --");
                try
                {
                    // Disk info is refreshed on the service side first so that GetDisksInfo
                    // returns current temperatures.
                    iRService.UpdateDiskInfo();
                    List<DiskInfo> disksInfoObj = iRService.GetDisksInfo();
                    // Any hot disk in the loop below clears this flag. Because each tick starts
                    // from true, the front LED recovers once every disk has cooled and the fan is
                    // fine.
                    flagHddTemp = true;
                    foreach (DiskInfo disk in disksInfoObj)
                    {
                        WriteLog("disk: " + disk.DiskPosition + "-> " + disk.SmartTemp + "°C");
                        // Using the bounds given in the listSmart summary, 62°C passes only this
                        // first test: listSmart becomes HDD_TEMP_EXCEED_1 and the bay LED is set
                        // to HDD_HOT. 58°C meets the second test and 66°C the third. The three
                        // tests cover every reading without overlap, so each reported disk gets
                        // exactly one state.
                        if (disk.SmartTemp < LedController.temperaturebound2 && disk.SmartTemp >= LedController.temperaturebound1)
                        {
                            iRService.updateWSSLed(disk.DiskPosition, LedController.HDD_HOT);
                            WriteLog(" !!!! HDD " + disk.DiskPosition + "too Hot: " + disk.SmartTemp + "°C");
                            eventLog1.WriteEntry(LedController.diskNberMsg + disk.DiskPosition + LedController.toHotMsg, System.Diagnostics.EventLogEntryType.Warning);
                            listSmart[disk.DiskPosition] = LedController.HDD_TEMP_EXCEED_1;
                            flagHddTemp = false;
                        }
                        if (disk.SmartTemp < LedController.temperaturebound1)
                        {
                            listSmart[disk.DiskPosition] = LedController.HDD_TEMP_GOOD;
                        }
                        if (disk.SmartTemp >= LedController.temperaturebound2)
                        {
                            listSmart[disk.DiskPosition] = LedController.HDD_TEMP_EXCEED_2;
                            flagHddTemp = false;
                            iRService.updateWSSLed(disk.DiskPosition, LedController.HDD_HOT);
                            eventLog1.WriteEntry(LedController.diskNberMsg + disk.DiskPosition + LedController.toHotMsg2, System.Diagnostics.EventLogEntryType.Warning);
                            eventLog1.WriteEntry(LedController.warningMsg, System.Diagnostics.EventLogEntryType.Warning);
                            // Reached for any disk at or above the upper bound, after the warnings
                            // have been written to the event log.
                            managerLed.Shutdown();
                        }
                    }
                    // A fan fault recorded by the last fan tick also puts the front LED in error
                    // here, even when every disk is cool.
                    if (flagHddTemp && flagFan)
                    {
                        iRService.SetLedMode(LedController.FRONT_LED_MODE, ((short)LedController.LedMode.MODE_LED_STEADY_ON));
                    }
                    else if (!flagHddTemp || !flagFan)
                    {
                        iRService.SetLedMode(LedController.FRONT_LED_MODE, ((short)LedController.LedMode.MODE_LED_ERROR));
                        iRService.SetLedMode(LedController.POSILOCK, ((short)LedController.LedMode.MODE_LED_NO_LIGHT)); // Desactive Position Lock
                        iRService.SetLedMode(LedController.USBONOFF, ((short)LedController.LedMode.MODE_LED_NO_LIGHT)); // Desactive USBOnOff
                    }
                    WriteLog("end of TimerHDDProc");
                    // CommitDisk redraws each bay with the new temperature states; an exception in
                    // any call above skips it, and the next tick tries again.
                    CommitDisk();
                }
                catch
                {
                    WriteLog("Can't update disk info waitting next tick");
                }
            }
        }

        /// <summary>
        /// A speed exactly equal to FAN_MINI_SPEED matches neither test and leaves flagFan as it
        /// was. Only the fault case touches the front LED; the return to steady waits for the next
        /// disk tick, which reads flagFan.
        /// </summary>
        private void ProcFanTimer()
        {
            int fanSpeed;
            try
            {
                fanSpeed = iRService.GetFanSpeed();
            }
            catch
            {
                WriteLog("Can't get Fan speed, waitting next tick");
                return;
            }

            if (fanSpeed < LedController.FAN_MINI_SPEED)
            {
                eventLog1.WriteEntry("Warning the Fan is in Fault state", System.Diagnostics.EventLogEntryType.Error);
                flagFan = false;
                WriteLog("Fan speed to low !!");
            }
            else if (fanSpeed > LedController.FAN_MINI_SPEED)
                flagFan = true;
            if (!flagFan)
            {
                try
                {
                    iRService.SetLedMode(LedController.FRONT_LED_MODE, ((short)LedController.LedMode.MODE_LED_ERROR));
                    WriteLog("Error with Fan");
                }
                catch
                {
                    WriteLog("Error While updating Front led for Fan error");
                }
            }
        }

        private void OnStartWorker()
        {
            // Used when the intensity call throws; a result of -1 skips the LED intensity step
            // entirely.
            int result = LedController.DEFAULT_LED_INT;


            try
            {
                result = iRService.OpenKeyGarvofen();
            }
            catch
            {
                WriteLog("get intensity failed");
            }
            WriteLog("ledintensity = " + result);
            // For example, 3 gives INTENSITY_30 and 7 gives INTENSITY_100.
            Int16 tempLevel = GetLevelFromInt(result);

            if (result != -1)
            {
                try
                {
                    iRService.SetLedMode(LedController.POSILOCK, tempLevel);
                    iRService.SetLedMode(LedController.USBONOFF, tempLevel);
                    WriteLog("set start up intensity at " + tempLevel);
                }
                catch
                {
                    WriteLog("set start up intensity failed");
                }
            }
            int fanMode;

            // A failed fan-mode call is dropped by the empty catch without a log line, and the
            // stored mode stays unchanged.
            try
            {
                fanMode = iRService.GetFanMode();
                // The duty-cycle mode is stored as "optimal", anything else as "maximum".
                if (fanMode == LedController.FAN_MODE_DUTY_CYCLE)
                {
                    managerLed.SetRegValue(LedController.FAN_SPEED_MODE_KEY, LedController.DEFAULT_FAN_SPEED_MODE);
                }
                else
                {
                    managerLed.SetRegValue(LedController.FAN_SPEED_MODE_KEY, LedController.DEFAULT_FAN_SPEED_MODE_MAX);
                }
                WriteLog("set fanmode at " + fanMode);
            }
            catch
            { }

            // A failed read leaves the stored value as it is, and the worker goes on to initLeds
            // and the watcher.
            try
            {
                // POWER_ON and POWER_OFF each have their own stored string; any other resume mode
                // is stored as the last-state value.
                LedManager.LedController.ResumeMode tempResume = iRService.GetUSBPowerResume();
                string resultResume;
                if (tempResume == LedManager.LedController.ResumeMode.POWER_ON)
                {
                    resultResume = LedController.AFTER_POWER_FAIL_ON;
                }
                else if (tempResume == LedController.ResumeMode.POWER_OFF)
                {
                    resultResume = LedController.AFTER_POWER_FAIL_OFF;
                }
                else
                {
                    resultResume = LedController.AFTER_POWER_FAIL_LAST;
                }
                managerLed.SetRegValue(LedController.AFTER_POWER_FAIL_KEY, resultResume);
            }
            catch
            {
                WriteLog("get power resume mode failed");
            }

            try
            {
                // initLeds finishes before the watcher is created, so the first scan cannot be
                // interleaved with a watcher event.
                initLeds();
                // Polls every 5 seconds for creation, deletion or modification of any
                // Win32_DiskDrive instance; each match runs watcher_EventArrived on another
                // thread.
                WqlEventQuery query = new WqlEventQuery
                    ("__InstanceOperationEvent", new TimeSpan(0, 0, 5), "TargetInstance ISA 'Win32_DiskDrive'");
                watcher = new ManagementEventWatcher(query);
                watcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
                try
                {
                    watcher.Start();
                    WriteLog("*************************");
                    WriteLog("watchers started");
                    WriteLog("*************************");
                }
                catch (ManagementException e)
                {
                    WriteLog("error starting the watcher:" + e.ErrorInformation + '\n' + e.Message + '\n' + e.ErrorCode);
                }
            }
            catch (Exception e)
            {
                WriteLog("error  enable to launch watcher:" + ExceptionToString(e));
            }
        }

        /// <summary>
        /// Values outside 0 to 7 fall through the switch and return the raw value 1; for example, 9
        /// gives 1.
        /// </summary>
        private Int16 GetLevelFromInt(int ledIntensity)
        {
            Int16 tempLevel = 1;
            switch (ledIntensity)
            {
                case 0:
                    tempLevel = (Int16)LedController.LedMode.INTENSITY_OFF;
                    break;
                case 1:
                    tempLevel = (Int16)LedController.LedMode.INTENSITY_10;
                    break;
                case 2:
                    tempLevel = (Int16)LedController.LedMode.INTENSITY_20;
                    break;
                case 3:
                    tempLevel = (Int16)LedController.LedMode.INTENSITY_30;
                    break;
                case 4:
                    tempLevel = (Int16)LedController.LedMode.INTENSITY_40;
                    break;
                case 5:
                    tempLevel = (Int16)LedController.LedMode.INTENSITY_50;
                    break;
                case 6:
                    tempLevel = (Int16)LedController.LedMode.INTENSITY_60;
                    break;
                case 7:
                    tempLevel = (Int16)LedController.LedMode.INTENSITY_100;
                    break;
            }
            return tempLevel;
        }

        /// <summary>
        /// Order: clear presence, refresh SMART, scan WMI to fill listDisk, draw the bays, then
        /// apply temperatures. Only ManagementException is caught here. Any other exception reaches
        /// OnStartWorker's catch, and the watcher is then not started. A rescan and a commit never
        /// run at once, so no commit sees the presence cleared by BeginComit.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void initLeds()
        {
            WriteLog("start of init led");
            BeginComit();
            try
            {
                iRService.SetLedMode(LedController.FRONT_LED_MODE, ((short)LedController.LedMode.MODE_LED_STEADY_ON));
                iRService.UpdateDiskInfo();
                iRService.UpdateSmartDiskInfo();
                // SMART is collected before the scan and again after it; CommitDisk reads
                // listSmartPb only after the second pass.
                SmartInfoCollect();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject wmi_HD in searcher.Get())
                {
                    // Only drives of type IDE set bay presence; USB drives are logged and ignored,
                    // and any other type is skipped without a log line.
                    String interfType = wmi_HD["InterfaceType"].ToString();

                    if (interfType == "IDE")
                    {
                        int diskPosition = 0;
                        string position = GetSataPosition(wmi_HD["PNPDeviceId"].ToString());
                        // When GetSataPosition fails it returns non-numeric text, so TryParse
                        // leaves 0 and listDisk[0] is set. Positions above 5 are treated as
                        // external.
                        int.TryParse(position, out diskPosition);
                        WriteLog("Sata - " + diskPosition + " present");
                        if (diskPosition <= lastDrive)
                        {
                            listDisk[diskPosition] = 1;
                        }
                        else
                        {
                            WriteLog("eSATA plugged !");
                        }
                    }
                    else if (interfType == "USB")
                    {
                        WriteLog("USB DEVICE plugged");
                    }
                }
                SmartInfoCollect();
                CommitDisk();
                // TimerHDDProc fills listSmart with current temperatures and commits again, so the
                // bays show their heat state right away rather than after the first 10-minute
                // tick.
                TimerHDDProc();
            }
            catch (ManagementException)
            {
                WriteLog("fail init leds");
            }
        }

        /// <summary>
        /// An attribute is flagged when its current value is below its threshold; for example, a
        /// seek error rate of 30 against a threshold of 40 is flagged. Messages are appended to
        /// result, which starts as null; appending a string to null in C# gives that string. A disk
        /// with no failing attribute is reset to HDD_HEALTHY, so a recovered disk loses its bad
        /// mark. DiskPosition must lie in 0 to 5.
        /// </summary>
        private void SmartInfoCollect()
        {
            WriteLog("SmartInfoCollect");
            List<DiskSmartInfo> disksInfoObj = iRService.GetDisksSmartInfo();
            bool smartPb = false;
            string result = null;
            foreach (DiskSmartInfo smartDisk in disksInfoObj)
            {
                smartPb = false;
                result = null;
                if (smartDisk.rawReadErrorRate_current < smartDisk.rawReadErrorRate_treshold)
                {
                    result = "Raw Read Error Rate reach his threshold \n";
                    smartPb = true;
                }
                if (smartDisk.reallocErrorCount_current < smartDisk.reallocErrorCount_threshold)
                {
                    result += "Reallocated Error count reach his threshold \n";
                    smartPb = true;
                }
                if (smartDisk.seekErrorRate_current < smartDisk.seekErrorRate_threshold)
                {
                    result += "Seek Error Rate reach his threshold \n";
                    smartPb = true;
                }
                if (smartDisk.spinRetryCount_current < smartDisk.spinRetryCount_threshold)
                {
                    result += "Spin Retry Count reach his threshold \n";
                    smartPb = true;
                }
                if (smartDisk.throughtput_perf_current < smartDisk.throughtput_perf_threshold)
                {
                    result += "Throughtput Performance reach his threshold \n";
                    smartPb = true;
                }
                if (smartDisk.seekTimePerformance_current < smartDisk.seekTimePerformance_threshold)
                {
                    result += "Seek Time Performance reach his threshold \n";
                    smartPb = true;
                }
                if (smartDisk.ultraAtaCrcErrorRate_current < smartDisk.ultraAtaCrcErrorRate_threshold)
                {
                    result += "ULTRA ATA CRC ERROR RATE reach is threshold \n";
                    smartPb = true;
                }
                if (!smartPb)
                {
                    result = "Smart Ok";
                }
                if (smartPb && smartBlink)
                {
                    iRService.updateWSSLed(smartDisk.DiskPosition, LedController.HDD_BAD_SMART);
                    listSmartPb[smartDisk.DiskPosition] = LedController.HDD_BAD_SMART;
                    WriteLog("listSmartPb[" + listSmartPb[smartDisk.DiskPosition] + "] = BAD SMART");
                }
                else if (!smartPb)
                {
                    listSmartPb[smartDisk.DiskPosition] = LedController.HDD_HEALTHY;
                }
                WriteLog("smart of disk " + smartDisk.DiskPosition + " : " + result);
            }
        }

        /// <summary>
        /// Synchronized with initLeds and CommitDisk, so an event that arrives during the start-up
        /// scan waits until that scan has committed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            WriteLog("----------------------------------------------------------------------------------------------------");
            WriteLog("----------------------->                 new  disk event              <-----------------------------");
            WriteLog("----------------------------------------------------------------------------------------------------");
            // The snapshot must be taken before BeginComit clears presence, because the catch
            // below restores from it.
            int[] lastPresence = (int[])listDisk.Clone();
            BeginComit();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject wmi_HD in searcher.Get())
                {
                    String interfType = wmi_HD["InterfaceType"].ToString();
                    if (interfType == "IDE")
                    {
                        int diskPosition = 0;
                        string position = GetSataPosition(wmi_HD["PNPDeviceId"].ToString());
                        int.TryParse(position, out diskPosition);
                        if (diskPosition <= lastDrive)
                        {
                            listDisk[diskPosition] = 1;
                        }
                        else
                        {
                            WriteLog("eSATA plugged !");
                        }
                    }
                    else if (interfType == "USB")
                    {
                        WriteLog("USB DEVICE plugged");
                    }
                }

                // Unlike initLeds, this path does not call TimerHDDProc. A newly inserted disk
                // therefore keeps its bay's last temperature state, or 0, until the next disk
                // tick.
                iRService.UpdateDiskInfo();
                iRService.UpdateSmartDiskInfo();
                SmartInfoCollect();
                CommitDisk();
            }
            catch (ManagementException err)
            {
                WriteLog("An error occurred while querying for WMI data: " + err.Message);
                // A failed rescan leaves the bays as the last scan found them.
                lastPresence.CopyTo(listDisk, 0);
            }
        }

        /// <summary>
        /// For each present bay, in this order: cool and healthy shows HDD_HEALTHY. Cool with bad
        /// SMART blinks if blinking is enabled and logs one event. Either heat state shows
        /// HDD_TO_HOT. Anything else, such as listSmartPb still 0 before any collection, shows
        /// HDD_HEALTHY unless the bay is marked bad.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CommitDisk()
        {
            smartBlink = readSmartBlinkValue();
            // When all five bays read empty, the timers stay enabled, but raidFlag makes every
            // later disk tick return early, and no bay LED is touched here.
            if ((listDisk[firstDrive] == 0) && (listDisk[firstDrive + 1] == 0) && (listDisk[firstDrive + 2] == 0) && (listDisk[firstDrive + 3] == 0) && (listDisk[lastDrive] == 0))
            {                            // detect hardare RAID
                WriteLog("HARDWARE RAID DETECTED => NO LED MANAGEMENT");
                timer.Enabled = true;
                fanTimer.Enabled = true;
                raidFlag = true;
            }
            else
            {
                for (int i = firstDrive; i <= lastDrive; i++)
                {
                    WriteLog("listDisk[" + i + "] = " + listDisk[i] + " listSmart[" + i + "] =" + listSmart[i] + " listSmartPb[" + i + "] =" + listSmartPb[i]);
                    if (listDisk[i] == 0)
                    {
                        try
                        {
                            iRService.updateWSSLed(i, LedController.HDD_NOT_PRESENT);
                            WriteLog("disk " + i + "presence: " + listDisk[i] + i + " - not present");
                        }
                        catch
                        {
                            WriteLog("error occured while trying to update LED at position  " + i + " (LED OFF)");
                        }
                    }
                    else if (listDisk[i] == 1)
                    {
                        if ((listSmart[i] != LedController.HDD_TEMP_EXCEED_1) && (listSmart[i] != LedController.HDD_TEMP_EXCEED_2) && (listSmartPb[i] == LedController.HDD_HEALTHY))
                        {
                            try
                            {
                                iRService.updateWSSLed(i, LedController.HDD_HEALTHY);
                                WriteLog("tab[" + i + "] = " + listDisk[i]);
                            }
                            catch
                            {
                                WriteLog("error occured while trying to update LED at position  " + i + " (LED STEADY BLUE)");
                            }
                        }
                        else if ((listSmart[i] != LedController.HDD_TEMP_EXCEED_1) && (listSmart[i] != LedController.HDD_TEMP_EXCEED_2) && (listSmartPb[i] == LedController.HDD_BAD_SMART))
                        {
                            if (smartBlink)
                            {
                                try
                                {
                                    iRService.updateWSSLed(i, LedController.HDD_BAD_SMART);
                                }
                                catch
                                {
                                    WriteLog("error occured while trying to update LED at position  " + i + " (LED BLINKING /BAD SMART & GOOD TEMP)");
                                }
                            }
                            WriteLog("tab[" + i + "] = " + listDisk[i]);
                            // Limits the event-log entry to one per bay. The loop below resets the
                            // mark whenever the bay is seen empty, so a disk that is pulled and
                            // reinserted can log again.
                            if (listEventNotification[i] == 0)
                            {
                                eventLog1.WriteEntry("Warning the Disk at position SATA " + i + " issued a BAD SMART ", System.Diagnostics.EventLogEntryType.Error);
                                WriteLog("       Warning the Disk at position SATA " + i + " issued a BAD SMART ");
                                listEventNotification[i] = 1;
                            }
                        }
                        else if ((listSmart[i] == LedController.HDD_TEMP_EXCEED_1) || (listSmart[i] == LedController.HDD_TEMP_EXCEED_2))
                        {
                            try
                            {
                                iRService.updateWSSLed(i, LedController.HDD_TO_HOT);
                                WriteLog("tab[" + i + "] = " + listDisk[i]);
                            }
                            catch
                            {
                                WriteLog("error occured while trying to update LED at position  " + i + " (HDD HOT)");
                            }
                        }
                        else if ((listSmart[i] != LedController.HDD_TEMP_EXCEED_1) || (listSmart[i] != LedController.HDD_TEMP_EXCEED_2))
                        {
                            if (listSmartPb[i] != LedController.HDD_BAD_SMART)
                            {
                                try
                                {
                                    iRService.updateWSSLed(i, LedController.HDD_HEALTHY);
                                }
                                catch
                                {
                                    WriteLog("error occured while trying to update LED at position  " + i + " (LED STEADY BLUE Disk Presnt - unknow status)");
                                }
                            }
                        }
                    }
                }
                for (int i = firstDrive; i <= lastDrive; i++)
                {
                    if (listDisk[i] == 0)
                    {
                        listEventNotification[i] = 0;
                        WriteLog("listEventNotification at POSITION " + i + " purged");
                    }
                    WriteLog("tab[" + i + "] = " + listDisk[i] + " listSmart[" + i + "] =" + listSmart[i]);
                }
                WriteLog("-");
            }
        }

        /// <summary>
        /// Clears presence for indexes 0 to 5 but keeps listSmart and listSmartPb, so a bay's last
        /// temperature and SMART state survive a rescan. Callers must refill listDisk before
        /// CommitDisk, or every bay reads as empty and raidFlag is set.
        /// </summary>
        private void BeginComit()
        {
            for (int i = 0; i <= lastDrive; i++)
            {
                listDisk[i] = 0;
                listDiskInfo[i] = "";
            }
        }

        /// <summary>
        /// Reads LocationInformation under IDE_ENUM_KEY plus the PNP device id. A value containing
        /// "Channel" is parsed from the single character at index 8, so "Channel 2" gives 2;
        /// otherwise the whole value is parsed. The result is made 1-based, so 2 becomes "3". A
        /// value that does not parse yields "1". Any exception, such as a missing key, returns
        /// non-numeric text that callers parse to 0.
        /// </summary>
        public string GetSataPosition(string _pnpDeviceId)
        {
            Microsoft.Win32.RegistryKey deviceKey = null;

            string deviceKeyPath = LedController.IDE_ENUM_KEY + _pnpDeviceId;
            String position = null;
            try
            {
                deviceKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(deviceKeyPath);
                position = deviceKey.GetValue("LocationInformation").ToString();
                int positionInt;
                if (position.Contains("Channel"))
                {
                    int.TryParse(position.Substring(8, 1), out positionInt);
                }
                else
                {
                    int.TryParse(position, out positionInt);
                }
                positionInt += 1;
                position = positionInt.ToString();
                return position;
            }
            catch
            {
                return "Couldn't retreive info";
            }
            finally
            {
                if (deviceKey != null)
                {
                    deviceKey.Close();
                }
            }
        }

        /// <summary>
        /// The namespace, class, method and argument lines come from the current call stack, not
        /// from e. Frame 2 is two calls above this method, so when OnStartWorker calls it they
        /// describe whatever invoked OnStartWorker. The throwing method appears only in TargetSite
        /// and StackTrace.
        /// </summary>
        public string ExceptionToString(Exception e)
        {
            string returnValue = "";

            // Get the current stack trace with source file information
            var st = new StackTrace(true);
            var nameSpace = "";
            var className = "";
            var methodName = "";
            var methodArguments = "";
            if (st.FrameCount >= 2)
            {
                // Get the calling method
                var frame = st.GetFrame(2);
                var methodBase = frame.GetMethod();
                var args = methodBase.GetParameters();
                var argsInfo = "";
                foreach (var arg in args)
                {
                    if (argsInfo != "")
                    {
                        argsInfo += ", ";
                    }
                    argsInfo += "[" + arg.ParameterType.Name + "] " + arg.Name;
                }
                methodArguments = (argsInfo == "" ? "No Arguments" : argsInfo);

                nameSpace = methodBase.ReflectedType.Namespace;
                className = methodBase.ReflectedType.Name;
                methodName = methodBase.Name;
            }

            returnValue += "exception:\n";
            returnValue += "NameSpace: " + nameSpace + "\n";
            returnValue += "ClassName: " + className + "\n";
            returnValue += "MethodName: " + methodName + "\n";
            returnValue += "MethodArguments: " + methodArguments + "\n";

            returnValue += "NameSpace: " + nameSpace + "\n";
            returnValue += "Source: " + e.Source + "\n";
            returnValue += "Type: " + e.GetType().FullName + "\n";
            returnValue += "Message: " + e.Message + "\n";
            returnValue += "TargetSite: " + e.TargetSite + "\n";
            returnValue += "StackTrace:\n" + e.StackTrace + "\n";
            if (e.InnerException != null)
                returnValue += "InnerException: " + e.InnerException + "\n";

            return returnValue;
        }
        #endregion
        /// <summary>
        /// Opens, appends to and closes the file on every call and swallows any error, so logging
        /// never throws to its caller and a failed line is simply lost.
        /// </summary>
        private void WriteLog(string text)
        {
            try
            {            // delete log if file is over 1mb
                if (File.Exists(logFile))
                {
                    FileInfo file = new FileInfo(logFile);

                    // 1048576 is 1024 × 1024 bytes. The file is deleted rather than truncated, and
                    // the current line starts a new one.
                    if (file.Length > 1048576)
                        File.Delete(logFile);
                }

                // A writer of its own: a call on another thread cannot replace it before it is closed.
                System.IO.StreamWriter objFile = new System.IO.StreamWriter(logFile, true);
                objFile.WriteLine(DateTime.Now + "-> " + text);
                objFile.Close();
                objFile.Dispose();
                objFile = null;
            }
            catch
            {
            }
        }
    }
}
