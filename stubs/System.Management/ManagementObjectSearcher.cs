// Stand-in for WMI (System.Management), which Mono leaves unimplemented: the two queries the
// program makes, answered from the disk inventory (see Inventory.cs).
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private const string EnumKey = @"SYSTEM\CurrentControlSet\Enum\";
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            this.query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only the text after " FROM " is taken as the class name, so a query with a WHERE
            // clause, or for any class other than the two below, ends in InvalidClass here, unlike
            // WMI, which evaluates the whole WQL query over many classes.
            string className = query.Substring(query.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
            bool wmiScope = scope.Equals(@"root\WMI", StringComparison.OrdinalIgnoreCase);
            List<ManagementBaseObject> objects = new List<ManagementBaseObject>();
            if (!wmiScope && className.Equals("Win32_DiskDrive", StringComparison.OrdinalIgnoreCase))
            {
                foreach (InventoryDisk disk in Inventory.Read())
                {
                    objects.Add(DiskDrive(disk));
                }
            }
            else if (wmiScope && className.Equals("MSStorageDriver_ATAPISmartData", StringComparison.OrdinalIgnoreCase))
            {
                foreach (InventoryDisk disk in Inventory.Read())
                {
                    objects.Add(SmartData(disk));
                }
            }
            else
            {
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class " + className + " in " + scope);
            }
            return new ManagementObjectCollection(objects);
        }

        /// <summary>
        /// A Win32_DiskDrive instance. As Windows does, the disk's Enum key holds its
        /// LocationInformation, "Channel N, Target 0, Lun 0".
        /// </summary>
        private static ManagementObject DiskDrive(InventoryDisk disk)
        {
            // This stub writes the disk's Enum key on every Win32_DiskDrive query, whereas a real
            // WMI query only reads.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(EnumKey + disk.PnpDeviceId))
            {
                key.SetValue("LocationInformation", "Channel " + disk.Channel + ", Target 0, Lun 0");
            }
            ManagementObject drive = new ManagementObject();
            drive["InterfaceType"] = disk.Interface;
            drive["PNPDeviceId"] = disk.PnpDeviceId;
            drive["DeviceId"] = disk.DeviceId;
            drive["Caption"] = disk.Caption;
            drive["Size"] = disk.Size;
            drive["SerialNumber"] = disk.Serial;
            return drive;
        }

        /// <summary>
        /// An MSStorageDriver_ATAPISmartData instance: VendorSpecific is the 362-byte ATA SMART
        /// table, a 2-byte revision then 12-byte entries (id, 2 flag bytes, current, worst, 6 raw
        /// bytes, 1 reserved); attribute 194's first raw byte is the temperature.
        /// </summary>
        private static ManagementObject SmartData(InventoryDisk disk)
        {
            byte[] table = new byte[362];
            int offset = 2;
            List<int[]> attributes = new List<int[]>(disk.Smart);
            attributes.Add(new int[] { 194, 0, 100, 100, disk.Temperature });
            foreach (int[] attribute in attributes)
            {
                if (offset + 12 > table.Length)
                {
                    break;
                }
                table[offset] = (byte)attribute[0];
                table[offset + 3] = (byte)attribute[2];
                table[offset + 4] = (byte)attribute[3];
                if (attribute.Length > 4)
                {
                    table[offset + 5] = (byte)attribute[4];
                }
                offset += 12;
            }
            ManagementObject data = new ManagementObject();
            data["InstanceName"] = disk.PnpDeviceId + "_0";
            data["VendorSpecific"] = table;
            return data;
        }
    }
}
