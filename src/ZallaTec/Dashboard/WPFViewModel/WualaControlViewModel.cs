/*
 * Backs a dashboard panel that detects, installs, enables or disables, launches and signs into a
 * client program that runs as a Windows service. It does this through HKLM and HKCU registry
 * values, sc/net commands run through cmd, and command-line calls to the client executable. The
 * nested ICommand classes receive this view model as their parameter and change its fields
 * directly. The constructor reads the install state, _instancecode and the service state before
 * any command runs. Setup and Start each leave a process in _highScopeProcess, whose Exited
 * handler refreshes the state, and Apply runs the service reconfiguration and login on a
 * BackgroundWorker.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Threading;
using System.Diagnostics;
using ZallaTec.Dashboard.Resources;
using System.IO;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Windows;
using System.Security.Principal;
using System.Net;

namespace ZallaTec.Dashboard.WPFViewModel
{
    /// <summary>
    /// Every public setter stores its value and then raises PropertyChanged through
    /// OnPropertyChanged, even when the value is unchanged, so bound controls re-read it on each
    /// assignment.
    /// </summary>
    class WualaControlViewModel : INotifyPropertyChanged
    {   

        /// <summary>
        /// Event log source used by every EventLog.WriteEntry in this class, including the one in
        /// SetupWualaCommand; the constructor registers it under _eventLog if it does not exist
        /// yet.
        /// </summary>
        protected string _source        = ZallaTec.Dashboard.Resources.String.SOURCELOG;
        protected string _eventLog      = ZallaTec.Dashboard.Resources.String.EVENTLOG;

        /// <summary>
        /// A new worker is created on each ApplyWualaCommand execution; a worker that is still
        /// running is neither checked nor cancelled first.
        /// </summary>
        protected BackgroundWorker _backGroundWorker;

        /// <summary>
        /// Filled only by setupWuala_Exited from an HKCU value, and used there only as a presence
        /// check before the install test.
        /// </summary>
        protected string _wualaPath;
        /// <summary>
        /// Executable used for every client command-line call in this class; set to
        /// WUALAPATHDEFAULT by the constructor and again after a successful setup, and written as
        /// the service Application by createWualaService.
        /// </summary>
        protected string _wualaLaunchPath;
        protected string _wualaName;
        /// <summary>
        /// Starts from the resource default; the constructor replaces it with the token after
        /// -instancecode in the service's AppParameters, and every client call passes it.
        /// </summary>
        protected string _instancecode = ZallaTec.Dashboard.Resources.String.WUALAINSTANCECODE;
        /// <summary>
        /// Holds whichever process StartWualaCommand or SetupWualaCommand started last, so
        /// CloseWualaCommand kills that one; it stays null until one of them runs.
        /// </summary>
        protected Process _highScopeProcess;

        #region Private Members

        private string _errorMessage, _loginMessage, _userLogged, _login, _passWuala, _passAdmin;
        private bool _isInstalledWuala, _wualaInterfaceOpen, _badCharacter, _disableWuala, _isRunningWuala, _isLogged;

        /// <summary>
        /// Hidden until SetupWualaCommand starts the silent installer; setupWuala_Exited hides it
        /// again.
        /// </summary>
        private System.Windows.Visibility _installingVisibility = System.Windows.Visibility.Hidden;
        /// <summary>
        /// All start enabled; long operations switch them off and the matching exit or completion
        /// handler switches them back on.
        /// </summary>
        private bool _enableInstallationB = true, _enableWInterface = true,  _enableCheckBox = true;
        private string _machineNameAdminPass = "";

        /// <summary>
        /// Each command is created once per view model and keeps no state of its own, acting only
        /// on the view model passed as its parameter.
        /// </summary>
        private ICommand _startWuala = new StartWualaCommand(), _closeWuala = new CloseWualaCommand(), _setupWuala = new SetupWualaCommand(), _applyWuala = new ApplyWualaCommand(), _logoutWuala = new LogoutWualaCommand();
        #endregion

        #region Public Members
        public Visibility InstallingVisibility
        {
            get { return _installingVisibility; }
            set { _installingVisibility = value; OnPropertyChanged("InstallingVisibility"); }
        }
        public bool EnableInstallationB
        {
            get { return _enableInstallationB; }
            set { _enableInstallationB = value; OnPropertyChanged("EnableInstallationB"); }
        }
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; OnPropertyChanged("ErrorMessage"); }
        }
        public string LoginMessage
        {
            get { return _loginMessage; }
            set { _loginMessage = value; OnPropertyChanged("LoginMessage"); }
        }
        public string UserLogged
        {
            get { return _userLogged; }
            set { _userLogged = value; OnPropertyChanged("UserLogged"); }
        }
        public string Login
        {
            get {return _login;}
            set {_login = value; OnPropertyChanged("Login");}
        }
        /// <summary>
        /// The value must not be null, because Contains is called on it before the field is used.
        /// </summary>
        public string PassWuala
        {
            get {return _passWuala;}
            set {
                    _passWuala = value;
                    // DoWork puts this password inside double quotes on the login command line, so
                    // a value such as a"b would end the quoted argument early; BadCharacter lets
                    // the view flag that.
                    if(_passWuala.Contains("\""))
                    {
                        BadCharacter = true;
                    }
                    else
                    {
                        BadCharacter = false;
                    }
                    OnPropertyChanged("PassWuala");}
        }
        /// <summary>
        /// Passed as the password= value of sc config in DoWork, for the account the service is set
        /// to run under.
        /// </summary>
        public string PassAdmin
        {
            get { return _passAdmin; }
            set { _passAdmin = value; OnPropertyChanged("PassAdmin"); }
        }
        /// <summary>
        /// Set true only when the config file, the launch executable and a Java CurrentVersion
        /// value are all present; StartWualaCommand reads the backing field to decide whether to
        /// launch.
        /// </summary>
        public bool IsInstalledWuala
        {
            get {return _isInstalledWuala;}
            set {
                    _isInstalledWuala = value;
                    OnPropertyChanged("IsInstalledWuala");
                }     
        }
        public bool EnableWInterface
        {
            get { return _enableWInterface; }
            set { _enableWInterface = value; OnPropertyChanged("EnableWInterface"); }
        }
        /// <summary>
        /// True while the interactive client started by StartWualaCommand is running;
        /// launchWuala_Exited sets it back to false.
        /// </summary>
        public bool WualaInterfaceOpen
        {
            get { return _wualaInterfaceOpen;}
            set
            {
                _wualaInterfaceOpen = value;
                OnPropertyChanged("WualaInterfaceOpen");
           }
        }
        public bool EnableCheckBox
        {
            get { return _enableCheckBox; }
            set { _enableCheckBox = value; OnPropertyChanged("EnableCheckBox"); }
        }
        public bool BadCharacter
        {
            get { return _badCharacter; }
            set { _badCharacter = value; OnPropertyChanged("BadCharacter"); }
        }
        /// <summary>
        /// The getter returns only the field; the setter alone has side effects, which is why the
        /// constructor writes _disableWuala directly instead of using this property.
        /// </summary>
        public bool DisableWuala
        {
            get { return _disableWuala; }
            set {
                 // Disabling needs a Yes in the confirmation box; on No the field keeps its old
                 // value, but PropertyChanged is still raised so a bound checkbox reads the old
                 // value back.
                 if (value == true)
                 {
                     System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show(ZallaTec.Dashboard.Resources.Localization.WarningDisable, "", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                     if (result.Equals(System.Windows.MessageBoxResult.Yes))
                     {
                         _disableWuala = value;
                         EnableWInterface = !value;
                         // This branch is reached only when value is true, so this check always
                         // passes here.
                         if (value)
                         {
                            Process addCommand = new Process();
                            // Sets the service to demand start so it no longer starts with the
                            // system, then stops the current run; WaitForExit keeps the two
                            // commands in this order.
                            addCommand.StartInfo = new ProcessStartInfo("cmd", @"/c sc config " + ZallaTec.Dashboard.Resources.String.WUALASERVICE + " start= demand");
                            addCommand.StartInfo.UseShellExecute = false;
                            addCommand.StartInfo.CreateNoWindow = true;
                            addCommand.Start();
                            addCommand.WaitForExit();

                            addCommand = new Process();
                            addCommand.StartInfo.FileName = "cmd";
                            addCommand.StartInfo.UseShellExecute = false;
                            addCommand.StartInfo.CreateNoWindow = true;
                            addCommand.StartInfo.Arguments = "/c Net stop " + ZallaTec.Dashboard.Resources.String.WUALASERVICE;
                            addCommand.Start();
                            addCommand.WaitForExit();
                         }
                         // Persists the choice as WualaFlag under LACIEREGKEY, creating the key if
                         // needed. SetValue stores a bool as its string form, for example "True",
                         // which the constructor reads back with bool.Parse.
                         RegistryKey rk = Registry.LocalMachine.OpenSubKey(ZallaTec.Dashboard.Resources.String.LACIEREGKEY, true);

                         if (rk == null)
                         {
                             rk = Registry.LocalMachine.CreateSubKey(ZallaTec.Dashboard.Resources.String.LACIEREGKEY);
                         }
                         rk.SetValue("WualaFlag", value);
                         rk.Close();
                     }
                 }
                 else
                 {
                     // Re-enabling shows no prompt and sends no service command; the demand start
                     // type stays until DoWork runs sc config start= auto.
                     _disableWuala = value;
                     EnableWInterface = !value;
                     RegistryKey rk = Registry.LocalMachine.OpenSubKey(ZallaTec.Dashboard.Resources.String.LACIEREGKEY, true);

                     if (rk == null)
                     {
                         rk = Registry.LocalMachine.CreateSubKey(ZallaTec.Dashboard.Resources.String.LACIEREGKEY);
                     }
                     rk.SetValue("WualaFlag", value);
                     rk.Close();
                 }
                 OnPropertyChanged("DisableWuala");
               }
        }
        public bool IsRunningWuala
        {
            get { return _isRunningWuala; }
            set { _isRunningWuala = value; OnPropertyChanged("IsRunningWuala"); }
        }
        public bool IsLogged
        {
            get { return _isLogged; }
            set { _isLogged = value; OnPropertyChanged("IsLogged"); }
        }
        public string MachineNameAdminPass
        {
            get { return _machineNameAdminPass; }
            set { _machineNameAdminPass = value; OnPropertyChanged("MachineNameAdminPass"); }
        }

        /// <summary>
        /// The command getters return the instances created with the fields; the view is expected
        /// to pass this view model as CommandParameter.
        /// </summary>
        public ICommand StartWuala
        {
            get { return _startWuala; }
        }
        public ICommand CloseWuala
        {
            get { return _closeWuala; }
        }
        public ICommand SetupWuala
        {
            get { return _setupWuala; }
        }
        public ICommand ApplyWuala
        {
            get { return _applyWuala; }
        }
        public ICommand LogoutWuala
        {
            get { return _logoutWuala; }
        }


        #endregion
        

        #region Constructor
        /// <summary>
        /// Order matters: the event source must exist before any WriteEntry below, and
        /// _wualaLaunchPath and _instancecode must be set before getCurrentUser runs the client.
        /// </summary>
        public WualaControlViewModel()
        {
            // Label text built from the machine name plus a localized suffix.
            MachineNameAdminPass = Environment.MachineName+ " " + ZallaTec.Dashboard.Resources.Localization.PasswordAdministrator;
            
            // CreateEventSource needs rights to create a source; once created, later runs skip
            // this step.
            if (!EventLog.SourceExists(_source))
                EventLog.CreateEventSource(_source, _eventLog);


            RegistryKey rk = Registry.LocalMachine.OpenSubKey(ZallaTec.Dashboard.Resources.String.LACIEREGKEY, true);

            if (rk != null)
            {
                // Example: a stored "True" parses to true; when WualaFlag is missing the default
                // false becomes "False" and parses to false.
                _disableWuala = bool.Parse(rk.GetValue("WualaFlag", false).ToString());
            }
            else
            {
                // When the key is missing it is created and seeded with false, so the next start
                // finds a flag to read.
                rk = Registry.LocalMachine.CreateSubKey(ZallaTec.Dashboard.Resources.String.LACIEREGKEY);
                rk.SetValue("WualaFlag", false);
            }
            rk.Close();

            // Only this Wow6432Node path is read; if the key is absent JavaVersion stays empty and
            // the client counts as not installed.
            RegistryKey javaKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\JavaSoft\Java Runtime Environment");
            string JavaVersion = "";

            if (javaKey != null)
            {
                JavaVersion = javaKey.GetValue("CurrentVersion").ToString();
            }

            _wualaLaunchPath = ZallaTec.Dashboard.Resources.String.WUALAPATHDEFAULT;
            // All three conditions must hold, so IsInstalledWuala keeps its default false if any
            // one is missing.
            if (File.Exists(ZallaTec.Dashboard.Resources.String.WUALACONFDEFAULT) && File.Exists(_wualaLaunchPath) && !JavaVersion.Equals(""))
                IsInstalledWuala = true;

            RegistryKey reg = Registry.LocalMachine.OpenSubKey(ZallaTec.Dashboard.Resources.String.WUALASERVICEPARAMREGKEY);

            if (reg != null)
            {
                
                string wualaArgs = (string)reg.GetValue("AppParameters");
                if (wualaArgs != null)
                {
                    // Split with no arguments splits on whitespace. Example: "-instancecode abc
                    // -x" gives three tokens, the first matches at i = 0, and _instancecode
                    // becomes "abc". The flag is expected to be followed by a value token.
                    string[] param = wualaArgs.Split();
                    int i = 0;
                    foreach (string arg in param)
                    {
                        if (arg.Equals("-instancecode"))
                        {
                            _instancecode = param[i + 1];
                            break;
                        }
                        i++;
                    }
                }
            }

            // Reads the field set from the registry above; when disabled, the service is not
            // inspected at all.
            if (!DisableWuala)
            {
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController service in services)
                {
                    if (service.ServiceName == ZallaTec.Dashboard.Resources.String.WUALASERVICE)
                    {
                        if (service.Status == ServiceControllerStatus.Running)
                        {
                            IsRunningWuala = true;
                            // The out argument writes _userLogged directly, so no PropertyChanged
                            // is raised for UserLogged here, unlike the IsLogged assignment.
                            IsLogged = getCurrentUser(out _userLogged);
                        }
                        else
                        {
                            // When the service exists but is not running, any leftover client
                            // processes are killed; a failure for one process is logged and the
                            // loop goes on.
                            Process[] processes = Process.GetProcessesByName("Wuala");
                            foreach (Process p in processes)
                            {
                                try
                                {
                                    p.Kill();
                                }
                                catch (Exception e)
                                {
                                    EventLog.WriteEntry(_source, e.Message + " " + e.StackTrace, EventLogEntryType.Error);
                                }
                            }
                        }
                        
                        // Service names are unique, so the search stops at the first match.
                        break;
                    }
                }
            }
            else
            {
                EnableWInterface = false;
            }
            
        }

        #endregion #Region Constructor

        #region Methods
        /// <summary>
        /// Exited handler for the silent installer. It restores the buttons and progress indicator,
        /// repeats the install check only if the HKCU path value exists, resets WualaFlag to false,
        /// and kills any client processes left running after the install.
        /// </summary>
        public void setupWuala_Exited(object o, EventArgs a)
        {
            EnableWInterface = true;
            InstallingVisibility = System.Windows.Visibility.Hidden;
            EnableInstallationB = true;

            RegistryKey wualaKey = Registry.CurrentUser.OpenSubKey(ZallaTec.Dashboard.Resources.String.WUALAREGKEY, true);
            if (wualaKey != null)
            {
                _wualaPath = (string)wualaKey.GetValue(ZallaTec.Dashboard.Resources.String.WUALAREGVALUE, null);
                if (_wualaPath != null)
                {
                    RegistryKey javaKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\JavaSoft\Java Runtime Environment");
                    string JavaVersion = "";

                    if (javaKey != null)
                    {
                        JavaVersion = javaKey.GetValue("CurrentVersion").ToString();
                    }

                    // Uses the same three-part test as the constructor, then points
                    // _wualaLaunchPath at the default executable.
                    if (File.Exists(ZallaTec.Dashboard.Resources.String.WUALACONFDEFAULT) && File.Exists(ZallaTec.Dashboard.Resources.String.WUALAPATHDEFAULT) && !JavaVersion.Equals(""))
                    {
                        IsInstalledWuala = true;
                        _wualaLaunchPath = ZallaTec.Dashboard.Resources.String.WUALAPATHDEFAULT;
                    }
                }
            }
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(ZallaTec.Dashboard.Resources.String.LACIEREGKEY, true);

            if (rk == null)
            {
                rk = Registry.LocalMachine.CreateSubKey(ZallaTec.Dashboard.Resources.String.LACIEREGKEY);
            }
            // Writes false regardless of the previous value; _disableWuala is not changed here, so
            // DisableWuala keeps its old value until the next construction.
            rk.SetValue("WualaFlag", false);
            rk.Close();

            Process[] processes = Process.GetProcessesByName("Wuala");
            foreach (Process p in processes)
            {
                try
                {
                    p.Kill();
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry(_source, e.Message + " " + e.StackTrace, EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Exited handler for the interactive client. It kills the remaining client processes,
        /// restarts the service, waits for it to initialize, then asks the client who is signed in
        /// and re-enables the controls.
        /// </summary>
        public void launchWuala_Exited(object o, EventArgs a)
        {            
            ServiceController sc = null;
            ServiceController[] services = ServiceController.GetServices();
            Process[] processes = Process.GetProcessesByName("Wuala");
            
            foreach (Process p in processes)
            {
                try
                {
                    p.Kill();
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry(_source, e.Message + " " + e.StackTrace, EventLogEntryType.Error);
                }
            }

            foreach (ServiceController service in services)
            {
                if (service.ServiceName == ZallaTec.Dashboard.Resources.String.WUALASERVICE)
                {
                    sc = service;
                    try
                    {
                        service.Start();
                        // Waits up to 20 seconds; a start failure or timeout is logged, and sc
                        // stays set so the status check below still runs.
                        service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 20));
                    }
                    catch (Exception e)
                    {
                        EventLog.WriteEntry(_source, e.Message + " " + e.StackTrace, EventLogEntryType.Error);
                    }
                    break;
                }
            }

            if (sc != null && sc.Status == ServiceControllerStatus.Running)
            {
                Thread.Sleep(3000);
                // Polls every 3 seconds until the client reports level 2, at most 10 more times.
                // Example: if the level never reaches 2, the loop sleeps 3 s plus 30 s and then
                // queries the user anyway; -2 from getInitializationLevel also keeps the loop
                // polling.
                for (int i = 0; getInitializationLevel() != 2 && i < 10; i++)
                {
                    Thread.Sleep(3000);
                }

                string userName = "";
                
                IsLogged = getCurrentUser(out userName);
                UserLogged = userName;
                
            }

            // The checkbox is always re-enabled, but the interface button only while the client is
            // not disabled.
            EnableCheckBox = true;
            WualaInterfaceOpen = false;
            if (!DisableWuala)
                EnableWInterface = true;
        }

        /// <summary>
        /// Runs after DoWork ends and resets the controls and progress text whatever the outcome;
        /// an ErrorMessage set inside DoWork stays unless an exception overwrites it here.
        /// </summary>
        private void _backGroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            EnableWInterface = true;
            EnableCheckBox = true;
            LoginMessage = "";
            // DoWork ended on an exception, such as a service that did not stop or start in time.
            if (e.Error != null)
            {
                // The exception and its stack trace go to the event log, while the user sees only
                // the generic message.
                EventLog.WriteEntry(_source, e.Error.Message + " " + e.Error.StackTrace, EventLogEntryType.Error);
                ErrorMessage = ZallaTec.Dashboard.Resources.Localization.CouldNotLaunchWualaUnknown;
            }
        }

        /// <summary>
        /// Runs on the worker thread. It kills client processes, makes sure the service exists,
        /// sets it to start automatically under the current Windows account, restarts it, then runs
        /// the client's login command and checks the reported user. Progress is shown as 1/3, 2/3
        /// and 3/3 through LoginMessage.
        /// </summary>
        private void _backGroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ErrorMessage = "";

            Process[] processes = Process.GetProcessesByName("Wuala");
            foreach (Process p in processes)
            {
                try
                {
                    p.Kill();
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry(_source, ex.Message + " " + ex.StackTrace, EventLogEntryType.Error);
                }
            }

            LoginMessage = ZallaTec.Dashboard.Resources.Localization.LoginWait + " 1/3";

            ServiceController sc = null;
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName == ZallaTec.Dashboard.Resources.String.WUALASERVICE)
                {
                    sc = service;
                    break;
                }
            } 

            // If the service was not found we create it
            if (sc == null)
            {
                // GetServices returns a snapshot, so it is called again after creating the
                // service; if the service still is not found, sc stays null and the Status read
                // below throws into RunWorkerCompleted.
                createWualaService();
                services = ServiceController.GetServices();
                foreach (ServiceController service in services)
                {
                    if (service.ServiceName == ZallaTec.Dashboard.Resources.String.WUALASERVICE)
                    {
                        sc = service;
                        break;
                    }
                }
            }

            // FIND WHO IS CONNECTED
            WindowsIdentity user = WindowsIdentity.GetCurrent();

            // The service account is the current user's WindowsIdentity.Name, and PassAdmin is
            // that account's password; sc requires the space after each "=".
            Process addAccountName = new Process();
            addAccountName.StartInfo = new ProcessStartInfo("sc", @"config " + ZallaTec.Dashboard.Resources.String.WUALASERVICE + " start= auto obj= " + user.Name + " password= \""+PassAdmin+"\"");

            addAccountName.StartInfo.UseShellExecute = false;
            addAccountName.StartInfo.CreateNoWindow = true;
            addAccountName.StartInfo.RedirectStandardOutput = true;            
            addAccountName.Start();
            addAccountName.WaitForExit();

            // If wuala service was running we stop it to make sure the parameters will be inhibits
            if (sc.Status == ServiceControllerStatus.Running)      
                sc.Stop();

            // Returns at once if the service is already stopped; this wait is outside any try, so
            // a 5-second timeout ends DoWork with an exception.
            sc.WaitForStatus(ServiceControllerStatus.Stopped,new TimeSpan(0,0,5));
            
            int error = 0;

            // Only InvalidOperationException is caught; a timeout from the 20-second wait is a
            // different exception type and escapes to RunWorkerCompleted.
            try
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 20));

            }
            catch (InvalidOperationException exc)
            {
                EventLog.WriteEntry(_source, exc.Message + " " + exc.StackTrace, EventLogEntryType.Error);
                if (exc.InnerException != null)
                {
                    // The native error code from the inner exception selects the message shown
                    // below.
                    Win32Exception win32 = (Win32Exception)exc.InnerException;
                    error = win32.NativeErrorCode;
                }
            }

            bool loginCorrect = false;
            string login = Login;

            // Error 1069 maps to the administrator-password message; any other code, including 0
            // when no inner exception was present, maps to the generic one.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                switch (error)
                {
                    case 1069:
                        ErrorMessage = ZallaTec.Dashboard.Resources.Localization.CouldNotLaunchWualaAdmin;
                        return;
                    default:
                        ErrorMessage = ZallaTec.Dashboard.Resources.Localization.CouldNotLaunchWualaUnknown;
                        return;
                }
            }

            // The service was successfully running and we can proceed to the login
            int i = 0, j = 0;
            // j is not reset between attempts, so the 10 polls form a budget shared by all four
            // attempts. Example: if the first attempt uses 7 polls, later attempts get at most 3
            // more before the j check breaks out.
            for (; i < 4 && !loginCorrect; i++)
            {
                Thread.Sleep(3000);

                for (; getInitializationLevel() != 2 && j < 10; j++)
                {
                    Thread.Sleep(3000);
                }

                // Leaving here with loginCorrect false leads to ErrorLoginTryAgain below.
                if (j >= 10)
                    break;

                // Set as soon as the client reports level 2, whether or not the login then
                // succeeds.
                IsRunningWuala = true;
                
                addAccountName = new Process();
                addAccountName.StartInfo.FileName = _wualaLaunchPath;
                // Login and password are each wrapped in double quotes, which is why PassWuala
                // flags a quote in the password.
                string argument = "-instancecode " + _instancecode + " login \"" + Login + "\" \"" + PassWuala + "\" enableAutoLogin";
                addAccountName.StartInfo.Arguments = argument;
                addAccountName.StartInfo.RedirectStandardOutput = true;
                addAccountName.StartInfo.UseShellExecute = false;
                addAccountName.StartInfo.CreateNoWindow = true;
                addAccountName.Start();

                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full output pipe while this thread waits for it to exit.
                string correctLogin = addAccountName.StandardOutput.ReadToEnd();
                addAccountName.WaitForExit();

                LoginMessage = ZallaTec.Dashboard.Resources.Localization.LoginWait + " 2/3";
                
                addAccountName = new Process();
                addAccountName.StartInfo.FileName = _wualaLaunchPath;
                // Its output is drained but there is no WaitForExit, so getCurrentUser may start
                // before this process has exited.
                addAccountName.StartInfo.Arguments = "-instancecode " + _instancecode + " setRestartOnUpdate false";
                addAccountName.StartInfo.RedirectStandardOutput = true;
                addAccountName.StartInfo.UseShellExecute = false;
                addAccountName.StartInfo.CreateNoWindow = true;
                addAccountName.Start();
                addAccountName.StandardOutput.ReadToEnd();

                // login receives the name the client reports, which can differ from the typed
                // Login.
                loginCorrect = getCurrentUser(out login);

                // This check runs only after setRestartOnUpdate and getCurrentUser have already
                // run for this attempt. A reported failure ends the retries at once instead of
                // trying again, and is not taken for a login of the user still signed in.
                if (correctLogin.Contains(ZallaTec.Dashboard.Resources.String.WUALALOGINFAILED) || correctLogin.Contains("Problem:"))
                {
                    // Breaking here keeps i below 4 and j below 10, which selects WrongWualaLogin
                    // below.
                    loginCorrect = false;
                    break;
                }
                
            }

            LoginMessage = ZallaTec.Dashboard.Resources.Localization.LoginWait + " 3/3";
            if (!loginCorrect)
            {
                // Example: four attempts with no user reported end with i = 4, and an exhausted
                // poll budget ends with j >= 10; both show ErrorLoginTryAgain, and any other
                // failure shows WrongWualaLogin.
                if (i >=4 || j>= 10)
                {
                    ErrorMessage = ZallaTec.Dashboard.Resources.Localization.ErrorLoginTryAgain;
                }
                else
                {
                    ErrorMessage = ZallaTec.Dashboard.Resources.Localization.WrongWualaLogin;
                }
                return;
            }
            else
            {
                // The displayed name is the one returned by getCurrentUser, not the typed Login.
                UserLogged = login;
                IsLogged = true;
                ErrorMessage = "";
            }
            
        }

        /// <summary>
        /// Creates the service with SRVANYPATH as its binary and logs the sc output, then writes
        /// the Application and AppParameters values under its Parameters subkey; the constructor
        /// later reads AppParameters to find -instancecode.
        /// </summary>
        private void createWualaService()
        {
            Process addCommand = new Process();
            addCommand.StartInfo = new ProcessStartInfo("cmd", @"/c sc create " + 
                ZallaTec.Dashboard.Resources.String.WUALASERVICE + @" DisplayName= " +
                ZallaTec.Dashboard.Resources.String.WUALASERVICE + @" binpath= """+ZallaTec.Dashboard.Resources.String.SRVANYPATH+@"""");
            addCommand.StartInfo.UseShellExecute = false;
            addCommand.StartInfo.CreateNoWindow = true;
            addCommand.StartInfo.RedirectStandardOutput = true;
            addCommand.Start();
            string output = addCommand.StandardOutput.ReadToEnd();
            
            addCommand.WaitForExit();
            EventLog.WriteEntry(_source, output, EventLogEntryType.Information);

            // Configure the parameters for the wuala service
            RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + ZallaTec.Dashboard.Resources.String.WUALASERVICE);

            if (rk != null)
            {
                RegistryKey parametersKey = rk.CreateSubKey("Parameters");
                // Captures _wualaLaunchPath as it is at this moment; SetupWualaCommand calls this
                // before the installer has run.
                parametersKey.SetValue("Application", _wualaLaunchPath);

                // Built from the resource instance code, not from the current _instancecode; a
                // WualaTest string under LACIEREGKEY, if present, replaces the whole parameter
                // string.
                string parameters = "-instancecode " + ZallaTec.Dashboard.Resources.String.WUALAINSTANCECODE;

                RegistryKey wualaparameterkey = Registry.LocalMachine.OpenSubKey(ZallaTec.Dashboard.Resources.String.LACIEREGKEY);

                if (wualaparameterkey != null)
                {
                    string wualaparameter = (string)wualaparameterkey.GetValue(@"WualaTest");
                    if (wualaparameter != null)
                        parameters = wualaparameter;
                }
                parametersKey.SetValue("AppParameters", parameters);
            }
        }

        /// <summary>
        /// Runs the client's getInitializationLevel command and parses the number after a fixed
        /// offset from the WUALAINITIALIZATIONLEVEL marker, trimming trailing whitespace; returns
        /// -2 when the marker is absent. Callers only compare the result with 2.
        /// </summary>
        private int getInitializationLevel()
        {
            Process getLevel = new Process();
            getLevel.StartInfo.FileName = _wualaLaunchPath;
            getLevel.StartInfo.Arguments = "-instancecode "+_instancecode+" getInitializationLevel";
            getLevel.StartInfo.RedirectStandardOutput = true;
            getLevel.StartInfo.UseShellExecute = false;
            getLevel.StartInfo.CreateNoWindow = true;
            getLevel.Start();
            string level = getLevel.StandardOutput.ReadToEnd();
            getLevel.WaitForExit();
            int i = level.IndexOf(ZallaTec.Dashboard.Resources.String.WUALAINITIALIZATIONLEVEL);

            if( i!=-1)
                return int.Parse(level.Substring(i + 18).TrimEnd());

            return -2;
        }

        /// <summary>
        /// Runs the client's getCurrentUser command; when the WUALACURRENTUSER marker is found it
        /// returns true and the text after a fixed offset from it, otherwise false with user set to
        /// "".
        /// </summary>
        private bool getCurrentUser(out string user)
        {
            user = "";
            Process getUser = new Process();
            getUser.StartInfo.FileName = _wualaLaunchPath;
            getUser.StartInfo.Arguments = "-instancecode " + _instancecode + " getCurrentUser";
            getUser.StartInfo.RedirectStandardOutput = true;
            getUser.StartInfo.UseShellExecute = false;
            getUser.StartInfo.CreateNoWindow = true;
            getUser.Start();
            string oUser = getUser.StandardOutput.ReadToEnd();
            getUser.WaitForExit();
            int i = oUser.IndexOf(ZallaTec.Dashboard.Resources.String.WUALACURRENTUSER);

            if (i != -1)
            {
                user = oUser.Substring(i + 14).TrimEnd();
                return true;
            }

            return false;
        }
        #endregion
        
        #region StartWualaCommand

        /// <summary>
        /// CanExecute always returns true and CanExecuteChanged is never raised, so the view
        /// decides availability through the Enable properties.
        /// </summary>
        public class StartWualaCommand : ICommand
        {
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                // The service is stopped before the interactive client starts, and this stop runs
                // even when the client is not installed.
                Process addCommand = new Process();
                addCommand.StartInfo.FileName = "cmd";
                addCommand.StartInfo.UseShellExecute = false;
                addCommand.StartInfo.CreateNoWindow = true;
                addCommand.StartInfo.Arguments = "/c Net stop " + ZallaTec.Dashboard.Resources.String.WUALASERVICE;
                addCommand.Start();
                addCommand.WaitForExit();

                // parameter must be this view model; any other object makes the cast throw.
                WualaControlViewModel wcvm = (WualaControlViewModel)parameter;

                if (wcvm._isInstalledWuala)
                {
                    wcvm._highScopeProcess = new Process();
                    // Exited fires only with EnableRaisingEvents set; its handler
                    // launchWuala_Exited restarts the service after the window closes.
                    wcvm._highScopeProcess.EnableRaisingEvents = true;
                    wcvm._highScopeProcess.StartInfo.FileName = wcvm._wualaLaunchPath;
                    wcvm._highScopeProcess.StartInfo.Arguments = "-instancecode " + wcvm._instancecode;
                    wcvm._highScopeProcess.StartInfo.CreateNoWindow = true;
                    wcvm._highScopeProcess.StartInfo.UseShellExecute = false;
                    wcvm._highScopeProcess.Start();
                    wcvm.EnableWInterface = false;
                    wcvm.EnableCheckBox = false;
                    wcvm.WualaInterfaceOpen = true;
                    wcvm._highScopeProcess.Exited += new EventHandler(wcvm.launchWuala_Exited);
                }                
            }
        }
        
        #endregion

        #region CloseWualaCommand
        /// <summary>
        /// Kills the last process in _highScopeProcess, which raises launchWuala_Exited or
        /// setupWuala_Exited depending on which command started it. Any failure, including a null
        /// field or an exited process, is caught and written to standard error.
        /// </summary>
        public class CloseWualaCommand : ICommand
        {
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                WualaControlViewModel wcvm = (WualaControlViewModel)parameter;
                try
                {
                    wcvm._highScopeProcess.Kill();
                }
                catch (Exception)
                {
                    Console.Error.WriteLine("Process was already exited");
                }
            }
        }
        #endregion

        #region ApplyWualaCommand
        /// <summary>
        /// Turns off the interface button and checkbox, then runs DoWork on a new worker; both
        /// handlers are attached before RunWorkerAsync so neither event can be missed.
        /// </summary>
        public class ApplyWualaCommand : ICommand
        {
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                WualaControlViewModel wcvm = (WualaControlViewModel)parameter;
                wcvm.EnableWInterface = false;

                wcvm.EnableCheckBox = false;
                wcvm._backGroundWorker = new BackgroundWorker();
                wcvm._backGroundWorker.DoWork += new DoWorkEventHandler(wcvm._backGroundWorker_DoWork);
                wcvm._backGroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(wcvm._backGroundWorker_RunWorkerCompleted);
                wcvm._backGroundWorker.RunWorkerAsync();
            }
        }

        #endregion

        #region LogoutWualaCommand
        /// <summary>
        /// Runs the client's logout command and drains its output, then clears the signed-in state
        /// whatever the output said.
        /// </summary>
        public class LogoutWualaCommand : ICommand
        {
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                WualaControlViewModel wcvm = (WualaControlViewModel)parameter;
                Process logout = new Process();
                logout.StartInfo.FileName = wcvm._wualaLaunchPath;
                logout.StartInfo.Arguments = "-instancecode "+wcvm._instancecode+" logout";
                logout.StartInfo.RedirectStandardOutput = true;
                logout.StartInfo.UseShellExecute = false;
                logout.StartInfo.CreateNoWindow = true;
                logout.Start();
                logout.StandardOutput.ReadToEnd();

                wcvm.UserLogged = null;
                wcvm.IsLogged = false;
                
            }
        }
        #endregion

        #region SetupWualaCommand
        /// <summary>
        /// Makes sure the service exists, checks connectivity to ORACLEWEBPAGE, and on OK runs the
        /// installer silently. setupWuala_Exited then refreshes the install state.
        /// </summary>
        public class SetupWualaCommand : ICommand
        {
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {

                WualaControlViewModel wcvm = (WualaControlViewModel)parameter;

                ServiceController[] services = ServiceController.GetServices();
                bool wualaServiceExist = false;
                foreach (ServiceController service in services)
                {
                    if (service.ServiceName == ZallaTec.Dashboard.Resources.String.WUALASERVICE) 
                    {
                        wualaServiceExist = true;
                        break;
                    }
                }

                if (!wualaServiceExist)
                {
                    // The service gets its Parameters from the default launch path set in the
                    // constructor, before the client is installed.
                    wcvm.createWualaService();
                }

                if (File.Exists(ZallaTec.Dashboard.Resources.String.WUALASETUPPATH))
                {
                    // Check if Internet is accessible

                        HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(ZallaTec.Dashboard.Resources.String.ORACLEWEBPAGE);
                        // The GET times out after 8000 ms; any exception, including a WebException
                        // for an error status, leaves myResponse null and is logged.
                        myRequest.Method = "GET";
                        myRequest.Timeout = 8000;
                        HttpWebResponse myResponse = null;
                        try
                        {
                            myResponse = (HttpWebResponse)myRequest.GetResponse();
                        }
                        catch (Exception e)
                        {
                            EventLog.WriteEntry(wcvm._source, e.Message + " " + e.StackTrace, EventLogEntryType.Error);
                        }
                    
                        System.Windows.MessageBoxResult result = System.Windows.MessageBoxResult.OK;

                        if (myResponse == null || myResponse.StatusCode != HttpStatusCode.OK)
                        {
                            // OK continues with the install despite the failed check; Cancel stops
                            // here.
                            result = System.Windows.MessageBox.Show(ZallaTec.Dashboard.Resources.Localization.NoInternetError, "Error", System.Windows.MessageBoxButton.OKCancel);
                        }
                        if (myResponse != null)
                        {
                            myResponse.Close();
                        }

                        if (result == System.Windows.MessageBoxResult.OK)
                        {
                            wcvm.EnableWInterface = false;
                            wcvm.InstallingVisibility = System.Windows.Visibility.Visible;
                            wcvm.EnableInstallationB = false;
                            wcvm._highScopeProcess = new Process();
                            wcvm._highScopeProcess.EnableRaisingEvents = true;
                            wcvm._highScopeProcess.StartInfo.FileName = ZallaTec.Dashboard.Resources.String.WUALASETUPPATH;
                            // "/S" is passed to the installer, and no window is created for it;
                            // progress is shown only through InstallingVisibility.
                            wcvm._highScopeProcess.StartInfo.Arguments = "/S";
                            wcvm._highScopeProcess.StartInfo.UseShellExecute = false;
                            wcvm._highScopeProcess.StartInfo.CreateNoWindow = true;
                            wcvm._highScopeProcess.Start();
                            wcvm._highScopeProcess.Exited += new EventHandler(wcvm.setupWuala_Exited);
                        }
                }
                else
                {
                    // Shown when the installer file is missing, after the service may already have
                    // been created above.
                    System.Windows.MessageBox.Show(ZallaTec.Dashboard.Resources.Localization.WualaSetupNotFound);
                }
            }
        }
        #endregion


        #region INotifyProperty
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied first so an unsubscribe between the null check and the call cannot
        /// leave a null delegate to invoke.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
        
    }
}
