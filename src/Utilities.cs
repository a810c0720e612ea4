/*
 * A lazily created shared helper that wraps Windows queries and file chores: WMI lookups of
 * logical disks, disk drives and partition associations, a registry read of the
 * PEBootRamdiskSourceDrive value, hidden process launches with the runas verb, and file copy and
 * log-append helpers. The methods keep no state beyond the singleton itself, so they can be called
 * in any order. Two lookups use only the first object WMI returns. Errors are handled per method:
 * RunCommand and GetFreeLetter log and return -1 or an empty string, GetSourceDrive swallows them,
 * vCopyFilesSmall logs and rethrows, and the rest let exceptions propagate.
 */
using System;
using System.IO;
using System.Management;
using utilities;
namespace FIRCoreWrapper
{
    /// <summary>
    /// The private constructor blocks construction from outside, so every caller reaches the one
    /// object through Instance.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// volatile makes the published reference visible to threads that read it outside the lock
        /// in Instance.
        /// </summary>
        private static volatile Utilities instance;
        private static object synRoot = new Object();

        private Utilities()
        {
        }

        public static Utilities Instance
        {
            get
            {
                // The check outside the lock skips locking on every access once the instance
                // exists.
                if (instance == null)
                {
                    lock (synRoot)
                    {
                        // A second thread may have created the instance between the outer check
                        // and taking the lock; checking again prevents a second instance.
                        if (instance == null)
                            instance = new Utilities();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Check the existence of a file or a directory
        /// </summary>
        /// <param name="file">directory or file</param>
        /// <returns>true exist, false doesn't exist</returns>
        internal bool IsFileExist(string file)
        {
            // Returns true for either a directory or a file at the path, and false for a null or
            // invalid path, since both Exists calls return false rather than throwing.
            return Directory.Exists(file) || File.Exists(file);
        }

        /// <summary>
        /// Run command
        /// </summary>
        /// <param name="command">command</param>
        /// <param name="par">parameters</param>
        /// <returns>exit code</returns>
        internal int RunCommand(string command, string par = "")
        {
            // Stays -1 when Start or WaitForExit throws; a command that itself exits with -1 looks
            // the same to the caller.
            int iExitCode = -1;
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
            info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            info.FileName = command;
            info.Arguments = par;
            // The runas verb asks the shell to start the command elevated.
            info.Verb = "runas";
            p.StartInfo = info;
            try
            {
                utilities.Utils.Log.Info("Run command " + command + " with parameter: " + par);
                p.Start();
                // Waits without a timeout, so the call returns only after the launched command
                // ends.
                p.WaitForExit();
                iExitCode = p.ExitCode;
                utilities.Utils.Log.Info("End");
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error(ex.Message);
            }
            p.Dispose();

            return iExitCode;
        }
        /// <summary>
        /// Copy files to destination directory
        /// </summary>
        /// <param name="csaFiles">file array</param>
        /// <param name="csDestDir">destionation dir</param>
        /// <param name="iNrFiles">number of files</param>
        internal void vCopyFilesSmall(string[] csaFiles, string csDestDir, int iNrFiles)
        {
            try
            {
                utilities.Utils.Log.Info("vCopyFileSamll csDestDir: " + csDestDir);
                // Only the first iNrFiles entries are read: zero or a negative count copies
                // nothing, and a count above the array length throws, which is then logged and
                // rethrown.
                for (int i = 0; i < iNrFiles; i++)
                {
                    utilities.Utils.Log.Info("vCopyFileSamll csaFiles[" + i + "]: " + csaFiles[i]);
                    // Null or empty entries are skipped, so {"D:\x.wim", ""} with a count of 2
                    // copies only x.wim into csDestDir.
                    if (!String.IsNullOrEmpty(csaFiles[i]))
                    {
                        FileInfo fi = new FileInfo(csaFiles[i]);
                        // Only the file name is kept, so two sources with the same name in
                        // different folders map to the same destination.
                        string dest = Path.Combine(csDestDir, fi.Name);
                        // File.Copy without overwrite throws when the destination exists, and
                        // files copied before the failure stay in place.
                        File.Copy(fi.FullName, dest);
                    }
                }
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error(ex.Message);
                // Rethrowing after logging preserves the stack trace and lets the caller see the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Copy Log file 
        /// </summary>
        /// <param name="source">souce file</param>
        /// <param name="des">destionat file</param>
        internal void vCopyLogFile(string source, string des)
        {
            StreamWriter output = null;
            if (!System.IO.File.Exists(des))
            {
                output = System.IO.File.CreateText(des);
            }
            else
            {
                output = System.IO.File.AppendText(des);
            }
            try
            {
                // The timestamp lines bracket each copied block, so repeated appends to the same
                // destination stay distinguishable.
                output.WriteLine("----------------" + DateTime.Now + "------------");
                // The source is opened after the opening separator has been written, so a missing
                // source leaves that line in the destination before the exception propagates.
                using (StreamReader loggingFile = System.IO.File.OpenText(source))
                {
                    string Line = "";
                    while ((Line = loggingFile.ReadLine()) != null)
                    {
                        output.WriteLine(Line);
                    }
                }
                output.WriteLine("----------------" + DateTime.Now + "------------");
            }
            finally
            {
                // The writer is closed on every path, also when reading the source throws.
                if (output != null) output.Close();
            }
        }

        /// <summary>
        /// Find the volume letter by volume name
        /// </summary>
        /// <param name="name">volume name</param>
        /// <returns> volume letter</returns>
        internal string wsFindVolumeLetter(string name)
        {
            ManagementObjectSearcher searcher =
                   new ManagementObjectSearcher("SELECT VolumeName,Caption " +
                   "FROM Win32_LogicalDisk WHERE " +
                   "VolumeName = \"" + (name ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            ManagementObjectCollection disks = searcher.Get();
            string res = string.Empty;
            foreach (ManagementObject disk in disks)
            {
                // Caption of a logical disk has the form "E:", so the first match produces "E:\".
                res = (String)disk["Caption"];
                break;
            }
            // With no match, the empty string is returned without a trailing backslash.
            if (!string.IsNullOrEmpty(res))
            {
                res += "\\";
            }
            return res;
        }

        /// <summary>
        /// Find the free letter
        /// </summary>
        /// <returns>letter</returns>
        internal string GetFreeLetter()
        {
            try
            {
                ManagementObjectSearcher searcher =
                       new ManagementObjectSearcher("SELECT DeviceID FROM Win32_LogicalDisk");
                ManagementObjectCollection disks = searcher.Get();
                System.Collections.Generic.List<string> existingLetters = new System.Collections.Generic.List<string>();
                foreach (ManagementObject disk in disks)
                {
                    // DeviceID has the form "E:", so only the letter "E" is stored.
                    existingLetters.Add(disk["DeviceID"].ToString().Substring(0, 1));
                    utilities.Utils.Log.Info("Find Letter: " + disk["DeviceID"].ToString());
                }
                // Scans C through Y in order, so A, B and Z are never returned; for example, with
                // C, D and E in use the result is "F".
                for (int ch = 'C'; ch < 'Z'; ch++)
                {
                    if (!existingLetters.Contains(((char)ch).ToString()))
                    {
                        return ((char)ch).ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("FindFreeLetter Error: " + ex.Message);
            }
            // Reached when every letter from C to Y is taken or the query threw.
            return string.Empty;
        }

        /// <summary>
        /// Find the volume letter by the folder exist on that volume
        /// </summary>
        /// <param name="directory">folder name</param>
        /// <returns> volume letter</returns>
        internal string FindLetterByDirectory(string directory)
        {
            System.Collections.Generic.List<PartitionHelper.VolumeInfo> vols = new System.Collections.Generic.List<PartitionHelper.VolumeInfo>();
            PartitionHelper.listAllVolumes(ref vols);
            for (int i = 0; i < vols.Count; i++)
            {
                // The directory is taken as relative to each volume root; for "sources", the first
                // volume in list order that has E:\sources yields "E:\".
                if (System.IO.Directory.Exists(vols[i].DriveLetter + @":\" + directory))
                {
                    return vols[i].DriveLetter + @":\";
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Get the partition number of a specific disk
        /// </summary>
        /// <param name="diskIndex">Disk Index</param>
        /// <returns>number of partitions</returns>
        internal UInt32 GetPartitionNums(int diskIndex)
        {
            ManagementObjectSearcher searcher =
          new ManagementObjectSearcher("root\\CIMV2",
          "SELECT * FROM Win32_DiskDrive where Index = " + diskIndex);
            ManagementObjectCollection disks = searcher.Get();
            UInt32 res = 0;
            foreach (ManagementObject disk in disks)
            {
                res = (UInt32)disk["Partitions"];
                break;
            }
            return res;
        }

        /// <summary>
        /// Get the source drive letter
        /// </summary>
        /// <param name="sourceDrive">drive letter</param>
        /// <returns>true successful, false failed</returns>
        public bool GetSourceDrive(out string sourceDrive)
        {

            bool result = false;
            sourceDrive = null;
            Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
            Microsoft.Win32.RegistryKey subKey = null;
            try
            {
                subKey = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
                if (subKey != null)
                {
                    // result becomes true as soon as the key opens, even when the value is absent
                    // and sourceDrive stays null; a non-string value throws before result is set,
                    // so it stays false.
                    sourceDrive = (string)subKey.GetValue("PEBootRamdiskSourceDrive");
                    result = true;

                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // subKey is closed whether the read succeeded or threw.
                if (subKey != null)
                {
                    subKey.Close();
                }
            }
            baseKey.Close();

            return result;
        }

        /// <summary>
        /// Check the disk is external disk or not
        /// </summary>
        /// <param name="driveLetter">drive letter</param>
        /// <returns>true external disk, false not</returns>
        public bool IsExternalDisk(string driveLetter)
        {
            bool ret = false;
            // Only the three-character form such as "E:\" is accepted; "E:" or "E" returns false.
            // Trimming turns it into "E:", the form WMI uses for DeviceID.
            if (!string.IsNullOrEmpty(driveLetter) && driveLetter.Length == 3)
            {
                // Trim trailing back slash if exists
                driveLetter = driveLetter.TrimEnd(new char[] { '\\' });

                // Find which physical disk the drive partition is on
                foreach (ManagementObject oDiskDrive in new ManagementObjectSearcher("select DeviceID, MediaType,InterfaceType from Win32_DiskDrive").Get())
                {

                    // Find which partition the drive partition is on
                    foreach (ManagementObject oDiskPartition in new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskDrive.DeviceID='{0}'}} where AssocClass = Win32_DiskDriveToDiskPartition", oDiskDrive["DeviceID"])).Get())
                    {
                        if (oDiskPartition != null)
                        {
                            foreach (ManagementObject oLogicalDisk in new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskPartition.DeviceID='{0}'}} where AssocClass= Win32_LogicalDiskToPartition", oDiskPartition["DeviceID"])).Get())
                            {
                                if (oLogicalDisk != null)
                                {
                                    // A logical disk's Name and DeviceID share the "E:" form; only
                                    // the first result of this query is compared.
                                    ManagementObjectCollection.ManagementObjectEnumerator enumerator = new ManagementObjectSearcher(string.Format("select DeviceID from Win32_LogicalDisk where Name='{0}'", oLogicalDisk["Name"])).Get().GetEnumerator();
                                    // Find which drive partition has the driveLetter
                                    enumerator.MoveNext();
                                    ManagementObject oDrivePartition = (ManagementObject)enumerator.Current;
                                    // The comparison ignores case, so "e:" matches "E:".
                                    if (driveLetter.ToLowerInvariant().Equals(oDrivePartition["DeviceID"].ToString().ToLowerInvariant()))
                                    {
                                        // This is the physical disk that has the driveLetter
                                        if (oDiskDrive["MediaType"].ToString().ToLowerInvariant().Contains("external") || oDiskDrive["InterfaceType"].ToString().ToLowerInvariant().Contains("usb"))
                                        {
                                            ret = true;
                                            // break leaves only the innermost loop and the outer
                                            // loops keep running, but ret is never reset, so a
                                            // true result stands.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // False for a malformed letter or when no matching disk reports external media or a
            // USB interface.
            return ret;
        }
    }
}
