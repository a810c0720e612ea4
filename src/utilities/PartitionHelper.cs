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
            public string Driverletter;
            public string Label;
        }

        /// <summary>
        /// Add every lettered volume to the list
        /// </summary>
        public static void listAllVolumes(ref List<VolumeInfo> volumes)
        {
            foreach (var volume in Drive_Utilities.findAllVolumes())
            {
                volumes.Add(new VolumeInfo { Driverletter = volume.logicalDrive.Substring(0, 1), Label = volume.volumeName });
            }
        }
    }
}
