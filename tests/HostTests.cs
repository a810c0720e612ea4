/*
 * Lays a fixed SCSI disk holding C: and a USB disk holding U:, with U:\ as the boot source that
 * Machines.Lay writes to the registry. It then checks that GetSourceDrive returns U:\ and that
 * only U: counts as external.
 */
using FIRCoreWrapper;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void SourceDriveComesFromTheRegistryAndOnlyUsbDrivesAreExternal()
        {
            Machines.Lay(@"U:\",
                Machines.Disk(0, 100000),
                Machines.Partition(0, 1, 1, 60000, Machines.Basic, "Letter=C Label=OS"),
                Machines.Disk(1, 16000, "USB"),
                Machines.Partition(1, 1, 1, 15000, Machines.Basic, "Letter=U Label=WINRETOOLS"));
            string source;
            Assert.True(Utilities.Instance.GetSourceDrive(out source));
            Assert.Equal(@"U:\", source);
            Assert.True(Utilities.Instance.IsExternalDisk(@"U:\"));
            Assert.False(Utilities.Instance.IsExternalDisk(@"C:\"));
        }
    }
}
