/*
 * A plain value type that bundles one recovery run's settings: source, image and WinRE file
 * locations, named partitions, the system disk index, the partition count and two flags. Being a
 * struct, it is copied on assignment and when passed by value, so a callee that changes fields on
 * its copy leaves the caller's copy unchanged.
 */
using utilities;
using diskmgmt;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management;

namespace FIRCoreWrapper
{
    /// <summary>
    /// Recovery Param
    /// </summary>
    public struct RecoveryPar
    {
        public string csSourceDrive;
        public string csImageDir;
        public bool bBMR;
        public string csImageFile;
        public string csOsPartition;
        public string csEspPartition;
        public string csWinrePartition;
        public int iSysDisk;
        public int iTotalParts;
        public string csImageDrive;
        public string csWinreSourceFile;
        public string csDellSupportPartition;
        public bool bOsPartition;       
    }

}
