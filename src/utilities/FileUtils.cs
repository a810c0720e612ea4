using System;
using System.IO;

namespace utilities
{
    public static class FileUtils
    {
        /// <summary>
        /// Copy a file with overwrite, making the destination's folder when the path names one
        /// </summary>
        /// <returns>true copied, false failed (the failure is logged)</returns>
        public static bool CopyFileQuietly(string source, string dest)
        {
            try
            {
                string folder = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.Copy(source, dest, true);
                return true;
            }
            catch (Exception ex)
            {
                Utils.Log.Error("CopyFileQuietly: " + source + " to " + dest + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
