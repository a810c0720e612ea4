using System;
using System.IO;
using System.Management;
using FIRCoreWrapper;
using Microsoft.WMI.Storage;
using utilities;

namespace diskmgmt
{
    public enum FileSystem
    {
        NTFS
    }

    /// <summary>
    /// A partition of a disk, changed through diskpart.
    /// </summary>
    public class Partition
    {
        public uint DiskNumber;
        public uint PartitionNumber;

        public bool Format(FileSystem fileSystem, string label, bool quick)
        {
            return Run("format fs=" + fileSystem.ToString().ToLower() + " label=\"" + label + "\"" + (quick ? " quick" : ""));
        }

        /// <param name="letter">letter without the colon</param>
        public bool AssignLetter(string letter)
        {
            return Run("assign letter=" + letter);
        }

        public bool Delete()
        {
            return Run("delete partition override");
        }

        private bool Run(string command)
        {
            return PartitionUtils.RunDiskPart("sel disk " + DiskNumber + "\r\nsel partition " + PartitionNumber + "\r\n" + command);
        }
    }

    public static class PartitionUtils
    {
        private const ulong MB = 1024 * 1024;
        private const string RECOVERY_PARTITION_GUID = "de94bba4-06d1-4d40-a16a-bfd50179d6ac";

        /// <summary>
        /// Bytes free between a partition's end and the next partition on its disk, or the disk's end
        /// </summary>
        /// <returns>the free bytes, null when the disk has no such partition</returns>
        public static ulong? GetUnallocatedSizeAfterPartition(int disk, int partitionNumber)
        {
            var partitions = MSFT_PARTITION.GetInstances("DiskNumber = " + disk);
            var partition = partitions.Find(p => p.PartitionNumber == partitionNumber);
            if (partition == null)
                return null;
            ulong end = partition.Offset + partition.Size;
            ulong next = 0;
            foreach (ManagementObject msftDisk in new ManagementObjectSearcher(MSFT_PARTITION.Scope, "SELECT * FROM MSFT_Disk WHERE Number = " + disk).Get())
                next = (ulong)msftDisk["Size"];
            foreach (var other in partitions)
            {
                if (other.Offset >= end && other.Offset < next)
                    next = other.Offset;
            }
            return next > end ? next - end : 0;
        }

        /// <summary>
        /// Shrink a partition by the given bytes, rounded up to whole MB
        /// </summary>
        /// <returns>true shrunk by that much, false failed</returns>
        public static bool ShrinkPartition(int disk, int partitionNumber, ulong bytes)
        {
            ulong size = (bytes + MB - 1) / MB;
            return RunDiskPart("sel disk " + disk + "\r\nsel partition " + partitionNumber + "\r\nshrink desired=" + size + " minimum=" + size);
        }

        /// <summary>
        /// Create a recovery-type partition in the disk's free space
        /// </summary>
        /// <param name="bytes">size, rounded down to whole MB</param>
        /// <param name="protect">also mark it required and hidden from drive letters, as the WinRE partition is</param>
        /// <returns>the new partition, null when it could not be made</returns>
        public static Partition CreateRecoveryPartition(uint disk, ulong bytes, bool protect)
        {
            string script = "sel disk " + disk + "\r\ncreate partition primary size=" + (bytes / MB) + " id=" + RECOVERY_PARTITION_GUID;
            if (protect)
                script += "\r\ngpt attributes=0x8000000000000001";
            var before = MSFT_PARTITION.GetInstances("DiskNumber = " + disk);
            if (!RunDiskPart(script))
                return null;
            foreach (var partition in MSFT_PARTITION.GetInstances("DiskNumber = " + disk))
            {
                if (!before.Exists(p => p.PartitionNumber == partition.PartitionNumber))
                    return new Partition { DiskNumber = disk, PartitionNumber = partition.PartitionNumber };
            }
            return null;
        }

        /// <summary>
        /// Run a diskpart script from a file in the current folder, as RestoreImage does
        /// </summary>
        /// <returns>true when diskpart exited with 0</returns>
        internal static bool RunDiskPart(string script)
        {
            Utils.Log.Info("RunDiskPart: " + script);
            File.WriteAllText("pu.scr", script);
            int exitCode = Utilities.Instance.RunCommand(Path.Combine(Environment.SystemDirectory, "diskpart.exe"), @"/s pu.scr");
            File.Delete("pu.scr");
            return exitCode == 0;
        }
    }
}
