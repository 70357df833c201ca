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
    /// A stand-in appliance in a scratch folder: the board state file that libMyGuard.so keeps,
    /// and Mono's machine registry. Set once for the test process, before any registry use.
    /// </summary>
    public static class Appliance
    {
        public const string PipeAddress = "net.pipe://localhost/DraraRix";
        public const string SettingsKey = @"SOFTWARE\Wow6432Node\Garvofen";
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "garvofen-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string BoardFile = Path.Combine(Folder, "board.state");

        static Appliance()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MYGUARD_STATE", BoardFile);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
        }

        /// <summary>A fresh board holding these "key value" lines, and no settings in the registry.</summary>
        public static void Reset(params string[] board)
        {
            File.WriteAllLines(BoardFile, board);
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Garvofen", false);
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

        public static ChannelFactory<LedManager.IRemoteService> ClientFactory()
        {
            ChannelFactory<LedManager.IRemoteService> factory = new ChannelFactory<LedManager.IRemoteService>(
                new NetNamedPipeBinding() { TransferMode = TransferMode.Streamed }, PipeAddress);
            factory.Open();
            return factory;
        }
    }

    /// <summary>Every test that shares the board, the registry or the pipe runs in this one collection.</summary>
    [CollectionDefinition("Appliance")]
    public class ApplianceCollection
    {
    }
}
