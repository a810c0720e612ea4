using System.Collections.Generic;

namespace utilities
{
    public static class PartitionHelper
    {
        public class VolumeInfo
        {
            /// <summary>
            /// Letter without the colon.
            /// </summary>
            public string DriveLetter;
            public string Label;
        }

        /// <summary>
        /// Add every lettered volume of the fixed disks to the list; removable, SD and USB volumes
        /// are left out, as GetDeletePartitionScript does, so the boot media survives
        /// </summary>
        public static void listAllVolumes(ref List<VolumeInfo> volumes)
        {
            foreach (var volume in Drive_Utilities.findAllVolumes())
            {
                if (Drive_Utilities.IsRemovableDrive(volume) || Drive_Utilities.IsSDDrive(volume) || Drive_Utilities.IsUSBDrive(volume))
                    continue;
                volumes.Add(new VolumeInfo { DriveLetter = volume.logicalDrive.Substring(0, 1), Label = volume.volumeName });
            }
        }
    }
}
