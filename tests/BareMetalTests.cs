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
        /// With a support partition, diskpart deletes the other volumes and makes MSR, OS, WinRE and
        /// Image partitions, the Image partition as large as the image folder's files.
        /// </summary>
        [Fact]
        public void SupportPartitionIsKeptByTheDiskPartScript()
        {
            Machines.Lay(@"T:\",
                Machines.Disk(0, 100000),
                Machines.Partition(0, 1, 1, 100, Machines.Esp),
                Machines.Partition(0, 2, 101, 60, Machines.Basic, "Letter=U Label=DELLSUPPORT"),
                Machines.Partition(0, 3, 161, 20000, Machines.Recovery, "Letter=T Label=WINRETOOLS"));
            Directory.CreateDirectory(@"T:\Sources\OEM");
            Machines.Wim(@"T:\Sources\OEM\install.wim");
            using (var payload = File.Create(Path.Combine(@"T:\Sources\OEM", "payload.bin")))
                payload.SetLength(300 * Machines.MB);
            var tag = MessageTag.EmptyMessage;

            Assert.True(Machines.PrepareAndRestore(ref tag));
            Assert.NotNull(Machines.Line("Label=DELLSUPPORT"));
            Assert.NotNull(Machines.Line("GptType=" + Machines.Msr));
            Assert.Contains("Letter=W", Machines.Line("Label=OS"));
            Assert.Contains("Letter=T", Machines.Line("Label=WINRETOOLS"));
            Assert.Equal(990 * Machines.MB, Machines.Value(Machines.Line("Label=WINRETOOLS"), "Size"));
            Assert.Contains("Letter=R", Machines.Line("Label=Image"));
            Assert.Equal(300 * Machines.MB, Machines.Value(Machines.Line("Label=Image"), "Size"));
        }
    }
}
