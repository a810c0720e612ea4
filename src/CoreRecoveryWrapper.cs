/*
 * Runs a factory-image restore of a Windows installation from a recovery environment. It drives a
 * native library (FIRCore.dll), the Windows tools diskpart, bcdedit, reagentc, wpeutil, dism and
 * label, and the WMI storage classes. Callers take the shared Instance, call PreRestore to
 * classify the run and locate the image, then call RestoreImage, which refuses to run until a
 * PreRestore has succeeded. PreRestore stores everything it finds in the rPar field: disk number,
 * partition letters, image file, part count and WinRE source. RestoreImage then either
 * repartitions and repopulates the whole system disk (bare metal) or rebuilds only the OS
 * partition and repairs WinRE. Progress goes out through caller-supplied delegates, which the
 * native calls also receive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.WMI.Storage;
using diskmgmt;
using utilities;

namespace FIRCoreWrapper
{
    /// <summary>
    /// Holds the state that links PreRestore to RestoreImage, so both calls must go through the
    /// same object; the Instance property supplies the one shared object.
    /// </summary>
    public class CoreRecoveryWrapper
    {
        /// <summary>
        /// Set to true only as the last step of a successful PreRestore, and cleared by the reset
        /// near the start of PreRestore. RestoreImage returns false while it is false and never
        /// clears it itself, so a second RestoreImage after one PreRestore works from the same
        /// rPar.
        /// </summary>
        private bool isReady;
        /// <summary>
        /// Recovery parameters gathered by PreRestore and read by RestoreImage and its helpers:
        /// boot source and image drive; OS, ESP, WinRE and support partition letters; system disk
        /// number; image directory and file; split-image part count; WinRE source image; and the
        /// bare metal flag. PreRestore replaces it with a new object on each run.
        /// </summary>
        private RecoveryPar rPar;
        /// <summary>
        /// True when the WinRE partition was found by its recovery\windowsre directory rather than
        /// by the WINRETOOLS label. RestoreImage then writes the label with label.exe. Each
        /// PreRestore clears this flag first.
        /// </summary>
        private bool needtoSetVolumeForWinRePartition;
//***************************************************************************
 //* WARNING!!!
 //* Changing the pointer callback types below requires a corresponding update 
 //* in the C++ code for the external functions.
 //***************************************************************************    
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressWithDescriptionCallback(MessageTag msgTag, int value);
        /// <summary>
        /// Sub-step progress callback taking a percentage. RestoreImage calls it directly and also
        /// passes it to each native content step and to OsContent, so the native code reports
        /// through the same delegate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int value);
        /// <summary>
        /// Sets the text of the current sub-step, such as EraseSystem or ApplyImage, without
        /// changing a percentage; RestoreImage calls it before the matching subCallback values.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressDescriptionCallback(MessageTag msgTag);
        /// <summary>
        /// Size in bytes: 1038090240 / 1024 / 1024 = 990 MiB. The bare metal script divides it down
        /// to 990 and uses that as the WinRE partition size in MB. The normal path uses the byte
        /// value both as the minimum unallocated space it looks for and as the size of a recreated
        /// WinRE partition.
        /// </summary>
        private readonly ulong RECOMMENDED_WINRE_PARTITION_SIZE = 1038090240;
        /// <summary>
        /// BCD element id that ExistEntryForBOOTMGR reads from the first boot manager object to get
        /// its display order.
        /// </summary>
        private const uint BcdBootMgrDisplayOrderElement = 0x24000001;
        // Wrapper methods for the imported functions

        [DllImport("FIRCore.dll", EntryPoint = "InitFIRLog", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern bool InitFIRLog([MarshalAs(UnmanagedType.LPWStr)]string logFolderPath, int strCount);

        /// <summary>
        /// PreRestore stops with PreImageRestoreFailed when this check returns false, before any
        /// disk lookups are made.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "IsDell", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool IsDell();

        [DllImport("FIRCore.dll", EntryPoint = "IsOnBattery", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool IsOnBattery();

        /// <summary>
        /// Returns the number of images inside a WIM. PreRestore treats 0 as a failed validation of
        /// the install image and stops.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "GetImageCount", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int GetImageCount([MarshalAs(UnmanagedType.LPWStr)]string csFileName);

        /// <summary>
        /// Returns the part count of a split image; PreRestore stores it in iTotalParts only for
        /// install.swm files and RestoreImage hands it to the OS apply calls.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "GetImageTotalParts", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int GetImageTotalParts([MarshalAs(UnmanagedType.LPWStr)]string csFileName);

        /// <summary>
        /// Takes a device path of the form \\?\X: and returns the number of the disk that holds
        /// that volume. PreRestore treats -1 as an unresolved disk.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "GetSystemDisk", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int GetSystemDisk([MarshalAs(UnmanagedType.LPWStr)]string csOS);

        [DllImport("FIRCore.dll", EntryPoint = "bAssignLettersToAllPartitions", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool bAssignLettersToAllPartitions(int iSysDisk, int iNrPartitions);

        /// <summary>
        /// Repartitions the system disk for a bare metal restore. RestoreImage uses it only when no
        /// DELLSUPPORT-labelled volume was found, and stops the restore on false.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "BMR_FormatDisk", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool BMR_FormatDisk([MarshalAs(UnmanagedType.LPWStr)]string csSourceDrive, int iSystemdisk, [MarshalAs(UnmanagedType.LPWStr)]string csImageDir);

        /// <summary>
        /// Places the recovery files on the OS partition at the end of a bare metal restore; a
        /// false result is only logged.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "BMR_OsRecoveryDir", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool BMR_OsRecoveryDir([MarshalAs(UnmanagedType.LPWStr)]string csOsPartition, int iSystemDisk, [MarshalAs(UnmanagedType.LPWStr)]string csImageDir);

        [DllImport("FIRCore.dll", EntryPoint = "bBMR_MainBcdCommands", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool bBMR_MainBcdCommands();

        /// <summary>
        /// The bBMR_ content calls populate the ESP, recovery, image and support partitions during
        /// a bare metal restore and report progress through the callback passed to them;
        /// RestoreImage decides which of their failures are fatal.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "bBMR_DellEfiWim", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool bBMR_DellEfiWim([MarshalAs(UnmanagedType.LPWStr)]string csSourceDrive, [MarshalAs(UnmanagedType.FunctionPtr)]ProgressCallback progressCallback);

        [DllImport("FIRCore.dll", EntryPoint = "bBMR_EnableWinRE", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool bBMR_EnableWinRE();

        [DllImport("FIRCore.dll", EntryPoint = "bBMR_EspContent", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool bBMR_EspContent([MarshalAs(UnmanagedType.LPWStr)]string csOsPartition, [MarshalAs(UnmanagedType.LPWStr)]string csEspPartition, [MarshalAs(UnmanagedType.LPWStr)]string csSourceDrive, [MarshalAs(UnmanagedType.FunctionPtr)]ProgressCallback progressCallback);

        [DllImport("FIRCore.dll", EntryPoint = "bBMR_RpContent", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool bBMR_RpContent([MarshalAs(UnmanagedType.LPWStr)]string csSourceDrive, [MarshalAs(UnmanagedType.FunctionPtr)]ProgressCallback progressCallback);

        [DllImport("FIRCore.dll", EntryPoint = "bBMR_ImageContent", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool bBMR_ImageContent([MarshalAs(UnmanagedType.LPWStr)]string csSourceDrive, [MarshalAs(UnmanagedType.LPWStr)]string csImageDir, [MarshalAs(UnmanagedType.FunctionPtr)]ProgressCallback progressCallback);

        [DllImport("FIRCore.dll", EntryPoint = "bBMR_ExcContent", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool bBMR_ExcContent([MarshalAs(UnmanagedType.LPWStr)]string csSourceDrive, [MarshalAs(UnmanagedType.LPWStr)]string csImageDir, [MarshalAs(UnmanagedType.FunctionPtr)]ProgressCallback progressCallback);

        /// <summary>
        /// Bare metal OS apply: takes only the image file and its part count, with no target
        /// partition argument.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "bBMR_OsContent", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool bBMR_OsContent([MarshalAs(UnmanagedType.LPWStr)]string csImageFile, int iTotalParts, [MarshalAs(UnmanagedType.FunctionPtr)]ProgressCallback progressCallback);

        /// <summary>
        /// Normal-restore OS apply: writes the image file, with its part count, onto the given OS
        /// partition letter; RestoreImage runs it on a worker task and waits for it.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "OsContent", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool OsContent([MarshalAs(UnmanagedType.LPWStr)]string csOsPartition, [MarshalAs(UnmanagedType.LPWStr)]string csImageFile, int iTotalParts, [MarshalAs(UnmanagedType.FunctionPtr)]ProgressCallback progressCallback);

        /// <summary>
        /// Writes a text file holding the given string. RestoreImage uses it to write the diskpart
        /// script dp.scr in the current working directory before running diskpart with /s dp.scr.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "CreateAnsiFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool CreateAnsiFile([MarshalAs(UnmanagedType.LPWStr)]string fileName, [MarshalAs(UnmanagedType.LPWStr)]string csFirstLine);

        /// <summary>
        /// Called once on the normal path with the OS partition letter; its return value is
        /// discarded.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "dwGetVolumeSerialNumber", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int dwGetVolumeSerialNumber([MarshalAs(UnmanagedType.LPWStr)]string csDrive);

        /// <summary>
        /// RestoreImage logs the result as a count of gigabytes and compares it with 2.
        /// </summary>
        [DllImport("FIRCore.dll", EntryPoint = "GetTotalRAM", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int GetTotalRAM();
        /// <summary>
        /// Win32 INI reader; it returns nDefault, 0 here, when the section or key is absent.
        /// RestoreImage uses it for the RESTORE counter in restore.log.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int GetPrivateProfileInt(
            string lpApplicationName,
            string lpKeyName,
            int nDefault,
            string lpFileName);
        /// <summary>
        /// Win32 INI writer; it creates the file when it does not exist and returns false on
        /// failure. RestoreImage hides restore.log only after a successful first write.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WritePrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpString,
            string lpFileName);
        #region seal class

        /// <summary>
        /// Lock object used only while the shared instance is being created.
        /// </summary>
        private static object syncObj = new object();
        /// <summary>
        /// volatile so the unlocked null test in Instance reads a fully published reference.
        /// </summary>
        private static volatile CoreRecoveryWrapper instance;
        /// <summary>
        /// Lazily creates one shared wrapper with double-checked locking, so every caller works
        /// against the same rPar and isReady.
        /// </summary>
        public static CoreRecoveryWrapper Instance
        {
            get
            {
                // The first null test skips the lock once the instance exists, so later reads cost
                // no lock.
                if (instance == null)
                {
                    lock (syncObj)
                    {
                        // Second test inside the lock: two threads that both saw null before
                        // locking would otherwise each create an instance, and one would see an
                        // rPar it never prepared.
                        if (instance == null)
                        {
                            instance = new CoreRecoveryWrapper();
                        }
                    }
                }

                return instance;
            }
        }
        #endregion
        /// <summary>
        /// Classifies the run as bare metal or normal and fills rPar. It returns true and sets
        /// isReady only when an image file location has been settled. Every failure sets
        /// errorMsgTag to PreImageRestoreFailed and returns false; success leaves errorMsgTag
        /// untouched. Progress goes through callback at 5, then 30 and 35 on the non-bare-metal
        /// path only, and finally 100.
        /// </summary>
        public bool PreRestore(ProgressWithDescriptionCallback callback, ref MessageTag errorMsgTag)
        {
            string info;
            int numPartitions;

            // Set when the external-boot or bare metal search finds install.wim or install.swm.
            // The HDD-boot search fails in place instead and does not use it.
            bool findimagedir = false;
            // Letter of the volume labelled Image. It is looked up only while the run is not yet
            // classed as bare metal, so it stays empty for bare metal runs.
            string HDD_ImageDrive = string.Empty;
            #region Initiate the restore

            if (callback == null)
            {
                Utils.Log.Error("PreRestore: Callback method is null");
                errorMsgTag = MessageTag.PreImageRestoreFailed;
                return false;
            }

            // Cleared before any check, so that a re-run cannot leave stale readiness, part
            // count, WinRE source or partitions behind.
            isReady = false;
            needtoSetVolumeForWinRePartition = false;
            rPar = new RecoveryPar();

            rPar.bBMR = false;
            rPar.csSourceDrive = string.Empty;
            rPar.csImageDir = string.Empty;


            Utils.Log.Info("PreRestore: Start prepare the restore...");

            Utils.Log.Info("PreRestore: Checking the operation system");
            // First progress report, 5 percent, sent before the manufacturer check.
            callback(MessageTag.CheckSystem, 5);
            if (!IsDell())
            {
                Utils.Log.Error("PreRestore: The system manufacturer is unsupported.");
                errorMsgTag = MessageTag.PreImageRestoreFailed;
                return false;
            }

            #endregion

            #region Determine where WinRE is booted from

            Utils.Log.Info("PreRestore: Determine where WinRE is booted from?");

            string boot_sourceDrive = string.Empty;
            // GetSourceDrive reports the drive the environment booted from. Only its internal or
            // external classification is used here, because csSourceDrive is taken from the
            // WINRETOOLS label just below.
            Utilities.Instance.GetSourceDrive(out boot_sourceDrive);
            bool bHDDBoot = false;
            // An external boot leaves bHDDBoot false. That later selects the external search order
            // for the image and lets an unresolved system disk default to 0.
            if (Utilities.Instance.IsExternalDisk(boot_sourceDrive))
            {
                Utils.Log.Info("PreRestore: The system was booted from an external USB drive.");
            }
            else
            {
                bHDDBoot = true;
                Utils.Log.Info("PreRestore: The system was booted from the HDD Recovery Environment.");
            }

            // Get the driver letter boot from
            rPar.csSourceDrive = Utilities.Instance.wsFindVolumeLetter("WINRETOOLS");
            Utils.Log.Info(string.Format("The driver letter boot from is: {0}", rPar.csSourceDrive));

            #endregion

            #region Find out whether this is a BMR

            Utils.Log.Info("Determine whether this is a Bare Metal Restore.");

            // bOsPartition starts true and is cleared only when neither the OS-labelled volume nor
            // GetMainOSPartitionLetter yields a letter. RestoreImage then creates a new partition
            // instead of reformatting one.
            rPar.bOsPartition = true;
            rPar.csOsPartition = Utilities.Instance.wsFindVolumeLetter("OS");
            // A usable letter has at least three characters, for example C:\; a shorter result,
            // such as an empty string, falls back to the main OS partition lookup.
            if (rPar.csOsPartition.Length < 3)
            {
                rPar.csOsPartition = OSUtilities.GetMainOSPartitionLetter();
                if (string.IsNullOrEmpty(rPar.csOsPartition))
                {
                    Utils.Log.Info("PreRestore: There is no MainOS's partition.");
                    rPar.bOsPartition = false;                
                }
            }
            Utils.Log.Info("PreRestore: OS Partition exists = " + rPar.bOsPartition.ToString() + " letter = " + rPar.csOsPartition);

            if (rPar.bOsPartition)
            {
                // GetSystemDisk takes a "\\?\X:" device path built from the first two characters
                // ("X:") of the letter. When there is no OS partition, the boot source volume's
                // disk is used instead, and with no boot source volume the disk is unresolved (-1).
                rPar.iSysDisk = GetSystemDisk("\\\\?\\" + rPar.csOsPartition.Substring(0, 2));
            }
            else
            {
                rPar.iSysDisk = rPar.csSourceDrive.Length < 2 ? -1 : GetSystemDisk("\\\\?\\" + rPar.csSourceDrive.Substring(0, 2));
                //we need to get a available letter for os partition 
                var newLetter = Utilities.Instance.GetFreeLetter();
                if (string.IsNullOrEmpty(newLetter))
                {
                    Utils.Log.Error("PreRestore: Can't get free letter for OS Partition");
                    errorMsgTag = MessageTag.PreImageRestoreFailed;
                    return false;
                }
                rPar.csOsPartition = newLetter + ":\\";
            }


            info = "System disk is: " + rPar.iSysDisk;
            Utils.Log.Info("PreRestore: " + info);
            // -1 comes either from GetSystemDisk or from an empty boot source. Disk 0 is assumed
            // after an external boot with a WINRETOOLS volume, or when more than one drive is
            // visible and that volume exists; in every other case the disk cannot be chosen and
            // PreRestore fails.
            if (rPar.iSysDisk == -1)
            {
                if (!bHDDBoot && rPar.csSourceDrive.Length > 0)
                {
                    rPar.iSysDisk = 0;
                    Utils.Log.Info("PreRestore: The system disk is defaulted to 0 for no HDD boot.");
                }
                else if (DriveInfo.GetDrives().Length > 1 && rPar.csSourceDrive.Length > 0)
                {
                    rPar.iSysDisk = 0;
                    Utils.Log.Info("PreRestore: The system disk is defaulted to 0 for multi-disk.");
                }
                else
                {
                    Utils.Log.Error("PreRestore: Cannot identify system disk number.");
                    errorMsgTag = MessageTag.PreImageRestoreFailed;
                    return false;
                }
            }

            // Three or fewer partitions on the system disk marks a bare metal restore. With more,
            // the count is raised by one before logging, so 4 partitions is logged as 5; the
            // raised value is used only in the log line.
            numPartitions = (int)Utilities.Instance.GetPartitionNums(rPar.iSysDisk);
            if (numPartitions <= 3)
            {
                rPar.bBMR = true;
                Utils.Log.Info("This is a bare metal restore (1st check).");
            }
            else
            {
                numPartitions++;
                info = ("Number of disk partitions is: " + numPartitions);
                Utils.Log.Info("PreRestore: " + info);
                rPar.bBMR = false;
            }

            //SO CAN797752 - Add Dell SupportAssist Remediation Partition.There is added 60 MB on the partition
            //so have to format again system disk without this partition
            rPar.csDellSupportPartition = Utilities.Instance.wsFindVolumeLetter("DELLSUPPORT");
            if (!string.IsNullOrEmpty(rPar.csDellSupportPartition))
            {
                info = "Dell SupportAssist Remediation Partition is: " + rPar.csDellSupportPartition;
                Utils.Log.Info("PreRestore: " + info);
            }
            else
                Utils.Log.Warning("PreRestore: Can't find Dell SupportAssist Remediation Partition");

            // Second check for runs not yet classed as bare metal. It looks up the ESP, WINRETOOLS
            // and Image volumes, and makes the run bare metal only when both the OS letter and the
            // WinRE letter are empty.
            if (!rPar.bBMR)
            {
                rPar.csEspPartition = Utilities.Instance.wsFindVolumeLetter("ESP");
                rPar.csWinrePartition = Utilities.Instance.wsFindVolumeLetter("WINRETOOLS");
                // When no volume carries the WINRETOOLS label, the first volume holding
                // recovery\windowsre is taken instead and flagged, so that RestoreImage labels it
                // later.
                if (string.IsNullOrEmpty(rPar.csWinrePartition))
                {
                    Utils.Log.Info("Can't find WinRE partition by volume, try to find it via special directory");
                    rPar.csWinrePartition = Utilities.Instance.FindLetterByDirectory(@"recovery\windowsre");
                    if (!string.IsNullOrEmpty(rPar.csWinrePartition))
                        needtoSetVolumeForWinRePartition = true;
                }

                HDD_ImageDrive = Utilities.Instance.wsFindVolumeLetter("Image");
                Utils.Log.Info("This is not a bare metal restore (1st check).");
                info = "ESP Partition is: " + rPar.csEspPartition;
                Utils.Log.Info("PreRestore: " + info);
                info = "WinRE Partition is: " + rPar.csWinrePartition;
                Utils.Log.Info("PreRestore: " + info);
                info = "Image Partition is: " + HDD_ImageDrive;
                Utils.Log.Info("PreRestore: " + info);
                info = "OS Partition is: " + rPar.csOsPartition;
                Utils.Log.Info("PreRestore: " + info);

                if (rPar.csOsPartition.Length == 0 && rPar.csWinrePartition.Length == 0)
                {
                    rPar.bBMR = true;
                    Utils.Log.Info("PreRestore: This is a bare metal restore (2nd check).");
                }
                else
                {
                    rPar.bBMR = false;
                    Utils.Log.Info("PreRestore: This is not a bare metal restore (2nd check).");
                }
            }

            // With no WINRETOOLS volume but an Image volume present, the Image volume becomes both
            // source and image drive. For example, an empty source and Image at D:\ give D:\ for
            // both, which the external search and the bare metal paths then build on.
            if (rPar.csSourceDrive.Length == 0 && HDD_ImageDrive.Length != 0)
            {
                rPar.csSourceDrive = HDD_ImageDrive;
                rPar.csImageDrive = HDD_ImageDrive;
            }
            #endregion

            #region This is not a BMR

            if (!rPar.bBMR)
            {
                // 30 percent marks the start of the image search on the non-bare-metal path.
                callback(MessageTag.EmptyMessage, 30);

                //--------------------------------------------
                if (bHDDBoot)
                {
                    //			 Determine Source Drive and Image Location for HDD Boot          
                    //######################################################################

                    //-------------------------------------------
                    //	 Check the Image partition exists
                    string tmpSourceDrive = HDD_ImageDrive + @"Image";
                    // HDD boot search. The Image directory on the Image volume (D:\Image for D:\)
                    // must pass IsFileExist, or PreRestore fails without trying the WinRE
                    // location. Inside it, install.wim wins over install.swm. Only if neither is
                    // there are install.wim and then install.swm tried under the WinRE partition's
                    // Image directory.
                    if (Utilities.Instance.IsFileExist(tmpSourceDrive))
                    {
                        Utils.Log.Info("PreRestore: Searching directory for factory image: " + tmpSourceDrive);
                        //system is booted from themainos/winrepartition...
                        string imageFile = tmpSourceDrive + @"\install.wim";

                        if (Utilities.Instance.IsFileExist(imageFile))
                        {
                            rPar.csImageDir = tmpSourceDrive;
                            rPar.csImageFile = tmpSourceDrive + @"\install.wim";
                            Utils.Log.Info("PreRestore: Found factory image at: " + rPar.csImageFile);
                        }
                        else
                        {
                            imageFile = tmpSourceDrive + @"\install.swm";
                            if (Utilities.Instance.IsFileExist(imageFile))
                            {
                                rPar.csImageDir = tmpSourceDrive;
                                rPar.csImageFile = rPar.csImageDir + @"\install.swm";
                                // Only split images get a part count. For a .wim, iTotalParts is
                                // not set here, and the apply calls receive whatever the new
                                // RecoveryPar holds.
                                rPar.iTotalParts = GetImageTotalParts(rPar.csImageFile);
                                if (rPar.iTotalParts > 1)
                                {
                                    Utils.Log.Info("PreRestore: Factory image is in a split image file. Number of parts: " + rPar.iTotalParts);
                                }
                            }
                            else
                            {
                                // Last HDD-boot fallback, built on the WinRE partition letter
                                // found earlier by label or by directory.
                                tmpSourceDrive = rPar.csWinrePartition + @"Image";
                                imageFile = tmpSourceDrive + @"\install.wim";
                                if (Utilities.Instance.IsFileExist(imageFile))
                                {
                                    rPar.csImageDir = tmpSourceDrive;
                                    rPar.csImageFile = rPar.csImageDir + @"\install.wim";
                                    Utils.Log.Info("PreRestore: Found factory image at: " + rPar.csImageFile);
                                }
                                else
                                {
                                    imageFile = tmpSourceDrive + @"\install.swm";
                                    if (Utilities.Instance.IsFileExist(imageFile))
                                    {
                                        rPar.csImageDir = tmpSourceDrive;
                                        rPar.csImageFile = rPar.csImageDir + @"\install.swm";
                                        rPar.iTotalParts = GetImageTotalParts(rPar.csImageFile);
                                        if (rPar.iTotalParts > 1)
                                        {
                                            Utils.Log.Info("PreRestore: Factory image is in a split image file. Number of parts: " + rPar.iTotalParts);
                                        }
                                    }
                                    else
                                    {
                                        // Neither location held an image file, so preparation ends
                                        // here with isReady still false.
                                        Utils.Log.Error("PreRestore: Cannot locate the factory image.");
                                        errorMsgTag = MessageTag.PreImageRestoreFailed;
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Utils.Log.Error("PreRestore: Cannot locate the factory image directory.");
                        errorMsgTag = MessageTag.PreImageRestoreFailed;
                        return false;
                    }
                }
                else
                {
                    //system booted from external disk,find the image partition on 
                    Utils.Log.Info("PreRestore: The source drive is: " + rPar.csSourceDrive);
                    // External boot search order: <source>\Sources\OEM, then <source>\Image, then
                    // the HDD's Image volume.
                    var tmpSourceDrive = rPar.csSourceDrive + @"Sources\OEM";

                    Utils.Log.Info("PreRestore: Searching directory for factory image: " + tmpSourceDrive);

                    #region find the image file
                    //-------------------------------------------
                    //-----     Check the Image partition exists    ------
                    if (Utilities.Instance.IsFileExist(tmpSourceDrive))
                    {
                        string imageFile = tmpSourceDrive + @"\install.wim";
                        if (Utilities.Instance.IsFileExist(imageFile))
                        {
                            rPar.csImageDir = tmpSourceDrive;
                            rPar.csImageFile = tmpSourceDrive + @"\install.wim";
                            Utils.Log.Info("PreRestore: Image File is located at: " + rPar.csImageFile);
                            findimagedir = true;
                        }
                        else
                        {
                            imageFile = tmpSourceDrive + @"\install.swm";
                            if (Utilities.Instance.IsFileExist(imageFile))
                            {
                                rPar.csImageDir = tmpSourceDrive;
                                rPar.csImageFile = tmpSourceDrive + @"\install.swm";
                                findimagedir = true;
                                Utils.Log.Info("PreRestore: Image File is located at: " + rPar.csImageFile);
                                rPar.iTotalParts = GetImageTotalParts(rPar.csImageFile);
                                if (rPar.iTotalParts > 1)
                                {
                                    Utils.Log.Info("PreRestore: Factory image is in a split image file. Number of parts: " + rPar.iTotalParts);
                                }
                            }
                            else
                            {
                                tmpSourceDrive = rPar.csSourceDrive + @"Image";
                                imageFile = tmpSourceDrive + @"\install.wim";
                                if (Utilities.Instance.IsFileExist(imageFile))
                                {
                                    rPar.csImageDir = tmpSourceDrive;
                                    rPar.csImageFile = rPar.csImageDir + @"\install.wim";
                                    findimagedir = true;
                                    Utils.Log.Info("PreRestore: Found factory image at: " + rPar.csImageFile);
                                }
                                else
                                {
                                    imageFile = tmpSourceDrive + @"\install.swm";
                                    if (Utilities.Instance.IsFileExist(imageFile))
                                    {
                                        rPar.csImageDir = tmpSourceDrive;
                                        rPar.csImageFile = rPar.csImageDir + @"\install.swm";
                                        findimagedir = true;
                                        rPar.iTotalParts = GetImageTotalParts(rPar.csImageFile);
                                        if (rPar.iTotalParts > 1)
                                        {
                                            Utils.Log.Info("PreRestore: Factory image is in a split image file. Number of parts: " + rPar.iTotalParts);
                                        }
                                    }
                                    else
                                    {
                                        findimagedir = false;
                                    }
                                }
                            }
                        }
                    }
                    if (!findimagedir)
                    {
                        Utils.Log.Info("PreRestore: Could not find Factory image on the source boot drive.");
                        Utils.Log.Info("PreRestore: Trying to find Factory image on the HDD.");

                        // HDD fallback for an external boot. It overwrites csSourceDrive with the
                        // HDD Image volume, so later steps and the final csImageDrive use the HDD
                        // instead of the boot media. For example, D:\ gives the image directory
                        // D:\Image.
                        rPar.csSourceDrive = HDD_ImageDrive;
                        rPar.csImageDir = rPar.csSourceDrive + @"Image";
                        Utils.Log.Info("The image directory is: " + rPar.csImageDir);
                        rPar.csImageDrive = rPar.csSourceDrive;
                        Utils.Log.Info("PreRestore: The image drive is: " + rPar.csImageDrive);

                        if (Utilities.Instance.IsFileExist(rPar.csImageDir))
                        {
                            var imageFile = rPar.csImageDir + @"\install.wim";
                            if (Utilities.Instance.IsFileExist(imageFile))
                            {
                                rPar.csImageFile = rPar.csImageDir + @"\install.wim";
                                findimagedir = true;
                            }
                            else
                            {
                                imageFile = rPar.csImageDir + @"\install.swm";
                                if (Utilities.Instance.IsFileExist(imageFile))
                                {
                                    rPar.csImageFile = rPar.csImageDir + @"\install.swm";
                                    findimagedir = true;
                                    rPar.iTotalParts = GetImageTotalParts(rPar.csImageFile);
                                    if (rPar.iTotalParts > 1)
                                    {
                                        Utils.Log.Info("PreRestore: Factory image is in a split image file. Number of parts: " + rPar.iTotalParts);
                                    }
                                }
                                else
                                {
                                    findimagedir = false;
                                }
                            }


                        }
                        else
                        {
                            // Clears the image drive and file when the HDD Image directory is not
                            // there. findimagedir is still false, so PreRestore fails just below.
                            rPar.csImageDrive = "";
                            rPar.csImageFile = "";
                        }
                        if (!findimagedir)
                        {
                            Utils.Log.Error("PreRestore: Cannot locate the factory image.");
                            errorMsgTag = MessageTag.PreImageRestoreFailed;
                            return false;
                        }
                    }

                    #endregion
                }

                // 35 percent: an image location has been settled for the non-bare-metal path.
                callback(MessageTag.EmptyMessage, 35);

                // Validation runs only on the non-bare-metal path, and only when the chosen file
                // passes IsFileExist. An image count of 0 fails the preparation; any other count
                // is accepted.
                if (Utilities.Instance.IsFileExist(rPar.csImageFile))
                {
                    var index = GetImageCount(rPar.csImageFile);
                    if (index == 0)
                    {
                        Utils.Log.Error("PreRestore: Validation of the install image failed!");
                        errorMsgTag = MessageTag.PreImageRestoreFailed;
                        return false;
                    }
                    else
                    {
                        Utils.Log.Info($"PreRestore: Validated the install image: {rPar.csImageFile}");
                    }
                }

            }
            #endregion
            else
            {
                #region This is a BMR

                Utils.Log.Info("PreRestore: The source drive is: " + rPar.csSourceDrive);

                // Bare metal search: the image must be install.wim or install.swm in Sources\OEM
                // on the source drive, for example E:\Sources\OEM\install.wim for E:\. No other
                // location is tried, and a missing directory or file fails PreRestore.
                rPar.csImageDir = rPar.csSourceDrive + @"Sources\OEM";
                if (Utilities.Instance.IsFileExist(rPar.csImageDir))
                {
                    string imageFile_wim = rPar.csImageDir + @"\install.wim";
                    if (Utilities.Instance.IsFileExist(imageFile_wim))
                    {
                        rPar.csImageFile = rPar.csImageDir + @"\install.wim";
                        Utils.Log.Info("PreRestore: Image File is located at: " + rPar.csImageFile);
                        findimagedir = true;
                    }
                    else
                    {
                        string imageFile_swm = rPar.csImageDir + @"\install.swm";
                        if (Utilities.Instance.IsFileExist(imageFile_swm))
                        {
                            rPar.csImageFile = rPar.csImageDir + @"\install.swm";
                            findimagedir = true;
                            Utils.Log.Info("PreRestore: Image File is located at: " + rPar.csImageFile);
                            rPar.iTotalParts = GetImageTotalParts(rPar.csImageFile);
                            if (rPar.iTotalParts > 1)
                            {
                                Utils.Log.Info("PreRestore: Factory image is in a split image file. Number of parts: " + rPar.iTotalParts);
                            }
                        }
                        else
                        {
                            rPar.csImageDrive = "";
                            rPar.csImageDir = "";
                            Utils.Log.Info("PreRestore: Cannot locate the factory image.");
                            errorMsgTag = MessageTag.PreImageRestoreFailed;
                            return false;
                        }
                    }
                }
                else
                {
                    rPar.csImageDrive = "";
                    rPar.csImageDir = "";
                    Utils.Log.Info("PreRestore: Cannot locate the factory image.");
                    errorMsgTag = MessageTag.PreImageRestoreFailed;
                    return false;
                }
                #endregion
            }

            // On every path that reaches here, the image drive is set to the final source drive,
            // replacing whatever the search set earlier.
            rPar.csImageDrive = rPar.csSourceDrive;

            Utils.Log.Info("PreRestore: Searching directory for factory winre image: " + rPar.csImageDir);
            // winre.wim beside the install image is optional. When found, it is the source the
            // normal restore uses to refresh or rebuild WinRE; when absent, only a warning is
            // logged and csWinreSourceFile is not set here.
            var imagewinre = rPar.csImageDir + @"\winre.wim";
            if (Utilities.Instance.IsFileExist(imagewinre))
            {
                Utils.Log.Info("PreRestore: Found factory winre source image at: " + imagewinre);
                rPar.csWinreSourceFile = imagewinre;
            }
            else
            {
                Utils.Log.Warning("PreRestore: Cannot locate the factory winre source image.");
            }
            // Final progress report, sent only after every required lookup has passed.
            callback(MessageTag.EmptyMessage, 100);

            // Set last, so a return from any earlier branch leaves RestoreImage blocked.
            isReady = true;
            Utils.Log.Info(string.Format("PreRestore: Image restore prepare finish: {0}", isReady));

            return true;
        }
        /// <summary>
        /// Builds diskpart lines that delete volumes, for the retry path of the normal restore when
        /// no OS partition existed; the caller inserts the result right after sel disk N. Each
        /// selected volume adds two lines prefixed with CRLF. For example, an unlabelled volume D
        /// gives CRLF sel vol D CRLF delete volume override.
        /// </summary>
        private string GetDeletePartitionScript()
        {
            string scriptstr = string.Empty;
            try
            {
                var volumes = Drive_Utilities.findAllVolumes();
                foreach (var volume in volumes)
                {
                    // Volumes reported as removable, SD or USB are never added to the script.
                    if (Drive_Utilities.IsRemovableDrive(volume) || Drive_Utilities.IsSDDrive(volume) || Drive_Utilities.IsUSBDrive(volume))
                        continue;
                    // Unlabelled volumes are always deleted. Labelled ones are deleted unless the
                    // label, compared in upper case, is ESP, WINRETOOLS, IMAGE, DELLSUPPORT or
                    // BOOT, so a volume labelled image is also kept.
                    if (string.IsNullOrEmpty(volume.volumeName))
                        scriptstr = scriptstr + "\r\nsel vol " + volume.logicalDrive + "\r\ndelete volume override";
                    else if (!volume.volumeName.ToUpper().Equals("ESP")
                        && !volume.volumeName.ToUpper().Equals("WINRETOOLS")
                        && !volume.volumeName.ToUpper().Equals("IMAGE")
                        && !volume.volumeName.ToUpper().Equals("DELLSUPPORT")
                        && !volume.volumeName.ToUpper().Equals("BOOT"))
                        scriptstr = scriptstr + "\r\nsel vol " + volume.logicalDrive + "\r\ndelete volume override";
                }
            }
            catch (Exception ex)
            {
                // On an exception the lines built so far are still returned, so the retry script
                // may delete only some volumes; only the stack trace is logged.
                Utils.Log.Error("GetDeletePartitionScript Error: " + ex.StackTrace);
            }
            Utils.Log.Info("GetDeletePartitionScript: " + scriptstr);
            return scriptstr;
        }

        #region Restore Image
        /// <summary>
        /// Performs the restore prepared by the last successful PreRestore, reading all paths from
        /// rPar. mainCallback reports overall percentages, subDes names the current sub-step, and
        /// subCallback reports its progress. Every fatal failure sets errorMsgTag to
        /// ImageRestoreFailed and returns false. Steps whose failure is only logged still let the
        /// method finish with 100 percent and return true.
        /// </summary>
        public bool RestoreImage(ProgressWithDescriptionCallback mainCallback, ProgressDescriptionCallback subDes, ProgressCallback subCallback, ref MessageTag errorMsgTag)
        {
            // Rejects a run that PreRestore has not prepared, so nothing below ever works on an
            // empty rPar.
            if (!isReady)
            {
                Utils.Log.Error("RestoreImage: preparation check is not done by PreCheck.");
                errorMsgTag = MessageTag.ImageRestoreFailed;
                return false;
            }

            // All three delegates are needed: each is called directly, and subCallback is also
            // handed to native code.
            if (mainCallback == null || subCallback == null || subDes == null)
            {
                Utils.Log.Error("RestoreImage: Callback method is null");
                errorMsgTag = MessageTag.ImageRestoreFailed;
                return false;
            }

            #region Start BMR
            // Bare metal path. Formatting, the ESP content, the recovery partition content and the
            // OS apply are fatal when they fail. The EFI image, support partition, image
            // partition, recovery directory, BCD and WinRE steps only log failures.
            if (rPar.bBMR)
            {
                Utils.Log.Info("RestoreImage: Start Bare Metal Restore (BMR)...");

                //----------------------------
                // Start formatting disk
                mainCallback(MessageTag.Overall, 5);
                subDes(MessageTag.EraseSystem);
                subCallback(40);

                if (!string.IsNullOrEmpty(rPar.csDellSupportPartition))
                {
                    Utils.Log.Info("RestoreImage: DellSupport Partition is exist");

                    // Builds a script that deletes every listed volume except the one labelled
                    // DELLSUPPORT (compared in upper case), then carves the freed space into MSR,
                    // OS, WinRE and Image partitions.
                    var volumelist = new List<PartitionHelper.VolumeInfo>();
                    PartitionHelper.listAllVolumes(ref volumelist);

                    string csDiskPartScript = "sel disk " + rPar.iSysDisk;
                    for (int i = 0; i < volumelist.Count; i++)
                    {
                        if (!volumelist[i].Label.ToUpper().Equals("DELLSUPPORT"))
                            csDiskPartScript += "\nsel vol " + volumelist[i].DriveLetter + "\ndelete volume override";
                    }

                    // The OS partition leaves room for the WinRE partition and for the Image
                    // partition that receives the files of the image directory.
                    ulong winreSizeMB = RECOMMENDED_WINRE_PARTITION_SIZE / 1024 / 1024;
                    // Image partition size in MB, rounded up from the total size of the files
                    // directly in the image directory; subdirectories are not counted. For
                    // example, 5,000,000,000 bytes plus 1048575, divided by 1048576, gives 4769
                    // MB.
                    ulong imageSizeMB = (ulong)(new DirectoryInfo(rPar.csImageDir).GetFiles().Sum(f => f.Length) + 1048575) / 1024 / 1024;
                    csDiskPartScript += "\ncreate partition msr size=16\n";
                    csDiskPartScript += "create partition primary\n";
                    // The shrink cuts the new OS partition by the WinRE size plus the image size,
                    // here 990 + 4769 = 5759 MB, which leaves room for the two partitions created
                    // after it.
                    csDiskPartScript += "shrink minimum=" + (winreSizeMB + imageSizeMB) + "\n";
                    csDiskPartScript += "format quick fs=ntfs label=\"OS\"\n";
                    csDiskPartScript += "assign letter=\"W\"\n";
                    // The WinRE partition is 990 MB. The Image partition below has no size, so it
                    // takes the rest of the shrunk space; both get the same type id and GPT
                    // attributes.
                    csDiskPartScript += "create partition primary size=" + winreSizeMB + " id=de94bba4-06d1-4d40-a16a-bfd50179d6ac\n";
                    csDiskPartScript += "format quick fs=ntfs label=\"WINRETOOLS\"\n";
                    csDiskPartScript += "assign letter=\"T\"\n";
                    csDiskPartScript += "gpt attributes=0x8000000000000001\n";
                    csDiskPartScript += "create partition primary id=de94bba4-06d1-4d40-a16a-bfd50179d6ac\n";
                    csDiskPartScript += "format quick fs=ntfs label=\"Image\"\n";
                    csDiskPartScript += "assign letter=\"R\"\n";
                    csDiskPartScript += "gpt attributes=0x8000000000000001\n";
                    csDiskPartScript += "exit\n";

                    // dp.scr is written to the current working directory and deleted after
                    // diskpart returns, whatever the exit code. A nonzero exit code, or a failure
                    // to write the script, ends the restore.
                    if (CreateAnsiFile("dp.scr", csDiskPartScript))
                    {
                        Utils.Log.Info("RestoreImage: csDiskPart  = " + csDiskPartScript);
                        int iFormatSuccess = Utilities.Instance.RunCommand(Path.Combine(Environment.SystemDirectory, "diskpart.exe"), @"/s dp.scr");
                        var info = "INFO: Return from format command: " + iFormatSuccess + ".";
                        Utils.Log.Info("RestoreImage: " + info);
                        File.Delete("dp.scr");
                        if (iFormatSuccess != 0)
                        {
                            Utils.Log.Error("RestoreImage: Format disk failed.");
                            errorMsgTag = MessageTag.ImageRestoreFailed;
                            return false;
                        }
                    }
                    else
                    {
                        Utils.Log.Error("RestoreImage: Failed to create ansi file for format");
                        errorMsgTag = MessageTag.ImageRestoreFailed;
                        return false;
                    }
                }
                else
                {
                    Utils.Log.Info("RestoreImage: DellSupport Partition is not exist");

                    // Without a support partition, the native formatter repartitions the disk from
                    // the source drive and image directory instead of a script built here.
                    if (!BMR_FormatDisk(rPar.csSourceDrive, rPar.iSysDisk, rPar.csImageDir))
                    {
                        Utils.Log.Error("RestoreImage: Format disk failed.");
                        errorMsgTag = MessageTag.ImageRestoreFailed;
                        return false;
                    }
                }

                // Formatting is complete, so the sub-step progress is set to 100 percent before
                // the partitions are populated.
                subCallback(100);
                //----------------------------
                // Apply EFI
                mainCallback(MessageTag.Overall, 15);
                subDes(MessageTag.ApplyImage);
                // The ESP content is fatal on failure; it takes the OS, ESP and source letters
                // held in rPar.
                if (!bBMR_EspContent(rPar.csOsPartition, rPar.csEspPartition, rPar.csSourceDrive, subCallback))
                {
                    Utils.Log.Error("RestoreImage: Failed to create the EFI System partition.");
                    errorMsgTag = MessageTag.ImageRestoreFailed;
                    return false;
                }

                // DellEFI.wim in the image directory is applied to the ESP only when present, and
                // a failure is only logged.
                var dellEfiImage = rPar.csImageDir + @"\DellEFI.wim";
                if (Utilities.Instance.IsFileExist(dellEfiImage))
                {
                    if (bBMR_DellEfiWim(rPar.csSourceDrive, subCallback))
                        Utils.Log.Info("RestoreImage: Applied the Dell EFI image to the ESP partition.");
                    else
                        Utils.Log.Error("RestoreImage: Failed to apply the Dell EFI image to the ESP partition.");
                }

                //----------------------------
                //Apply Dell SupportAssist for PCs Remediation tool
                mainCallback(MessageTag.Overall, 25);
                // Support content is written only when no support partition existed before the
                // format. An existing one was kept by the script above and is left as it was.
                if (string.IsNullOrEmpty(rPar.csDellSupportPartition))
                {
                    var dellRemediationToolImage = rPar.csImageDir + @"\DELLSUPPORT.wim";
                    if (Utilities.Instance.IsFileExist(dellRemediationToolImage))
                    {
                        if (!bBMR_ExcContent(rPar.csSourceDrive, rPar.csImageDir, subCallback))
                        {
                            Utils.Log.Error("RestoreImage: Failed to populate the Dell SupportAssist Remediation partition.");
                        }
                        else
                        {
                            Utils.Log.Info("RestoreImage: Populated the Dell SupportAssist Remediation partition.");
                        }
                    }
                }
                //----------------------------
                // Populate the recovery partition
                mainCallback(MessageTag.Overall, 35);
                // The recovery partition content is required; a false result ends the bare metal
                // restore.
                if (!bBMR_RpContent(rPar.csSourceDrive, subCallback))
                {
                    Utils.Log.Error("RestoreImage: Failed to populate the recovery partition.");
                    errorMsgTag = MessageTag.ImageRestoreFailed;
                    return false;
                }
                Utils.Log.Info("RestoreImage: Populated the recovery partition.");

                //----------------------------
                // Populate the PII partition
                mainCallback(MessageTag.Overall, 45);
                // A failure to fill the image partition is logged and the restore continues to the
                // OS apply.
                if (!bBMR_ImageContent(rPar.csSourceDrive, rPar.csImageDir, subCallback))
                {
                    Utils.Log.Error("RestoreImage: Failed to populate the image partition.");
                }
                else
                {
                    Utils.Log.Info("RestoreImage: Populated the image partition.");
                }

                //----------------------------
                // Apply image file
                mainCallback(MessageTag.Overall, 55);
                // The OS apply gets the image file, together with the part count that PreRestore
                // read.
                if (!bBMR_OsContent(rPar.csImageFile, rPar.iTotalParts, subCallback))
                {
                    Utils.Log.Error("RestoreImage: Failed to apply the factory image to the HDD.");
                    errorMsgTag = MessageTag.ImageRestoreFailed;
                    return false;
                }
                Utils.Log.Info("RestoreImage: Applied the factory image to the HDD.");

                //----------------------------
                // Place files on OS partition
                mainCallback(MessageTag.Overall, 65);
                // Steps 65 and 75 percent are reported back to back with no work between them.
                subCallback(25);
                mainCallback(MessageTag.Overall, 75);
                subCallback(50);
                // The next three steps only log failures, so a bare metal restore can return true
                // with the recovery directory, BCD entries or WinRE missing.
                if (!BMR_OsRecoveryDir(rPar.csOsPartition, rPar.iSysDisk, rPar.csImageDir))
                {
                    Utils.Log.Error("RestoreImage: Failed to put the Recovery\\OEM directory on the OS partition.");
                }
                else
                {
                    Utils.Log.Info("RestoreImage: Applied the factory image to the HDD.");
                }
                mainCallback(MessageTag.Overall, 85);
                subCallback(75);
                if (!bBMR_MainBcdCommands())
                {
                    Utils.Log.Error("RestoreImage: Failed to execute the BCD commands.");
                }
                else
                {
                    Utils.Log.Info("RestoreImage: Executed the BCD commands successfully.");
                }

                // Enable WinRE
                if (!bBMR_EnableWinRE())
                {
                    Utils.Log.Error("RestoreImage: Failed to enable WinRE.");
                }
            }
            #endregion

            #region Start Normal
            else
            {
                //-------------------------------------
                // This is normal (Not BMR) Restore
                Utils.Log.Info("RestoreImage: Start normal Restore...");

                // Holds the exit code of the last diskpart run. Every failure path returns, so it
                // is 0 once formatting has passed.
                int iFormatSuccess = 0;
                //----------------------------
                // Start formatting disk
                Utils.Log.Info("RestoreImage: Start formatting the operating system partition.");
                mainCallback(MessageTag.Overall, 10);
                subDes(MessageTag.EraseSystem);
                subCallback(10);

                Utils.Log.Info("RestoreImage: OS Partition exists  = " + rPar.bOsPartition.ToString());
                string csDiskPart;
                // With an OS partition, the existing volume is reformatted in place and given its
                // own letter again. Without one, a new primary partition is created in the free
                // space of the system disk, given the letter PreRestore reserved, and formatted.
                // Only the first character of csOsPartition is used, so C:\ gives sel vol C.
                if (rPar.bOsPartition)
                {
                    csDiskPart = "sel disk " + rPar.iSysDisk + 
                                    "\r\nsel vol " + rPar.csOsPartition.Substring(0, 1) + 
                                    "\r\nformat fs=ntfs label=\"OS\" quick" +
                                    "\r\nassign letter=" + rPar.csOsPartition.Substring(0, 1);
                }
                else
                {
                    csDiskPart = "sel disk " + rPar.iSysDisk +
                                "\r\ncreate partition primary" +
                                "\r\nassign letter=" + rPar.csOsPartition.Substring(0, 1) +
                                "\r\nsel vol " + rPar.csOsPartition.Substring(0, 1) + 
                                "\r\nformat fs=ntfs label=\"OS\" quick";

                }
                // The same dp.scr file is written, run and deleted for the first try and for the
                // retry.
                if (CreateAnsiFile("dp.scr", csDiskPart))
                {
                    Utils.Log.Info("RestoreImage: csDiskPart  = " + csDiskPart);
                    iFormatSuccess = Utilities.Instance.RunCommand(Path.Combine(Environment.SystemDirectory, "diskpart.exe"), @"/s dp.scr");
                    var info = "INFO: Return from format command: " + iFormatSuccess + ".";
                    Utils.Log.Info("RestoreImage: " + info);
                    mainCallback(MessageTag.Overall, 20);
                    subCallback(20);
                    File.Delete("dp.scr");
                    // A nonzero exit code gets one retry. An existing volume is formatted with
                    // OVERRIDE. Without one, the volumes picked by GetDeletePartitionScript are
                    // deleted first, and the new partition gets SOSProfile.PARTITION_SYSTEM_GUID
                    // as its id. A second failure ends the restore.
                    if (iFormatSuccess != 0)
                    {
                        if (rPar.bOsPartition)
                        {
                            csDiskPart = "sel disk " + rPar.iSysDisk +
                                            "\r\nsel vol " + rPar.csOsPartition.Substring(0, 1) +
                                            "\r\nformat fs=ntfs label=\"OS\" quick OVERRIDE" +
                                            "\r\nassign letter=" + rPar.csOsPartition.Substring(0, 1);
                        }
                        else
                        {
                            csDiskPart = "sel disk " + rPar.iSysDisk +
                                            GetDeletePartitionScript() +
                                            "\r\ncreate partition primary" +
                                            "\r\nassign letter=" + rPar.csOsPartition.Substring(0, 1) +
                                            "\r\nset id=\"" + SOSProfile.PARTITION_SYSTEM_GUID + "\"" +
                                            "\r\nsel vol " + rPar.csOsPartition.Substring(0, 1) +  
                                            "\r\nformat fs=ntfs label=\"OS\" quick";
                        }

                        if (CreateAnsiFile("dp.scr", csDiskPart))
                        {
                            Utils.Log.Info("RestoreImage: iFormatSuccess = " + iFormatSuccess);
                            Utils.Log.Info("RestoreImage: csDiskPart  = " + csDiskPart);
                            iFormatSuccess = Utilities.Instance.RunCommand(Path.Combine(Environment.SystemDirectory, "diskpart.exe"), @"/s dp.scr");
                            info = "INFO: Return from format command: " + iFormatSuccess + ".";
                            Utils.Log.Info(info);
                            File.Delete("dp.scr");
                            if (iFormatSuccess != 0)
                            {
                                Utils.Log.Error("RestoreImage: Format disk failed.");
                                errorMsgTag = MessageTag.ImageRestoreFailed;
                                return false;
                            }
                        }
                        else
                        {
                            Utils.Log.Error("RestoreImage: Failed to create ansi file for format");
                            errorMsgTag = MessageTag.ImageRestoreFailed;
                            return false;
                        }
                    }
                }
                else
                {
                    Utils.Log.Error("RestoreImage: Failed to create ansi file for format");
                    errorMsgTag = MessageTag.ImageRestoreFailed;
                    return false;
                }
                subCallback(30);
                Utils.Log.Info("RestoreImage: End formatting the operating system partition.");

                //If user manually created OS partition with as small size as 1GB,it will pass PreCheck.
                //Then applying factory image will be failed because of not enough space.
                if (!rPar.bOsPartition)
                {
                    // Applies only to a newly created OS partition. Its size is found by the label
                    // OS and compared in whole GiB with integer division, so a 19.9 GiB volume
                    // counts as 19 and fails, as does a missing volume.
                    var osvolume = Drive_Utilities.GetVolumeByName("OS");
                    if (osvolume == null || osvolume.totalSpace / 1024 / 1024 / 1024 < 20)
                    {
                        Utils.Log.Error("RestoreImage: the new OS partition less than 20 GB, it can't apply restore image");
                        errorMsgTag = MessageTag.ImageRestoreFailed;
                        return false;
                    }
                }
                mainCallback(MessageTag.Overall, 30);
                subCallback(40);
                //--------------------------------
                //-------------------------------
                if (iFormatSuccess != 0)
                {
                    Utils.Log.Info("RestoreImage: Start setting the volume serial number to the old number.");
                    dwGetVolumeSerialNumber(rPar.csOsPartition);
                    Utils.Log.Info("RestoreImage: End setting the volume serial number to the old number.");
                }
                subCallback(100);
                mainCallback(MessageTag.Overall, 40);

                //-------------------------------
                //Set the paging file
                //-------------------------------
                int iTotalRAM = GetTotalRAM();
                Utils.Log.Info("RestoreImage: Total system RAM is: " + iTotalRAM + " GB.");
                if (iTotalRAM <= 2)
                {
                    Utils.Log.Info("RestoreImage: Total RAM is 2 GB or less, so creating a pagefile.sys on the OS partition.");
                }
                var csImageXArgs = "CreatePageFile /path=" + rPar.csOsPartition + "PageFile.sys /Size=512";
                int iPageFileSuccess = Utilities.Instance.RunCommand(Path.Combine(Environment.SystemDirectory, "wpeutil.exe"), csImageXArgs);
                Utils.Log.Info("RestoreImage: INFO: Return from PageFile command: " + iPageFileSuccess + ".");
                if (iPageFileSuccess == 0)
                {
                    Utils.Log.Info("RestoreImage: Created a pagefile.sys file on the OS partition.");
                }
                else
                {
                    Utils.Log.Error("RestoreImage: Failed to create a pagefile.sys file on the OS partition.");
                }

                //-------------------------------
                //Start ImageX to populate disk
                //-------------------------------
                Utils.Log.Info("RestoreImage: Start applying of the install image to the operating system partition.");

                bool applyRes = false;
                // Sub-step progress is reset to 0 because the apply step reports its own progress
                // through subCallback.
                subCallback(0);
                mainCallback(MessageTag.Overall, 45);
                subDes(MessageTag.ApplyImage);
                // OsContent runs on a thread-pool task while this thread blocks in Wait, so the
                // call stays synchronous for the caller. applyRes is written by the task and read
                // only after Wait returns.
                Task.Factory.StartNew(() =>
                    {
                        applyRes = OsContent(rPar.csOsPartition, rPar.csImageFile, rPar.iTotalParts, subCallback);
                    }).Wait();

                if (!applyRes)
                {
                    Utils.Log.Error("RestoreImage: Failed to apply install image");
                    errorMsgTag = MessageTag.ImageRestoreFailed;
                    return false;
                }

                Utils.Log.Info("RestoreImage: End applying of the install image to the operating system partition.");

                //----------------------------------------------
                //ReApply Recovery Partition if exist
                mainCallback(MessageTag.Overall, 50);
                subCallback(10);
                // There are three cases. With a WinRE source image and a WinRE partition, the
                // partition's files are refreshed in place. With a source image but no partition,
                // a WinRE partition is recreated. With no source image, only a warning is logged.
                if (!string.IsNullOrEmpty(rPar.csWinreSourceFile) && !string.IsNullOrEmpty(rPar.csWinrePartition))
                {
                    string images_ver = DismUtils.Instance.GetWimVersion(rPar.csWinreSourceFile);
                    Utils.Log.Info("RestoreImage: WinRE WIM source file:" + rPar.csWinreSourceFile + " , version:" + images_ver);

                    string winrewimfile = rPar.csWinrePartition + @"recovery\windowsre\winre.wim";
                    string winrewim_ver = DismUtils.Instance.GetWimVersion(winrewimfile);
                    Utils.Log.Info("RestoreImage: WinRE WIM destination file:" + winrewimfile + ", version:" + winrewim_ver);

                    string MainOSImagefile = rPar.csImageFile;
                    string sys_images_ver = DismUtils.Instance.GetWimVersion(MainOSImagefile);
                    Utils.Log.Info("RestoreImage: MainOS WIM file:" + MainOSImagefile + ", version:" + sys_images_ver);

                    //copy mainos boot.sdi to winre if it not exist
                    string bootsdifilename = "boot.sdi";
                    string mainosbootsdifile = System.IO.Path.Combine(rPar.csOsPartition, "Windows", "System32", bootsdifilename);
                    string winrebootsdifile = System.IO.Path.Combine(rPar.csWinrePartition, "Recovery", "windowsre", bootsdifilename);
                    // boot.sdi is copied from the restored OS only when the WinRE directory lacks
                    // one, and is then marked hidden, system and read-only. A failed copy is
                    // logged and the restore goes on.
                    if (!System.IO.File.Exists(winrebootsdifile))
                    {
                        Utils.Log.Info("RestoreImage: Copying boot.sdi file from " + mainosbootsdifile + " to " + winrebootsdifile);
                        if (!FileUtils.CopyFileQuietly(mainosbootsdifile, winrebootsdifile))
                        {
                            Utils.Log.Error("RestoreImage: Copy boot.sdi file to " + winrebootsdifile + " failed");
                        }
                        if (System.IO.File.Exists(winrebootsdifile))
                        {
                            System.IO.File.SetAttributes(winrebootsdifile, System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System | System.IO.FileAttributes.ReadOnly);
                            Utils.Log.Info("RestoreImage: Set boot.sdi file atttributes:" + winrebootsdifile + " +h +s + r");
                        }
                    }
                    // Versions are compared without their revision part. The WinRE image on the
                    // partition is replaced only when its version differs from the install image
                    // and the source winre.wim matches the install image. For example, a partition
                    // at A.B.C, an install image at A.B.D and a source at A.B.D is replaced; a
                    // source at A.B.E is not.
                    if (!OSUtilities.CompareOSVersionWithoutRevision(winrewim_ver, sys_images_ver))
                    {
                        if (OSUtilities.CompareOSVersionWithoutRevision(images_ver, sys_images_ver))
                        {
                            try
                            {
                                //copy winre images from resouce directory
                                if (System.IO.File.Exists(winrewimfile))
                                {
                                    System.IO.File.SetAttributes(winrewimfile, System.IO.FileAttributes.Archive);//set to normal archive to make it writeable 
                                }
                                Utils.Log.Info("RestoreImage: Copying WinRE WIM file from " + rPar.csWinreSourceFile + " to " + winrewimfile);
                                if (!FileUtils.CopyFileQuietly(rPar.csWinreSourceFile, winrewimfile))
                                {
                                    Utils.Log.Error("RestoreImage: Copy WinRE WIM file to " + winrewimfile + " failed");
                                }
                                // After the copy, the destination gets hidden, system and
                                // read-only again; a missing destination is only warned about.
                                if (System.IO.File.Exists(winrewimfile))
                                {
                                    System.IO.File.SetAttributes(winrewimfile, System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System | System.IO.FileAttributes.ReadOnly);//recform to readonly,hidden,system
                                    Utils.Log.Info("RestoreImage: Set WinRE WIM file atttributes:" + winrewimfile + " +h +s + r");
                                }
                                else
                                {
                                    Utils.Log.Warning("RestoreImage: Copy wimfile failed:" + winrewimfile);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Copy errors are logged and swallowed, so a failed WinRE refresh
                                // does not fail the restore.
                                Utils.Log.Error("RestoreImage: Copy WinRe WIM file error: " + ex.Message);
                            }
                        }
                        else
                            Utils.Log.Warning("mainos version doesn't equal to winre wim source file version!");
                    }
                    else
                    {
                        Utils.Log.Info("RestoreImage: MainOS WIM version match current WinRE WIM version, needn't copy!");
                    }
                }
                else if (!string.IsNullOrEmpty(rPar.csWinreSourceFile))
                {
                    Utils.Log.Warning("RestoreImage: Can't find WinRE partition! Try to restore it.");

                    //we need to restore the winre partition
                    //which means create winre partition and copy winre things to the partition
                    const ulong RESERVED_PARTITION_SIZE = 104857600;
                    bool canshrinkdrive = false;
                    ulong shrinkpartitionmorespace = 0;
                    int ospartitionnumber = -1;
                    ulong? unallocated_space_after_ospartition = null;
                    try
                    {
                        var partitions = Microsoft.WMI.Storage.MSFT_PARTITION.GetInstances();

                        // Scans NTFS data partitions in WMI order. The OS partition's unallocated
                        // size and number are recorded when it is met. The scan stops at the first
                        // NTFS partition, OS or not, whose following unallocated space exceeds 990
                        // MiB, and that size replaces any value recorded before.
                        foreach (Microsoft.WMI.Storage.MSFT_PARTITION partition in partitions)
                        {
                            if (partition.GptType.ToUpper() == "{EBD0A0A2-B9E5-4433-87C0-68B6B72699C7}")//ntfs partition
                            {
                                ulong? unallocatedSize = PartitionUtils.GetUnallocatedSizeAfterPartition(rPar.iSysDisk, (int)partition.PartitionNumber); 
                                if (unallocatedSize.HasValue)
                                {
                                    // Matches by the first character of csOsPartition, so C:\
                                    // matches drive letter C.
                                    if (partition.DriveLetter == rPar.csOsPartition[0])
                                    {
                                        unallocated_space_after_ospartition = unallocatedSize;
                                        ospartitionnumber = (int)partition.PartitionNumber;
                                    }
                                    if (unallocatedSize > RECOMMENDED_WINRE_PARTITION_SIZE)
                                    {
                                        unallocated_space_after_ospartition = unallocatedSize;//select the partition after the unallocated space
                                        break;  
                                    }
                                }
                            }
                        }
                        if (unallocated_space_after_ospartition.HasValue)
                        {
                            // Too little space after the OS partition: the OS partition is shrunk
                            // by the shortfall. For example, 600 MiB free gives a shrink of 390
                            // MiB, and the target becomes 990 MiB. If the shrink fails, no
                            // partition is created and only a warning is logged.
                            if (unallocated_space_after_ospartition < RECOMMENDED_WINRE_PARTITION_SIZE)
                            {
                                //jus has uncllocated space after ospartition and this space is less than recommanded size,try to shrink it from other ntfs partition.
                                if (PartitionUtils.ShrinkPartition(rPar.iSysDisk, ospartitionnumber, RECOMMENDED_WINRE_PARTITION_SIZE - unallocated_space_after_ospartition.Value))
                                {
                                    unallocated_space_after_ospartition = RECOMMENDED_WINRE_PARTITION_SIZE;
                                    canshrinkdrive = true;
                                }
                            }
                            else
                            {
                                // Enough space: when the surplus over 990 MiB exceeds 100 MiB, the
                                // whole surplus is set aside. For example, 2000 MiB free gives a
                                // 1010 MiB surplus and a 990 MiB WinRE size; 1050 MiB free leaves
                                // a 60 MiB surplus, so the target stays at 1050 MiB.
                                if (unallocated_space_after_ospartition.Value - RECOMMENDED_WINRE_PARTITION_SIZE > RESERVED_PARTITION_SIZE)
                                {
                                    shrinkpartitionmorespace = unallocated_space_after_ospartition.Value - RECOMMENDED_WINRE_PARTITION_SIZE;
                                    unallocated_space_after_ospartition = RECOMMENDED_WINRE_PARTITION_SIZE;
                                }
                                canshrinkdrive = true;
                            }
                            if (canshrinkdrive)
                            {
                                Partition winrepartition;
                                // With a surplus, a temporary partition of the surplus size is
                                // created first, then the WinRE partition, and then the temporary
                                // one is deleted so that its space is unallocated again.
                                if (shrinkpartitionmorespace != 0)
                                {
                                    var reservedpartition = PartitionUtils.CreateRecoveryPartition((uint)rPar.iSysDisk, shrinkpartitionmorespace, false);
                                    winrepartition = PartitionUtils.CreateRecoveryPartition((uint)rPar.iSysDisk, unallocated_space_after_ospartition.Value, false);
                                    reservedpartition.Delete();
                                }
                                else
                                    winrepartition = PartitionUtils.CreateRecoveryPartition((uint)rPar.iSysDisk, unallocated_space_after_ospartition.Value, false);
                                if (winrepartition != null)
                                {
                                    // The new partition is formatted NTFS with the WINRETOOLS
                                    // label and given the first free letter from C upward.
                                    // rPar.csWinrePartition is updated, so the reagentc
                                    // registration below points at it.
                                    winrepartition.Format(FileSystem.NTFS, "WINRETOOLS", true);
                                    string newassignletter = string.Empty;
                                    AssignNewLetter(ref newassignletter);
                                    winrepartition.AssignLetter(newassignletter);
                                    rPar.csWinrePartition = newassignletter + ":\\";

                                    Utils.Log.Info("RestoreWinRE: Start copy necessary files to the WINRE partition.");
                                    applyRes = false;
                                    // The WinRE files are copied on a worker task that this thread
                                    // waits for. A copy failure is only logged, and the restore
                                    // continues.
                                    Task.Factory.StartNew(() =>
                                    {
                                        applyRes = WinREContent(rPar.csWinrePartition, rPar.csOsPartition);
                                    }).Wait();

                                    if (!applyRes)
                                    {
                                        Utils.Log.Error("RestoreImage: Failed to copy WINRE files");
                                    }
                                    else
                                    {
                                        Utils.Log.Info("RestoreImage: End copy necessary files to the WINRE partition.");
                                    }
                                }
                                else
                                {
                                    Utils.Log.Warning("RestoreWinRE: can't recreate WinRE partition!");
                                }
                            }
                            else
                            {
                                Utils.Log.Warning("RestoreImage: Can't shrink enough space for WinRE partition!");
                            }
                        }
                        else
                        {
                            Utils.Log.Warning("RestoreImage: Can't get unallocatetd space size after primary partition(s)!");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any WMI or partition error in the rebuild is logged and swallowed, so
                        // the restore continues without a WinRE partition.
                        Utils.Log.Error("RestoreImage: Error in restore WinRE partition: " + ex);
                    }
                }
                else
                    Utils.Log.Warning("RestoreImage: Can't find the WinRE image!");

                mainCallback(MessageTag.Overall, 55);
                subCallback(15);
                //----------------------------
                //Re-Register the reagentc
                //----------------------------
                Utils.Log.Info("RestoreImage: Re-register the WinRE directory with the OS");
                // Registers the WinRE image with the restored OS, using reagentc from that OS. For
                // example, WinRE at T:\ and OS at C:\ give /setreimage /path T:\recovery\windowsre
                // /index 1 /target C:\Windows. The exit code is not checked.
                csImageXArgs = "/setreimage /path " + rPar.csWinrePartition + "recovery\\windowsre" + " /index 1 /target " + rPar.csOsPartition + "Windows";
                Utilities.Instance.RunCommand(rPar.csOsPartition + @"Windows\System32\reagentc.exe", csImageXArgs);
                // A WinRE partition found by directory gets its label here; for T:\ the label.exe
                // arguments are T: WINRETOOLS. Only the exit code is logged.
                if (needtoSetVolumeForWinRePartition && rPar.csWinrePartition.Length>=2)
                {
                    //if we found winre partition via default directory.this meas winre partition don't have label.we need to create label for it.
                    csImageXArgs = rPar.csWinrePartition.Substring(0, 2) + " WINRETOOLS";
                    int iLabelSuccess = Utilities.Instance.RunCommand(rPar.csOsPartition + @"Windows\System32\label.exe", csImageXArgs);
                    Utils.Log.Info("RestoreImage: Set label for WinRE Partition to WINRETOOLS, return=" + iLabelSuccess);
                }
                mainCallback(MessageTag.Overall, 60);
                subCallback(20);
                //----------------------------
                //Copy DK-EXC, customization files ect
                Utils.Log.Info("Recreate the <OS>:\\Recovery\\OEM directory with its contents.");
                // Source files expected in the image directory; each optional one is copied only
                // if it passes IsFileExist.
                var csDKExcImage = rPar.csImageDir + @"\DK-EXC.exe";
                var csDiskPartDataImage = rPar.csImageDir + @"\diskpart.txt";
                var csXMLImage = rPar.csImageDir + @"\resetconfig.xml";
                var csEFIImage = rPar.csImageDir + @"\EFI.wim";
                var csDellEFIImage = rPar.csImageDir + @"\DellEFI.wim";
                var csDellSupportImage = rPar.csImageDir + @"\DELLSUPPORT.wim";
                var csBootMenuXMLImage = rPar.csImageDir + @"\bootmenu.xml";
                var csRegImage = rPar.csImageDir + @"\oem.reg";
                var csFIRestoreImage = rPar.csImageDir + @"\FIRestore.ini";
                var csFixFile = "";
                if (Utilities.Instance.IsFileExist(csDKExcImage))
                {
                    // DK-EXC.exe goes to Recovery\OEM on the OS partition, overwriting any
                    // existing copy; a copy error is only logged.
                    csFixFile = rPar.csOsPartition + @"Recovery\OEM\DK-EXC.exe";
                    try
                    {
                        File.Copy(csDKExcImage, csFixFile, true);
                    }
                    catch (Exception ex)
                    {
                        Utils.Log.Error("RestoreImage: Copy DK-EXC.exe Error: " + ex.Message);
                    }
                }
                string csDestination = rPar.csOsPartition + @"Recovery\OEM";
                // vCopyFilesSmall gets a fixed five-slot array. A slot stays null when its source
                // file is absent.
                int iNum = 5;
                var csSource = new string[iNum];
                if (Utilities.Instance.IsFileExist(csBootMenuXMLImage))
                {
                    csSource[0] = csBootMenuXMLImage;
                }
                if (Utilities.Instance.IsFileExist(csDiskPartDataImage))
                {
                    csSource[1] = csDiskPartDataImage;
                }
                if (Utilities.Instance.IsFileExist(csFIRestoreImage))
                {
                    csSource[2] = csFIRestoreImage;
                }
                if (Utilities.Instance.IsFileExist(csXMLImage))
                {
                    csSource[3] = csXMLImage;
                }
                if (Utilities.Instance.IsFileExist(csRegImage))
                {
                    csSource[4] = csRegImage;
                }
                // The five slots hold bootmenu.xml, diskpart.txt, FIRestore.ini, resetconfig.xml
                // and oem.reg, in that order, and all go to Recovery\OEM on the OS partition.
                Utilities.Instance.vCopyFilesSmall(csSource, csDestination, iNum);
                //----------------------------
                //Re-apply bootmenu.xml file
                csImageXArgs = "/setbootshelllink /configfile " + rPar.csOsPartition + "Recovery\\OEM\\bootmenu.xml" + " /target " + rPar.csOsPartition + "Windows";
                Utils.Log.Info("RestoreImage: Bootshell Link Command: " + csImageXArgs);
                Utilities.Instance.RunCommand(rPar.csOsPartition + @"Windows\System32\REAGENTC.EXE", csImageXArgs);

                // Only for a newly created OS partition. If no firmware boot entry for the boot
                // manager exists, EFI.wim is applied to the ESP first. The default BCD entry is
                // then pointed at the new OS letter; if the EFI apply fails, the BCD step is
                // skipped.
                if (!rPar.bOsPartition)
                {
                    bool bSetBcdEdit = false;
                    if(!ExistEntryForBOOTMGR())
                    {
                        if(ApplyEFIImage())
                        {
                           bSetBcdEdit = SetBCDDeviceCommand();
                        }
                    }
                    else
                    {
                        bSetBcdEdit = SetBCDDeviceCommand();
                    }

                    if (bSetBcdEdit)
                        Utils.Log.Info("RestoreImage: Executed the BCD commands successfully.");
                }

                mainCallback(MessageTag.Overall, 70);
                subCallback(50);
                //----------------------------------------
                //Update the restore count in the restore.log file
                //----------------------------------------
                Utils.Log.Info("RestoreImage: Update the restore.log file in the image directory");
                // Keeps a restore counter in the RESTORE key of the General section. An existing
                // restore.log with RESTORE=2 becomes 3, and a missing key reads as 0 and becomes
                // 1. A new file is written with 1 and then hidden.
                var csLog = rPar.csImageDir + @"\restore.log";
                if (Utilities.Instance.IsFileExist(csLog))
                {
                    int iLogRestore = GetPrivateProfileInt("General", "RESTORE", 0, csLog);
                    iLogRestore++;
                    var csLogRestore = iLogRestore.ToString();
                    WritePrivateProfileString("General", "RESTORE", csLogRestore, csLog);
                }
                else if (WritePrivateProfileString("General", "RESTORE", "1", csLog))
                {
                    File.SetAttributes(csLog, FileAttributes.Hidden);
                }
                //----------------------------
                //Finished the restore
                //----------------------------
                Utils.Log.Info("RestoreImage: Install image successfully applied to the operating system partition.");
                subCallback(100);
            }
            #endregion

            // Both bars are set to 100 percent on each successful path before returning true.
            mainCallback(MessageTag.Overall, 100);
            subCallback(100);
            Utils.Log.Info("RestoreImage: Completed the factory image restore.");

            return true;
        }
        #endregion

        /// <summary>
        /// Chooses a drive letter not in use. A non-empty argument is kept when free; otherwise
        /// letters after it are tried up to 'Z'. It throws when none is free.
        /// </summary>
        private void AssignNewLetter(ref string argNewLetter)
        {
            // With an empty input the search starts at C. Letters before the starting letter are
            // never tried, even when free.
            if (string.IsNullOrEmpty(argNewLetter))
                argNewLetter = "C";
            //get all driver letters in the system
            var letterlist = new List<char>();
            // GetLogicalDrives returns roots such as C:\, and only their first characters are
            // collected.
            var drives = Directory.GetLogicalDrives();
            for (int i = 0; i < drives.Length; i++)
            {
                if (!string.IsNullOrEmpty(drives[i]))
                {
                    if (!letterlist.Contains(drives[i][0]))
                        letterlist.Add(drives[i][0]);
                }
            }
            bool foundnewletter = false;
            // A starting letter not in use is kept. Otherwise the letters after it are tried in
            // order; for example, with C, D and E in use and an empty input, the result is F.
            if (letterlist.Contains(argNewLetter[0]))
            {
                //we need to get a available letter
                for (int i = argNewLetter[0] + 1; i <= 'Z'; i++)
                {
                    char letter = (char)i;
                    if (!letterlist.Contains(letter))
                    {
                        argNewLetter = letter.ToString();
                        foundnewletter = true;
                        break;
                    }
                }
            }
            else
                foundnewletter = true;
            if (!foundnewletter)
                throw new Exception("System was failed to get an available drive letter.");
        }
        #region ReApply Restore (WINRE)
        /// <summary>
        /// Copies winre.wim from Recovery\OEM on the OS partition and boot.sdi from the OS's
        /// System32 into Recovery\windowsre on the WinRE partition. Both copies are tried even when
        /// the first one fails. It returns false when either letter is blank, when either copy
        /// fails, or on an exception, which is logged.
        /// </summary>
        private bool WinREContent(string csWinrePartition, string csOsPartition)
        {
            if (string.IsNullOrWhiteSpace(csWinrePartition) || string.IsNullOrWhiteSpace(csOsPartition))
                return false;
            bool result = true;
            try
            {
                string winrewimfilename = "winre.wim";
                string winreoemwimfile = System.IO.Path.Combine(csOsPartition, "Recovery", "OEM", winrewimfilename);
                string winrewimpath = System.IO.Path.Combine(csWinrePartition, "Recovery", "windowsre");
                string winrewimfile = System.IO.Path.Combine(winrewimpath, winrewimfilename);

                if (!FileUtils.CopyFileQuietly(winreoemwimfile, winrewimfile))
                {
                    Utils.Log.Error("Copy winre.wim file failed.");
                    result = false;
                }

                string bootsdifilename = "boot.sdi";
                string winresdifile_mainos = System.IO.Path.Combine(csOsPartition, "Windows", "System32", bootsdifilename);
                string winresdifile_winre = System.IO.Path.Combine(winrewimpath, bootsdifilename);
                if (!FileUtils.CopyFileQuietly(winresdifile_mainos, winresdifile_winre))
                {
                    Utils.Log.Error("Copy boot.sdi file failed.");
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("Error in WinREContent(): " + ex);
                result = false;
            }
            return result;
        }
        #endregion


        /// <summary>
        /// Points the default BCD entry's device and osdevice at the OS partition, using its first
        /// two characters (C:\ gives partition=C:). Both bcdedit commands run even if the first
        /// fails, and the result is false when either exit code is nonzero.
        /// </summary>
        private bool SetBCDDeviceCommand()
        {
            bool result = true;
            string winreApplyStr = " /set {default} device partition=" + rPar.csOsPartition.Substring(0, 2);
            Utils.Log.Info("RestoreImage: BCD Command for Device: " + winreApplyStr);
            if (Utilities.Instance.RunCommand(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), winreApplyStr) != 0)
            {
                Utils.Log.Error("RestoreImage: Failed to execute the BCD commands.");
                result = false;
            }
            winreApplyStr = " /set {default} osdevice partition=" + rPar.csOsPartition.Substring(0, 2);
            Utils.Log.Info("RestoreImage: BCD Command for OSDevice: " + winreApplyStr);
            if (Utilities.Instance.RunCommand(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), winreApplyStr) != 0)
            {
                Utils.Log.Error("RestoreImage: Failed to execute the BCD commands.");
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Applies index 1 of EFI.wim from the image directory to the ESP letter through dism, run
        /// hidden under cmd /C from the system directory, and waits for it to exit. It returns true
        /// once the process has exited; the dism exit code is not read. It returns false only when
        /// starting or waiting throws.
        /// </summary>
        private bool ApplyEFIImage()
        {
            //Shel to dism,running command /apply-image /imagefile:<path_to_WIM> /index:1 /ApplyDir:S:\
            try
            {
                using (var process = new Process())
                {
                    string csDismCommand = "Dism /apply-image /imagefile:" + rPar.csImageDir + "\\EFI.wim /index:1 /ApplyDir:" + rPar.csEspPartition;
                    Utils.Log.Info("ReApplyESPImage: Dism Command: " + csDismCommand);
                    ProcessStartInfo start = new ProcessStartInfo()
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = false,
                        WorkingDirectory = Environment.SystemDirectory,
                        FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                        Verb = "runas",
                        Arguments = "/C " + csDismCommand
                    };
                    process.StartInfo = start;
                    process.Start();
                    process.WaitForExit();
                    return true;
                }
            }
            catch
            {
                Utils.Log.Error("Failed to Apply EFI Image.");
            }
            return false;
        }
        /// <summary>
        /// Reports whether the first boot manager object's display order, read as a string, equals
        /// the Id of any firmware application object (case-insensitive). A missing boot manager, a
        /// null display order, no match or any exception gives false, which makes RestoreImage
        /// apply EFI.wim before setting BCD.
        /// </summary>
        private bool ExistEntryForBOOTMGR()
        {
            try
            {
                Utils.Log.Info("Determine if exist boot entry for boot manager");
                var bcdstore = new utilities.WmiBcdstore("");
                // get the boot manager object.
                var bootmgrs = bcdstore.EnumerateObjects(utilities.BCDObjectType.Bootmgr);
                if (bootmgrs == null || bootmgrs.Length == 0)
                {
                    Utils.Log.Error("Can't find Windows Boot Manager");
                    return false;
                }
                // get the list of boot entries in the firmware boot manager's display order.
                var fwBootMgrObject = bootmgrs[0];
                var displayorder = fwBootMgrObject.GetElement(BcdBootMgrDisplayOrderElement);
                if (displayorder != null)
                {
                    var firmwareApplications = bcdstore.EnumerateObjects(utilities.BCDObjectType.FirmwareApplication);
                    for (int i = 0; i < firmwareApplications.Length; i++)
                    {
                        if (string.Equals(displayorder.ToString(), firmwareApplications[i].Id, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                Utils.Log.Info("Don't have boot entry for boot manager");
            }
            catch (Exception e)
            {
                Utils.Log.Error("Find boot entry for boot manager failed:" + e.Message);
            }
            return false;
        }
    }
}
