// Stand-in for WMI (System.Management), which Mono leaves unimplemented. This file reads the disk
// inventory that stands in for the machine's disks: the text file named by GARVOFEN_DISKS, one
// disk a line, fields separated by '|':
//   interface|PNP device id|device id|caption|size in bytes|serial|SATA channel|temperature|SMART
// where SMART is a space-separated list of "id:threshold:current:worst". Blank lines and lines
// starting with '#' are skipped. testsmart.exe reads the same file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.Management
{
    internal class InventoryDisk
    {
        public string Interface, PnpDeviceId, DeviceId, Caption, Size, Serial, Channel;
        public int Temperature;
        public List<int[]> Smart = new List<int[]>();

        /// <summary>The fields Win32_DiskDrive shows; a change in them is a change in the disk set.</summary>
        public string Identity
        {
            get { return string.Join("|", new string[] { Interface, PnpDeviceId, DeviceId, Caption, Size, Serial, Channel }); }
        }
    }

    internal static class Inventory
    {
        public static List<InventoryDisk> Read()
        {
            string path = Environment.GetEnvironmentVariable("GARVOFEN_DISKS");
            if (path == null || !File.Exists(path))
            {
                throw new ManagementException(ManagementStatus.Failed, "No disk inventory (GARVOFEN_DISKS) to answer from");
            }
            List<InventoryDisk> disks = new List<InventoryDisk>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                {
                    continue;
                }
                string[] fields = line.Split('|');
                if (fields.Length < 8)
                {
                    throw new ManagementException(ManagementStatus.Failed, "Bad disk inventory line: " + line);
                }
                InventoryDisk disk = new InventoryDisk();
                disk.Interface = fields[0].Trim();
                disk.PnpDeviceId = fields[1].Trim();
                disk.DeviceId = fields[2].Trim();
                disk.Caption = fields[3].Trim();
                disk.Size = fields[4].Trim();
                disk.Serial = fields[5].Trim();
                disk.Channel = fields[6].Trim();
                disk.Temperature = int.Parse(fields[7].Trim());
                if (fields.Length > 8)
                {
                    foreach (string attribute in fields[8].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        disk.Smart.Add(Array.ConvertAll(attribute.Split(':'), int.Parse));
                    }
                }
                disks.Add(disk);
            }
            return disks;
        }

        public static string Identity(List<InventoryDisk> disks)
        {
            StringBuilder identity = new StringBuilder();
            foreach (InventoryDisk disk in disks)
            {
                identity.AppendLine(disk.Identity);
            }
            return identity.ToString();
        }
    }
}
