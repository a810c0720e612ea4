namespace utilities
{
    public static class SOSProfile
    {
        /// <summary>
        /// GPT type of the OS partition: basic data.
        /// </summary>
        public const string PARTITION_SYSTEM_GUID = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";
    }
}
