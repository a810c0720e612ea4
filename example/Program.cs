/*
 * Sets up a folder that stands in for a machine, then runs the library's two restore steps against
 * it. Main either takes a folder given as the first argument or has LayOutSampleMachine fill a new
 * temporary one. LayOutSampleMachine writes machine.txt, WIM and OEM files, a diskpart.exe copy
 * and a registry value. Main then makes that folder current, sends trace output to the console and
 * starts the log. PreRestore and then RestoreImage run on CoreRecoveryWrapper.Instance, sharing
 * one error tag by ref, and their two results decide the exit code. WriteWim builds the
 * header-and-XML WIM files whose version DismUtils.GetWimVersion reads back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using FIRCoreWrapper;

namespace Example
{
    /// <summary>
    /// Does the recovery program's part: lays out a sample stand-in machine (or takes the folder
    /// of one as its first argument), then prepares and runs a restore on it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without an argument the folder is new on each run: the GUID in "N" form is 32 hex
            // digits without dashes, appended to a name under the temp path.
            string folder = args.Length > 0 ? Path.GetFullPath(args[0]) : LayOutSampleMachine(Path.Combine(Path.GetTempPath(), "FIRCoreWrapper-" + Guid.NewGuid().ToString("N")));
            Console.WriteLine("Stand-in machine: " + folder);
            Directory.SetCurrentDirectory(folder);
            // Utils.Log writes only through Trace, so without this listener the library's log
            // lines would not reach the console.
            Trace.Listeners.Add(new ConsoleTraceListener());

            string logFolder = Path.Combine(folder, "Logs");
            CoreRecoveryWrapper.InitFIRLog(logFolder, logFolder.Length);
            MessageTag errorTag = MessageTag.EmptyMessage;
            bool prepared = CoreRecoveryWrapper.Instance.PreRestore((tag, value) => Console.WriteLine("PreRestore progress: " + tag + " " + value), ref errorTag);
            Console.WriteLine("PreRestore returned " + prepared + ", error tag " + errorTag);
            // RestoreImage runs even when PreRestore returned false, and errorTag comes in by ref
            // holding whatever PreRestore left in it.
            bool restored = CoreRecoveryWrapper.Instance.RestoreImage(
                (tag, value) => Console.WriteLine("RestoreImage progress: " + tag + " " + value),
                tag => Console.WriteLine("RestoreImage step: " + tag),
                value => Console.WriteLine("RestoreImage step progress: " + value),
                ref errorTag);
            Console.WriteLine("RestoreImage returned " + restored + ", error tag " + errorTag);
            // Exit code 0 only when both steps returned true, otherwise 1.
            return prepared && restored ? 0 : 1;
        }

        /// <summary>
        /// One fixed disk with ESP, MSR, OS, WINRETOOLS and Image partitions; the Image partition
        /// holds the factory image, a newer winre.wim than the installed one, and OEM files.
        /// Booted from the WinRE partition.
        /// </summary>
        /// <returns>the folder</returns>
        public static string LayOutSampleMachine(string folder)
        {
            Directory.CreateDirectory(folder);
            // Partitions lie end to end: 1048576 + 104857600 = 105906176, the offset of partition
            // 2, and so on up to partition 5. Partition 5 ends at 221160773632, leaving
            // 34899740672 bytes free before the disk's end at 256060514304. Partitions 4 and 5
            // both carry the type GUID that PartitionUtils uses as RECOVERY_PARTITION_GUID.
            File.WriteAllText(Path.Combine(folder, "machine.txt"),
                "# Sample stand-in machine (format: README)\n" +
                "computer Manufacturer=\"Dell Inc.\"\n" +
                "disk Index=0 Size=256060514304 InterfaceType=SCSI MediaType=\"Fixed hard disk media\" PNPDeviceID=SCSI\\DISK0\n" +
                "partition Disk=0 Number=1 Offset=1048576 Size=104857600 GptType={c12a7328-f81f-11d2-ba4b-00a0c93ec93b} Letter=S Label=ESP\n" +
                "partition Disk=0 Number=2 Offset=105906176 Size=16777216 GptType={e3c9e316-0b5c-4db8-817d-f92df00215ae}\n" +
                "partition Disk=0 Number=3 Offset=122683392 Size=200000000000 GptType={ebd0a0a2-b9e5-4433-87c0-68b6b72699c7} Letter=C Label=OS\n" +
                "partition Disk=0 Number=4 Offset=200122683392 Size=1038090240 GptType={de94bba4-06d1-4d40-a16a-bfd50179d6ac} Letter=T Label=WINRETOOLS\n" +
                "partition Disk=0 Number=5 Offset=201160773632 Size=20000000000 GptType={de94bba4-06d1-4d40-a16a-bfd50179d6ac} Letter=E Label=Image\n");
            // Paths as the library builds them: "E:\Image\install.wim" is one file name here.
            Directory.CreateDirectory(Path.Combine(folder, @"E:\Image"));
            WriteWim(Path.Combine(folder, @"E:\Image\install.wim"), 1, 1, "10.0.19045.1");
            // This winre.wim differs from install.wim only in the last part (.3 against .1), so
            // CompareOSVersionWithoutRevision counts them equal. The installed copy on T:
            // (10.0.19041.1) differs from both in the build part.
            WriteWim(Path.Combine(folder, @"E:\Image\winre.wim"), 1, 1, "10.0.19045.3");
            File.WriteAllText(Path.Combine(folder, @"E:\Image\oem.reg"), "Windows Registry Editor Version 5.00\r\n");
            File.WriteAllText(Path.Combine(folder, @"E:\Image\resetconfig.xml"), "<Reset></Reset>\r\n");
            WriteWim(Path.Combine(folder, @"T:\recovery\windowsre\winre.wim"), 1, 1, "10.0.19041.1");
            Directory.CreateDirectory(Path.Combine(folder, @"C:\Recovery\OEM"));
            // Built from separate parts, unlike the paths above, because
            // OSUtilities.GetMainOSPartitionLetter combines the root "C:\" with "Windows" and
            // "System32" the same way, so its Directory.Exists check finds this folder.
            Directory.CreateDirectory(Path.Combine(folder, "C:\\", "Windows", "System32"));
            File.WriteAllText(Path.Combine(folder, "C:\\", "Windows", "System32", "boot.sdi"), "boot.sdi");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diskpart.exe"), Path.Combine(folder, "diskpart.exe"), true);
            // Names T:\, the WINRETOOLS partition, as the drive booted from; this writes to the
            // registry of the computer running the example.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control").SetValue("PEBootRamdiskSourceDrive", @"T:\");
            return folder;
        }

        /// <summary>
        /// A WIM file of header and XML only: images, total parts and the Windows version of image 1.
        /// </summary>
        public static void WriteWim(string path, uint images, ushort totalParts, string version)
        {
            // version needs at least four dot-separated parts, or v[3] throws.
            string[] v = version.Split('.');
            // UTF-16 text with a byte order mark, which GetWimVersion trims before parsing. Only
            // image 1 gets a VERSION element, whatever images says.
            byte[] xml = Encoding.Unicode.GetBytes("\uFEFF<WIM><IMAGE INDEX=\"1\"><WINDOWS><VERSION><MAJOR>" + v[0] + "</MAJOR><MINOR>" + v[1] +
                "</MINOR><BUILD>" + v[2] + "</BUILD><SPBUILD>" + v[3] + "</SPBUILD></VERSION></WINDOWS></IMAGE></WIM>");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("MSWIM\0\0\0"));
                writer.Write(208u);
                writer.Write(0x10d00u);
                writer.Write(new byte[24]);
                // Bytes 40 to 47 hold this part's number, the total parts and the image count,
                // after 8 magic bytes, two 4-byte values and 24 zero bytes.
                writer.Write((ushort)1);
                writer.Write(totalParts);
                writer.Write(images);
                writer.Write(new byte[24]);
                // From offset 72 comes the XML resource header: its 8-byte size (GetWimVersion
                // keeps the low 7 bytes), the offset 208 and the original size. Since 72 + 24 +
                // 112 = 208, the XML starts right after the header, at the header size written
                // above.
                writer.Write((ulong)xml.Length);
                writer.Write(208UL);
                writer.Write((ulong)xml.Length);
                writer.Write(new byte[112]);
                writer.Write(xml);
            }
        }
    }
}
