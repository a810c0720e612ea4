using System;
using System.IO;
using System.Text;
using System.Xml;

namespace utilities
{
    /// <summary>
    /// Reads what a WIM file says of its images. Process-wide singleton reached through Instance.
    /// </summary>
    public class DismUtils
    {
        private static volatile DismUtils instance;
        private static object synRoot = new Object();

        private DismUtils()
        {
        }

        public static DismUtils Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (synRoot)
                    {
                        if (instance == null)
                            instance = new DismUtils();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Get the Windows version of image 1 from the WIM's XML data
        /// </summary>
        /// <param name="file">wim file</param>
        /// <returns>"major.minor.build.spbuild", empty when the file is missing or no WIM</returns>
        public string GetWimVersion(string file)
        {
            try
            {
                if (!File.Exists(file))
                    return string.Empty;
                using (var reader = new BinaryReader(File.OpenRead(file)))
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "MSWIM\0\0\0")
                        return string.Empty;
                    // XML resource header at 72: 7-byte size, 1 flag byte, 8-byte offset.
                    reader.BaseStream.Seek(72, SeekOrigin.Begin);
                    long size = (long)(reader.ReadUInt64() & 0x00FFFFFFFFFFFFFF);
                    long offset = reader.ReadInt64();
                    reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                    var xml = new XmlDocument();
                    xml.LoadXml(Encoding.Unicode.GetString(reader.ReadBytes((int)size)).TrimStart('\uFEFF'));
                    XmlNode version = xml.SelectSingleNode("/WIM/IMAGE[@INDEX='1']/WINDOWS/VERSION");
                    if (version == null)
                        return string.Empty;
                    return version["MAJOR"].InnerText + "." + version["MINOR"].InnerText + "." + version["BUILD"].InnerText + "." + version["SPBUILD"].InnerText;
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("GetWimVersion: " + file + ": " + ex.Message);
                return string.Empty;
            }
        }
    }
}
