using System;
using System.IO;
using System.Linq;
using FIRCoreWrapper;
using Xunit;

// The library keeps process-wide state: singletons, the current folder, the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Lays out stand-in machines (format: README) and runs the library on them.
    /// </summary>
    internal static class Machines
    {
        public const long MB = 1024 * 1024;
        public const string Esp = "{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}";
        public const string Msr = "{e3c9e316-0b5c-4db8-817d-f92df00215ae}";
        public const string Basic = "{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}";
        public const string Recovery = "{de94bba4-06d1-4d40-a16a-bfd50179d6ac}";

        /// <summary>
        /// The example's sample machine in a new folder, made the current one.
        /// </summary>
        public static void Sample()
        {
            Directory.SetCurrentDirectory(Example.Program.LayOutSampleMachine(NewFolder()));
        }

        /// <summary>
        /// A machine of the maker's manufacturer and these lines, booted from bootSource, in a new
        /// folder made the current one.
        /// </summary>
        public static void Lay(string bootSource, params string[] lines)
        {
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diskpart.exe"), Path.Combine(folder, "diskpart.exe"));
            Directory.SetCurrentDirectory(folder);
            File.WriteAllLines("machine.txt", new[] { "computer Manufacturer=\"Dell Inc.\"" }.Concat(lines));
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control").SetValue("PEBootRamdiskSourceDrive", bootSource);
        }

        public static string Disk(int index, long sizeMB, string interfaceType = "SCSI")
        {
            return "disk Index=" + index + " Size=" + sizeMB * MB + " InterfaceType=" + interfaceType + " MediaType=\"Fixed hard disk media\" PNPDeviceID=" + interfaceType + "\\DISK" + index;
        }

        /// <param name="more">such as "Letter=C Label=OS"</param>
        public static string Partition(int disk, int number, long offsetMB, long sizeMB, string type, string more = "")
        {
            return "partition Disk=" + disk + " Number=" + number + " Offset=" + offsetMB * MB + " Size=" + sizeMB * MB + " GptType=" + type + " " + more;
        }

        /// <summary>
        /// A WIM of one image and one part at the machine path given, e.g. @"E:\Image\install.wim".
        /// </summary>
        public static void Wim(string path, string version = "10.0.19045.1")
        {
            Example.Program.WriteWim(path, 1, 1, version);
        }

        /// <summary>
        /// The machine.txt line of the partition with this letter or label ("Letter=C", "Label=OS").
        /// </summary>
        public static string Line(string keyValue)
        {
            return File.ReadAllLines("machine.txt").FirstOrDefault(l => l.Split(' ').Contains(keyValue));
        }

        public static long Value(string line, string key)
        {
            return long.Parse(line.Split(' ').First(w => w.StartsWith(key + "=")).Substring(key.Length + 1));
        }

        public static bool Prepare(ref MessageTag tag)
        {
            return CoreRecoveryWrapper.Instance.PreRestore((t, v) => { }, ref tag);
        }

        public static bool Restore(ref MessageTag tag)
        {
            return CoreRecoveryWrapper.Instance.RestoreImage((t, v) => { }, t => { }, v => { }, ref tag);
        }

        /// <summary>
        /// PreRestore, then RestoreImage when it succeeded; false when either failed.
        /// </summary>
        public static bool PrepareAndRestore(ref MessageTag tag)
        {
            return Prepare(ref tag) && Restore(ref tag);
        }

        private static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "FIRCoreWrapperTests-" + Guid.NewGuid().ToString("N"));
        }
    }
}
