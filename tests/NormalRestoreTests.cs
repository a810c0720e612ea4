using System.IO;
using System.Linq;
using FIRCoreWrapper;
using Xunit;

namespace Tests
{
    public class NormalRestoreTests
    {
        [Fact]
        public void SampleMachineIsRestoredAndCounted()
        {
            Machines.Sample();
            var tag = MessageTag.EmptyMessage;

            Assert.True(Machines.PrepareAndRestore(ref tag));
            Assert.Equal(MessageTag.EmptyMessage, tag);
            Assert.Contains("FileSystem=NTFS", Machines.Line("Letter=C"));
            // Both files are expected in C:\Recovery\OEM under their bare names.
            Assert.True(File.Exists(Path.Combine(@"C:\Recovery\OEM", new FileInfo(@"E:\Image\oem.reg").Name)));
            Assert.True(File.Exists(Path.Combine(@"C:\Recovery\OEM", new FileInfo(@"E:\Image\resetconfig.xml").Name)));
            Assert.Contains("RESTORE=1", File.ReadAllText(@"E:\Image\restore.log"));

            // The next image apply leaves Recovery\OEM empty again.
            foreach (string file in Directory.GetFiles(@"C:\Recovery\OEM"))
                File.Delete(file);
            // restore.log is kept between runs, so a second full run on the same machine must
            // count it up to RESTORE=2.
            Assert.True(Machines.PrepareAndRestore(ref tag));
            Assert.Contains("RESTORE=2", File.ReadAllText(@"E:\Image\restore.log"));
        }

        [Fact]
        public void FormatFailingTwiceFailsTheRestore()
        {
            Machines.Sample();
            var tag = MessageTag.EmptyMessage;
            Assert.True(Machines.Prepare(ref tag));
            // PreRestore has already succeeded; dropping every line that names Letter=C now
            // removes the OS volume. RestoreImage must then fail with ImageRestoreFailed and write
            // no restore.log.
            File.WriteAllLines("machine.txt", File.ReadAllLines("machine.txt").Where(l => !l.Contains("Letter=C")));

            Assert.False(Machines.Restore(ref tag));
            Assert.Equal(MessageTag.ImageRestoreFailed, tag);
            Assert.False(File.Exists(@"E:\Image\restore.log"));
        }

        [Fact]
        public void RestoreIsRefusedWithoutCallbacksOrPreparation()
        {
            Machines.Sample();
            var tag = MessageTag.EmptyMessage;
            Assert.True(Machines.Prepare(ref tag));
            // A null first callback alone makes RestoreImage refuse, although the machine was
            // prepared.
            Assert.False(CoreRecoveryWrapper.Instance.RestoreImage(null, t => { }, v => { }, ref tag));
            Assert.Equal(MessageTag.ImageRestoreFailed, tag);

            File.WriteAllText("machine.txt", File.ReadAllText("machine.txt").Replace("Dell Inc.", "Contoso Ltd."));
            Assert.False(Machines.Prepare(ref tag));
            // The tag is reset so the check below shows that RestoreImage itself reports
            // ImageRestoreFailed after the failed PreRestore. Otherwise it could be reading a tag
            // left by PreRestore.
            tag = MessageTag.EmptyMessage;
            Assert.False(Machines.Restore(ref tag));
            Assert.Equal(MessageTag.ImageRestoreFailed, tag);
            Assert.False(File.Exists(@"E:\Image\restore.log"));
        }

