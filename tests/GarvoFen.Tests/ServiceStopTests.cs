/*
 * Starts the service under mono-service in a separate process with a folder of its own, and waits
 * until its log shows the watchers have started. It then sends SIGTERM and checks that the process
 * ended, that the log says the host closed, and that the stop event was logged. Environment
 * variables point the board state, disk list, registry, event log and temporary folder into that
 * folder, so this run shares nothing with the service used by the other tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GarvoFen.Tests
{
    /// <summary>
    /// Start and stop by mono-service, as the README runs the service, in a process of its own: its
    /// own copy of the program and appliance, and its own temporary folder, where Mono keeps the
    /// named pipe.
    /// </summary>
    public class ServiceStopTests
    {
        [Fact]
        public void StopClosesTheHostAndEndsTheService()
        {
            string folder = Path.Combine(Appliance.Folder, "stop");
            Directory.CreateDirectory(Path.Combine(folder, "tmp"));
            File.WriteAllLines(Path.Combine(folder, "board.state"), new string[] { "fan_rpm.1 1400", "fan_mode.1 1" });
            File.WriteAllLines(Path.Combine(folder, "disks.txt"), Appliance.BaselineDisks);
            // On Unix this path is not rooted, so Combine appends it inside the folder as one file
            // name, backslashes and colon included. The folder is also the service's working
            // directory.
            string log = Path.Combine(folder, "C:\\windows\\Garvofen\\Servicelog.txt");
            foreach (string file in new string[] { "DraraRix.exe", "LedManager.dll", "LedManager.dll.config", "libMyGuard.so", "libkernel32.so", "System.Management.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            }

            // --no-daemon keeps mono-service in the foreground, so the Process object tracks the
            // service itself. -l names the lock file and -d the working directory.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(folder, "lock") + " -d:" + folder + " DraraRix.exe");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MYGUARD_STATE"] = Path.Combine(folder, "board.state");
            start.EnvironmentVariables["GARVOFEN_DISKS"] = Path.Combine(folder, "disks.txt");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(folder, "events");
            start.EnvironmentVariables["TMPDIR"] = Path.Combine(folder, "tmp");
            using (Process service = Process.Start(start))
            {
                // Standard output is redirected and drained by an empty handler, so the child
                // never blocks on a full pipe.
                service.OutputDataReceived += (sender, e) => { };
                service.BeginOutputReadLine();
                // Polls through Appliance.Within, with a limit of 30, until the log exists and
                // contains the line that marks the watchers as started.
                Assert.True(Appliance.Within(30, () => File.Exists(log) && File.ReadAllText(log).Contains("watchers started")));

                // SIGTERM makes mono-service stop the service; the process then has 30000 ms to
                // exit.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(30000));
            }
            Assert.Contains("host closed", File.ReadAllText(log));
            // Event log files may lie in subfolders, so every .log file under events is read and
            // joined before searching.
            Assert.Contains("garvofen hwm stop", string.Join("\n", Array.ConvertAll(Directory.GetFiles(Path.Combine(folder, "events"), "*.log", SearchOption.AllDirectories), File.ReadAllText)));
        }
    }
}
