using System.Management;

namespace utilities
{
    public enum BCDObjectType : uint
    {
        /// <summary>
        /// The firmware boot manager, {fwbootmgr}.
        /// </summary>
        Bootmgr = 0x10100001,
        FirmwareApplication = 0x101FFFFF
    }

    /// <summary>
    /// A BCD object of a store, read through WMI root\WMI BcdObject.
    /// </summary>
    public class BcdObject
    {
        private readonly string path;
        public string Id;

        internal BcdObject(ManagementBaseObject bcdObject)
        {
            Id = (string)bcdObject["Id"];
            path = bcdObject["__RELPATH"].ToString();
        }

        /// <summary>
        /// Read an object list element, such as the display order
        /// </summary>
        /// <param name="type">element type</param>
        /// <returns>the element's ids, comma separated; null when the object lacks the element</returns>
        public string GetElement(uint type)
        {
            var args = new object[] { type, null };
            if (!(bool)new ManagementObject(WmiBcdstore.Scope, path, null).InvokeMethod("GetElement", args) || args[1] == null)
                return null;
            return string.Join(",", (string[])((ManagementBaseObject)args[1])["Ids"]);
        }
    }

    /// <summary>
    /// A BCD store opened through WMI root\WMI BcdStore.
    /// </summary>
    public class WmiBcdstore
    {
        internal const string Scope = @"root\WMI";
        private readonly ManagementObject store;

        /// <param name="file">store file, "" for the system store</param>
        public WmiBcdstore(string file)
        {
            var args = new object[] { file, null };
            new ManagementClass(Scope, "BcdStore", null).InvokeMethod("OpenStore", args);
            store = new ManagementObject(Scope, ((ManagementBaseObject)args[1])["__RELPATH"].ToString(), null);
        }

        /// <summary>
        /// List the store's objects of one type
        /// </summary>
        public BcdObject[] EnumerateObjects(BCDObjectType type)
        {
            var args = new object[] { (uint)type, null };
            store.InvokeMethod("EnumerateObjects", args);
            var objects = (ManagementBaseObject[])args[1] ?? new ManagementBaseObject[0];
            var result = new BcdObject[objects.Length];
            for (int i = 0; i < objects.Length; i++)
                result[i] = new BcdObject(objects[i]);
            return result;
        }
    }
}