        /// <summary>
        /// No OS partition: diskpart makes one in the free space under the letter PreRestore
        /// reserved (C), and the firmware boot entry is looked up in the BCD store.
        /// </summary>
        [Theory]
        [InlineData(30000, true)]
        [InlineData(10000, false)]
        public void NewOsPartitionMustHold20GB(long freeMB, bool restored)
        {
            // For freeMB 30000, the disk is 117 + 30000 + 990 + 20000 = 51107 MB. ESP and MSR end
            // at 117 MB, a 30000 MB gap follows, then WINRETOOLS and Image. One bcd line's
            // DisplayOrder lists the other line's Id, which is what the stub's GetElement returns.
            Machines.Lay(@"T:\",
                Machines.Disk(0, 117 + freeMB + 990 + 20000),
                Machines.Partition(0, 1, 1, 100, Machines.Esp, "Letter=S Label=ESP"),
                Machines.Partition(0, 2, 101, 16, Machines.Msr),
                Machines.Partition(0, 3, 117 + freeMB, 990, Machines.Recovery, "Letter=T Label=WINRETOOLS"),
                Machines.Partition(0, 4, 117 + freeMB + 990, 20000, Machines.Recovery, "Letter=E Label=Image"),
                "bcd Id={a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba} Type=0x10100001 DisplayOrder={2b6ee0a5-38d2-4f9e-9a2c-0b1d6a8f7e11}",
                "bcd Id={2b6ee0a5-38d2-4f9e-9a2c-0b1d6a8f7e11} Type=0x101FFFFF");
            Directory.CreateDirectory(@"E:\Image");
            Machines.Wim(@"E:\Image\install.wim");
            var tag = MessageTag.EmptyMessage;

            Assert.Equal(restored, Machines.PrepareAndRestore(ref tag));
            Assert.Equal(restored ? MessageTag.EmptyMessage : MessageTag.ImageRestoreFailed, tag);
            string os = Machines.Line("Letter=C");
            Assert.Contains("Label=OS", os);
            Assert.Equal(117 * Machines.MB, Machines.Value(os, "Offset"));
            // In both cases the new partition fills the whole gap. For freeMB 10000 it is still
            // made, with 10000 MB, but the restore then fails with ImageRestoreFailed.
            Assert.Equal(freeMB * Machines.MB, Machines.Value(os, "Size"));
            Assert.Equal(restored, File.Exists(@"E:\Image\restore.log"));
        }

        /// <summary>
        /// With no room for a new OS partition, the retry deletes the other fixed volumes that
        /// are none of ESP, WINRETOOLS, Image, the support partition or BOOT, USB drives kept.
        /// </summary>
        [Fact]
        public void NewOsPartitionTakesTheRoomOfOtherFixedVolumes()
        {
            // D: fills 117 to 30117 MB, leaving no gap between the MSR and WINRETOOLS. The disk
            // ends where Image does, 31107 + 20000 = 51107 MB.
            Machines.Lay(@"T:\",
                Machines.Disk(0, 1 + 100 + 16 + 30000 + 990 + 20000),
                Machines.Partition(0, 1, 1, 100, Machines.Esp, "Letter=S Label=ESP"),
                Machines.Partition(0, 2, 101, 16, Machines.Msr),
                Machines.Partition(0, 3, 117, 30000, Machines.Basic, "Letter=D Label=Data"),
                Machines.Partition(0, 4, 30117, 990, Machines.Recovery, "Letter=T Label=WINRETOOLS"),
                Machines.Partition(0, 5, 31107, 20000, Machines.Recovery, "Letter=E Label=Image"),
                Machines.Disk(1, 16000, "USB"),
                Machines.Partition(1, 1, 1, 15000, Machines.Basic, "Letter=U"));
            Directory.CreateDirectory(@"E:\Image");
            Machines.Wim(@"E:\Image\install.wim");
            var tag = MessageTag.EmptyMessage;

            Assert.True(Machines.PrepareAndRestore(ref tag));
            Assert.Null(Machines.Line("Letter=D"));
            string os = Machines.Line("Letter=C");
            Assert.Contains("Label=OS", os);
            Assert.Contains("GptType=" + Machines.Basic, os);
            // C: starts at 117 MB, where D: began, so the new OS partition took D:'s room.
            Assert.Equal(117 * Machines.MB, Machines.Value(os, "Offset"));
            Assert.NotNull(Machines.Line("Letter=U"));
            Assert.NotNull(Machines.Line("Label=WINRETOOLS"));
            Assert.NotNull(Machines.Line("Label=Image"));
        }
    }
}
