/*
 * Lists the lettered volumes from WMI and classifies them by the disk they lie on. findAllVolumes
 * walks each disk drive, then its partitions, then their logical disks, and copies the disk's
 * interface type and PNP id onto every volume. The Is* checks and GetVolumeByName all work on that
 * list.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace utilities
{
    /// <summary>
    /// Lettered volumes as WMI sees them, each with the disk it lies on.
    /// </summary>
    public static class Drive_Utilities
    {
        /// <summary>
        /// One logical disk joined with fields of its physical disk.
        /// </summary>
        public class Volume
        {
            public string volumeName;
            /// <summary>
            /// Drive such as "C:".
            /// </summary>
            public string logicalDrive;
            public ulong totalSpace;
            public uint driveType;
            public string interfaceType;
            public string pnpDeviceID;
        }

        /// <summary>
        /// List every lettered volume: disk, then its partitions, then their logical disks
        /// </summary>
        public static List<Volume> findAllVolumes()
        {
            var volumes = new List<Volume>();
            foreach (ManagementObject disk in new ManagementObjectSearcher("SELECT DeviceID, InterfaceType, PNPDeviceID FROM Win32_DiskDrive").Get())
            {
                // The doubled braces give literal braces in the ASSOCIATORS OF query; a partition
                // with no logical disk, one without a letter, adds no volume.
                foreach (ManagementObject partition in new ManagementObjectSearcher(string.Format("ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{0}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition", disk["DeviceID"])).Get())
                {
                    foreach (ManagementObject logicalDisk in new ManagementObjectSearcher(string.Format("ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} WHERE AssocClass = Win32_LogicalDiskToPartition", partition["DeviceID"])).Get())
                    {
                        // Null label, interface type and PNP id become empty strings, so the
                        // string checks below never meet null; a null Size converts to 0.
                        volumes.Add(new Volume
                        {
                            volumeName = (string)logicalDisk["VolumeName"] ?? string.Empty,
                            logicalDrive = (string)logicalDisk["DeviceID"],
                            totalSpace = Convert.ToUInt64(logicalDisk["Size"]),
                            driveType = Convert.ToUInt32(logicalDisk["DriveType"]),
                            interfaceType = (string)disk["InterfaceType"] ?? string.Empty,
                            pnpDeviceID = (string)disk["PNPDeviceID"] ?? string.Empty
                        });
                    }
                }
            }
            // Volumes come in WMI's disk and partition order, with no sorting.
            return volumes;
        }

        public static bool IsRemovableDrive(Volume volume)
        {
            // 2 is Win32_LogicalDisk's DriveType for removable disks.
            return volume.driveType == 2;
        }

        public static bool IsUSBDrive(Volume volume)
        {
            // Tells by the disk's interface, so every volume of a USB disk counts as USB.
            return volume.interfaceType.Equals("USB", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSDDrive(Volume volume)
        {
            return volume.pnpDeviceID.StartsWith(@"SD\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Find a volume by its label, ignoring case
        /// </summary>
        /// <returns>the volume, null when none has that label</returns>
        public static Volume GetVolumeByName(string label)
        {
            // Runs a fresh WMI walk on each call and returns the first volume in list order when
            // several share a label.
            return findAllVolumes().Find(v => v.volumeName.Equals(label, StringComparison.OrdinalIgnoreCase));
        }
    }
}
