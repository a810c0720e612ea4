using System.IO;
using FIRCoreWrapper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Three partitions or fewer on the system disk: the image comes from the boot source's
    /// Sources\OEM folder and the disk is laid out anew.
    /// </summary>
    public class BareMetalTests
    {
        [Fact]
        public void DiskIsFormattedByTheNativeCore()
        {
            Machines.Lay(@"T:\",
                Machines.Disk(0, 100000),
                Machines.Partition(0, 1, 1, 100, Machines.Esp),
                Machines.Partition(0, 2, 101, 16, Machines.Msr),
                Machines.Partition(0, 3, 117, 20000, Machines.Recovery, "Letter=T Label=WINRETOOLS"));
            Directory.CreateDirectory(@"T:\Sources\OEM");
            Machines.Wim(@"T:\Sources\OEM\install.wim");
            var tag = MessageTag.EmptyMessage;

            Assert.True(Machines.PrepareAndRestore(ref tag));
            Assert.Equal(MessageTag.EmptyMessage, tag);
            Assert.False(File.Exists(@"T:\Sources\OEM\restore.log"));
        }

        /// <summary>
        /// With a support partition, diskpart deletes the system disk's other volumes, keeps the USB
        /// boot media, and makes MSR, OS, WinRE and Image partitions on the system disk, the Image
        /// partition as large as the image folder's files.
        /// </summary>
        [Fact]
        public void SupportPartitionIsKeptByTheDiskPartScript()
        {
            Machines.Lay(@"X:\",
                Machines.Disk(0, 100000),
                Machines.Partition(0, 1, 1, 100, Machines.Esp),
                Machines.Partition(0, 2, 101, 60, Machines.Basic, "Letter=P Label=DELLSUPPORT"),
                Machines.Disk(1, 16000, "USB"),
                Machines.Partition(1, 1, 1, 15000, Machines.Basic, "Letter=X Label=WINRETOOLS"));
            Directory.CreateDirectory(@"X:\Sources\OEM");
            Machines.Wim(@"X:\Sources\OEM\install.wim");
            using (var payload = File.Create(Path.Combine(@"X:\Sources\OEM", "payload.bin")))
                payload.SetLength(300 * Machines.MB);
            var tag = MessageTag.EmptyMessage;

            Assert.True(Machines.PrepareAndRestore(ref tag));
            Assert.Contains("Disk=1", Machines.Line("Letter=X"));
            Assert.Contains("Disk=0", Machines.Line("Letter=P"));
            Assert.Contains("Label=DELLSUPPORT", Machines.Line("Letter=P"));
            Assert.Contains("Disk=0", Machines.Line("GptType=" + Machines.Msr));
            Assert.Contains("Disk=0", Machines.Line("Letter=W"));
            Assert.Contains("Label=OS", Machines.Line("Letter=W"));
            Assert.Contains("Disk=0", Machines.Line("Letter=T"));
            Assert.Contains("Label=WINRETOOLS", Machines.Line("Letter=T"));
            Assert.Equal(990 * Machines.MB, Machines.Value(Machines.Line("Letter=T"), "Size"));
            Assert.Contains("Disk=0", Machines.Line("Letter=R"));
            Assert.Contains("Label=Image", Machines.Line("Letter=R"));
            Assert.Equal(300 * Machines.MB, Machines.Value(Machines.Line("Letter=R"), "Size"));
        }
    }
}
