using System;
using System.IO;

namespace utilities
{
    public static class OSUtilities
    {
        /// <summary>
        /// Find the volume that holds an installed Windows, the running system's drive left out
        /// </summary>
        /// <returns>"X:\" of that volume, empty when there is none</returns>
        public static string GetMainOSPartitionLetter()
        {
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? string.Empty;
            foreach (var volume in Drive_Utilities.findAllVolumes())
            {
                if (volume.logicalDrive.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
                    continue;
                string root = volume.logicalDrive + "\\";
                if (Directory.Exists(Path.Combine(root, "Windows", "System32")))
                    return root;
            }
            return string.Empty;
        }

        /// <summary>
        /// Compare two versions such as 10.0.19041.1 in all parts but the last (the revision)
        /// </summary>
        /// <returns>true when they agree, false when they differ or either is empty</returns>
        public static bool CompareOSVersionWithoutRevision(string version1, string version2)
        {
            if (string.IsNullOrEmpty(version1) || string.IsNullOrEmpty(version2))
                return false;
            string[] parts1 = version1.Split('.');
            string[] parts2 = version2.Split('.');
            if (parts1.Length != parts2.Length)
                return false;
            for (int i = 0; i < parts1.Length - 1; i++)
            {
                if (parts1[i] != parts2[i])
                    return false;
            }
            return true;
        }
    }
}
