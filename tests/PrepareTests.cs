/*
 * Checks how PreRestore finds the image. A split image must be applied with all its parts, an
 * image on the USB boot drive U: is preferred over the fixed Image volume, and each listed fault
 * must make PreRestore fail with PreImageRestoreFailed.
 */
using System.IO;
using FIRCoreWrapper;
using Xunit;

namespace Tests
{
    public class PrepareTests
    {
        [Fact]
        public void SplitImageIsFoundAndAppliedWithAllItsParts()
        {
            Machines.Sample();
            File.Delete(@"E:\Image\install.wim");
            // install.swm and install2.swm together make one two-part image. Deleting install2.swm
            // below leaves it incomplete, and the full run must then fail with ImageRestoreFailed.
            Example.Program.WriteWim(@"E:\Image\install.swm", 1, 2, "10.0.19045.1");
            Example.Program.WriteWim(@"E:\Image\install2.swm", 1, 2, "10.0.19045.1");
            var tag = MessageTag.EmptyMessage;
            Assert.True(Machines.PrepareAndRestore(ref tag));

            File.Delete(@"E:\Image\install2.swm");
            // Recovery\OEM is emptied again so that the second run differs from the first only by
            // the missing part.
            foreach (string file in Directory.GetFiles(@"C:\Recovery\OEM"))
                File.Delete(file);
            Assert.False(Machines.PrepareAndRestore(ref tag));
            Assert.Equal(MessageTag.ImageRestoreFailed, tag);
        }

        [Theory]
        [InlineData(@"Sources\OEM")]
        [InlineData(@"Image")]
        public void ExternalBootTakesTheImageFromTheBootDrive(string imageFolder)
        {
            Machines.Lay(@"U:\",
                Machines.Disk(0, 100000),
                Machines.Partition(0, 1, 1, 100, Machines.Esp, "Letter=S Label=ESP"),
                Machines.Partition(0, 2, 101, 16, Machines.Msr),
                Machines.Partition(0, 3, 117, 60000, Machines.Basic, "Letter=C Label=OS"),
                Machines.Partition(0, 4, 60117, 20000, Machines.Recovery, "Letter=E Label=Image"),
                Machines.Disk(1, 16000, "USB"),
                Machines.Partition(1, 1, 1, 15000, Machines.Basic, "Letter=U Label=WINRETOOLS"));
            Directory.CreateDirectory(@"E:\Image");
            Machines.Wim(@"E:\Image\install.wim");
            Directory.CreateDirectory(@"U:\Sources\OEM");
            // For either data row the image sits in Sources\OEM or in Image on U:. restore.log
            // must appear beside that install.wim and not in E:\Image.
            Directory.CreateDirectory(@"U:\" + imageFolder);
            Machines.Wim(@"U:\" + imageFolder + @"\install.wim");
            var tag = MessageTag.EmptyMessage;

            Assert.True(Machines.PrepareAndRestore(ref tag));
            Assert.True(File.Exists(@"U:\" + imageFolder + @"\restore.log"));
            Assert.False(File.Exists(@"E:\Image\restore.log"));
        }

        [Theory]
        [InlineData("no callback")]
        [InlineData("other manufacturer")]
        [InlineData("no image")]
        [InlineData("image of no image")]
        [InlineData("no OS and no WINRETOOLS volume")]
        public void PrepareFails(string fault)
        {
            Machines.Sample();
            if (fault == "other manufacturer")
                File.WriteAllText("machine.txt", File.ReadAllText("machine.txt").Replace("Dell Inc.", "Contoso Ltd."));
            if (fault == "no image")
                File.Delete(@"E:\Image\install.wim");
            if (fault == "image of no image")
                Example.Program.WriteWim(@"E:\Image\install.wim", 0, 1, "10.0.19045.1");
            // Both partitions stay, but without a letter or label there is no OS or WINRETOOLS
            // volume to find.
            if (fault == "no OS and no WINRETOOLS volume")
                File.WriteAllText("machine.txt", File.ReadAllText("machine.txt").Replace(" Letter=C Label=OS", "").Replace(" Letter=T Label=WINRETOOLS", ""));
            var tag = MessageTag.EmptyMessage;

            // The "no callback" case passes null where Machines.Prepare passes an empty callback.
            bool prepared = fault == "no callback" ? CoreRecoveryWrapper.Instance.PreRestore(null, ref tag) : Machines.Prepare(ref tag);
            Assert.False(prepared);
            Assert.Equal(MessageTag.PreImageRestoreFailed, tag);
        }
    }
}
