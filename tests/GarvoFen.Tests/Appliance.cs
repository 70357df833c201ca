using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Win32;
using Xunit;

namespace GarvoFen.Tests
{
    /// <summary>
    /// A stand-in appliance in a scratch folder: the board state file that libMyGuard.so keeps, the
    /// disk inventory that the WMI stand-in and testsmart.exe answer from, the shutdown requests,
    /// the event log and Mono's machine registry. Set once for the test process, before any use.
    /// </summary>
    public static class Appliance
    {
        public const string PipeAddress = "net.pipe://localhost/DraraRix";
        public const string SettingsKey = @"SOFTWARE\Wow6432Node\Garvofen";
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "garvofen-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string BoardFile = Path.Combine(Folder, "board.state");
        public static readonly string DisksFile = Path.Combine(Folder, "disks.txt");
        public static readonly string ShutdownFile = Path.Combine(Folder, "shutdown.log");
        public static readonly string EventsFolder = Path.Combine(Folder, "events");

        static Appliance()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MYGUARD_STATE", BoardFile);
            Environment.SetEnvironmentVariable("GARVOFEN_DISKS", DisksFile);
            Environment.SetEnvironmentVariable("GARVOFEN_SHUTDOWN", ShutdownFile);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventsFolder);
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// A fresh board holding these "key value" lines, no settings in the registry, no events and
        /// no shutdown request. The disks are left as they are.
        /// </summary>
        public static void Reset(params string[] board)
        {
            File.WriteAllLines(BoardFile, board);
            File.Delete(ShutdownFile);
            if (Directory.Exists(EventsFolder))
            {
                Directory.Delete(EventsFolder, true);
            }
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Garvofen", false);
        }

        /// <summary>An IDE disk in a bay (1 to 5), with its temperature and SMART id:threshold:current:worst list.</summary>
        public static string Disk(int bay, int temperature, string smart)
        {
            return "IDE|IDE\\DISK" + bay + "|\\\\.\\PHYSICALDRIVE" + bay + "|Disk " + bay + "|500107862016|SERIAL" + bay + "|" + (bay - 1) + "|" + temperature + "|" + smart;
        }

        /// <summary>The board the service runs on: a fan at 1400 rpm in duty-cycle mode, and a clear BIOS byte.</summary>
        public static readonly string[] BaselineBoard = { "fan_rpm.1 1400", "fan_mode.1 1", "cmos.214 0" };

        public const string SmartOk = "1:51:200:200 5:140:200:200 7:51:200:200";

        /// <summary>The disks the service starts with, in bays 1, 2 and 4; a test that changes the set restores it.</summary>
        public static readonly string[] BaselineDisks = { Disk(1, 40, SmartOk), Disk(2, 41, SmartOk), Disk(4, 42, SmartOk) };

        public static void SetDisks(params string[] disks)
        {
            File.WriteAllLines(DisksFile, disks);
        }

        /// <summary>The messages of the events written so far.</summary>
        public static List<string> Events()
        {
            if (!Directory.Exists(EventsFolder))
            {
                return new List<string>();
            }
            return Directory.GetFiles(EventsFolder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).ToList();
        }

        /// <summary>Waits up to the given seconds for a condition that another thread brings about.</summary>
        public static bool Within(int seconds, Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(200);
            }
            return true;
        }

        public static void SetBoard(string key, object value)
        {
            List<string> lines = File.ReadAllLines(BoardFile).Where(l => !l.StartsWith(key + " ")).ToList();
            lines.Add(key + " " + value);
            File.WriteAllLines(BoardFile, lines);
        }

        public static string Board(string key)
        {
            string line = File.ReadAllLines(BoardFile).FirstOrDefault(l => l.StartsWith(key + " "));
            return line == null ? null : line.Substring(key.Length + 1);
        }

        public static object Setting(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }
    }

    /// <summary>
    /// The service, started once for the collection the way mono-service starts it, on the baseline
    /// board and disks: Mono's named pipes cannot be hosted again in the same process. What the
    /// start left on the board, in the registry and in the event log is kept for its test.
    /// </summary>
    public class RunningService
    {
        public readonly DraraRix.GarvoFen Service;
        public readonly LedManager.IRemoteService Client;
        public readonly string[] StartBoard;
        public readonly object[] StartSettings;
        public readonly List<string> StartEvents;

        public RunningService()
        {
            Appliance.Reset(Appliance.BaselineBoard);
            Appliance.SetDisks(Appliance.BaselineDisks);
            Service = new DraraRix.GarvoFen();
            Service.onStart();
            Service.thWorker.Join();
            StartBoard = File.ReadAllLines(Appliance.BoardFile);
            StartSettings = new object[] { Appliance.Setting(LedManager.LedController.LED_INTENSITY_KEY), Appliance.Setting(LedManager.LedController.FAN_SPEED_MODE_KEY), Appliance.Setting(LedManager.LedController.AFTER_POWER_FAIL_KEY) };
            StartEvents = Appliance.Events();

            // A client of the pipe, as the dashboard and the health checks make it.
            ChannelFactory<LedManager.IRemoteService> factory = new ChannelFactory<LedManager.IRemoteService>(
                new NetNamedPipeBinding() { TransferMode = TransferMode.Streamed }, Appliance.PipeAddress);
            factory.Open();
            Client = LedManager.RemoteServiceChannel.Create(factory);
        }

        /// <summary>Calls one of the service's timer or watcher handlers, as its timer or watcher would.</summary>
        public void Call(string handler, params object[] arguments)
        {
            typeof(DraraRix.GarvoFen).GetMethod(handler, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(Service, arguments.Length == 0 ? null : arguments);
        }
    }

    /// <summary>Every test that shares the board, the registry or the pipe runs in this one collection.</summary>
    [CollectionDefinition("Appliance")]
    public class ApplianceCollection : ICollectionFixture<RunningService>
    {
    }
}
