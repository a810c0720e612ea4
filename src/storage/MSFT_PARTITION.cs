using System.Collections.Generic;
using System.Management;

namespace Microsoft.WMI.Storage
{
    /// <summary>
    /// A partition as WMI root\Microsoft\Windows\Storage MSFT_Partition gives it.
    /// </summary>
    public class MSFT_PARTITION
    {
        internal const string Scope = @"root\Microsoft\Windows\Storage";
        public uint PartitionNumber;
        public ulong Offset;
        public ulong Size;
        /// <summary>
        /// GPT type as "{guid}".
        /// </summary>
        public string GptType;
        public char DriveLetter;

        /// <summary>
        /// Every partition, or those matching a WQL condition such as "DiskNumber = 0"
        /// </summary>
        public static List<MSFT_PARTITION> GetInstances(string condition = null)
        {
            var partitions = new List<MSFT_PARTITION>();
            string query = "SELECT * FROM MSFT_Partition" + (condition == null ? "" : " WHERE " + condition);
            foreach (ManagementObject partition in new ManagementObjectSearcher(Scope, query).Get())
            {
                partitions.Add(new MSFT_PARTITION
                {
                    PartitionNumber = (uint)partition["PartitionNumber"],
                    Offset = (ulong)partition["Offset"],
                    Size = (ulong)partition["Size"],
                    GptType = (string)partition["GptType"] ?? string.Empty,
                    DriveLetter = (char)partition["DriveLetter"]
                });
            }
            return partitions;
        }
    }
}
