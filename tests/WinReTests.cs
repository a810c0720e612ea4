/*
 * Tests reading a WIM image's version, comparing versions while ignoring the revision, and
 * refreshing or recreating WinRE during PrepareAndRestore. Machines sets up a simulated disk and
 * files, and its state is later read back through Line and Value to check partitions and copied
 * files.
 */
using System;
using System.IO;
using FIRCoreWrapper;
using utilities;
using Xunit;

namespace Tests
{
    public class WinReTests
    {
        [Fact]
        public void WimVersionsAreComparedWithoutTheRevision()
        {
            string wim = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wim");
            // The revision differs from that of the comparison string on the next line, so
            // equality ignores only the last field, while a build change (19045 vs 19041) fails.
            Example.Program.WriteWim(wim, 1, 1, "10.0.19045.1");
            string version = DismUtils.Instance.GetWimVersion(wim);

            Assert.Equal("10.0.19045.1", version);
            Assert.True(OSUtilities.CompareOSVersionWithoutRevision(version, "10.0.19045.3"));
            Assert.False(OSUtilities.CompareOSVersionWithoutRevision(version, "10.0.19041.1"));
            // Once the file holds plain text, the version read is empty, and two empty versions
            // still compare false.
            File.WriteAllText(wim, "no WIM");
            Assert.Equal("", DismUtils.Instance.GetWimVersion(wim));
            Assert.False(OSUtilities.CompareOSVersionWithoutRevision("", ""));
        }

        /// <summary>
        /// The sample's OS image is 10.0.19045.1.
        /// </summary>
        [Theory]
        [InlineData("10.0.19041.1", "10.0.19045.3", "10.0.19045.3")]
        [InlineData("10.0.19045.2", "10.0.19045.3", "10.0.19045.2")]
        [InlineData("10.0.19041.1", "10.0.19041.3", "10.0.19041.1")]
        public void WinReIsRefreshedOnlyWhenItDiffersAndTheSourceMatches(string installed, string source, string expected)
        {
            // Case one refreshes because the installed build differs and the source matches the OS
            // ignoring revision; case two keeps 19045.2, which already matches; case three keeps
            // the old image because the source build 19041 does not match.
            Machines.Sample();
            Machines.Wim(@"T:\recovery\windowsre\winre.wim", installed);
            Machines.Wim(@"E:\Image\winre.wim", source);
            var tag = MessageTag.EmptyMessage;

            Assert.True(Machines.PrepareAndRestore(ref tag));
            Assert.Equal(expected, DismUtils.Instance.GetWimVersion(@"T:\recovery\windowsre\winre.wim"));
        }

        /// <summary>
        /// No WinRE partition: one of 990 MB is made in the free space after the OS partition, the
        /// OS partition shrunk when that space is short, formatted, lettered C and filled.
        /// </summary>
        [Theory]
        [InlineData(2048, 60000)]
        [InlineData(400, 60000 - 590)]
        public void MissingWinRePartitionIsRecreatedAfterTheOsPartition(long freeMB, long osMB)
        {
            // The disk holds exactly the partitions plus freeMB of unallocated space before the
            // image partition. With 2048 MB free the 990 MB fits; with 400 MB it is 590 short, so
            // the OS partition shrinks to 59410 MB.
            Machines.Lay(@"E:\",
                Machines.Disk(0, 117 + 60000 + freeMB + 20000),
                Machines.Partition(0, 1, 1, 100, Machines.Esp, "Letter=S Label=ESP"),
                Machines.Partition(0, 2, 101, 16, Machines.Msr),
                Machines.Partition(0, 3, 117, 60000, Machines.Basic, "Letter=D Label=OS"),
                Machines.Partition(0, 4, 117 + 60000 + freeMB, 20000, Machines.Recovery, "Letter=E Label=Image"));
            Directory.CreateDirectory(@"E:\Image");
            Machines.Wim(@"E:\Image\install.wim");
            Machines.Wim(@"E:\Image\winre.wim");
            // These OEM winre.wim and boot.sdi copies are what is expected to land in
            // C:\Recovery\windowsre.
            Directory.CreateDirectory(Path.Combine(@"D:\", "Recovery", "OEM"));
            Machines.Wim(Path.Combine(@"D:\", "Recovery", "OEM", "winre.wim"));
            Directory.CreateDirectory(Path.Combine(@"D:\", "Windows", "System32"));
            File.WriteAllText(Path.Combine(@"D:\", "Windows", "System32", "boot.sdi"), "boot.sdi");
            var tag = MessageTag.EmptyMessage;

            Assert.True(Machines.PrepareAndRestore(ref tag));
            string os = Machines.Line("Letter=D"), winre = Machines.Line("Label=WINRETOOLS");
            Assert.Equal(osMB * Machines.MB, Machines.Value(os, "Size"));
            Assert.Contains("Letter=C", winre);
            Assert.Contains("GptType=" + Machines.Recovery, winre);
            Assert.Equal(990 * Machines.MB, Machines.Value(winre, "Size"));
            // The new partition must end exactly where the image partition begins.
            Assert.Equal(Machines.Value(Machines.Line("Letter=E"), "Offset"), Machines.Value(winre, "Offset") + Machines.Value(winre, "Size"));
            // Five partitions are expected, the four laid out plus the new one.
            Assert.Equal(5, File.ReadAllLines("machine.txt").Length - 2);
            Assert.True(File.Exists(Path.Combine(@"C:\", "Recovery", "windowsre", "winre.wim")));
            Assert.True(File.Exists(Path.Combine(@"C:\", "Recovery", "windowsre", "boot.sdi")));
        }
    }
}
