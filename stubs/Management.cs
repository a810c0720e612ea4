// STAND-IN for System.Management (WMI), which Mono leaves unimplemented (see
// README). Only the types and members that src/ calls. Every query is answered from
// machine.txt in the current folder as it is at that moment: Win32_DiskDrive, Win32_DiskPartition,
// Win32_LogicalDisk and their two associations, MSFT_Disk, MSFT_Partition, and the BCD methods
// BcdStore.OpenStore, BcdStore.EnumerateObjects and BcdObject.GetElement over the "bcd" lines.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn;

namespace System.Management
{
    internal class ObjectGetOptions
    {
    }

    internal class ManagementBaseObject
    {
        internal string ClassName;
        internal Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, List<ManagementBaseObject>> Associations = new Dictionary<string, List<ManagementBaseObject>>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Properties.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found: " + ClassName + "." + propertyName);
                return value;
            }
        }

        internal void Associate(string assocClass, ManagementBaseObject other)
        {
            foreach (var pair in new[] { new[] { this, other }, new[] { other, this } })
            {
                if (!pair[0].Associations.ContainsKey(assocClass))
                    pair[0].Associations[assocClass] = new List<ManagementBaseObject>();
                pair[0].Associations[assocClass].Add(pair[1]);
            }
        }
    }

    internal class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    internal class ManagementObject : ManagementBaseObject
    {
        private readonly string path;

        internal ManagementObject(string className, params object[] properties)
        {
            ClassName = className;
            for (int i = 0; i + 1 < properties.Length; i += 2)
                Properties[(string)properties[i]] = properties[i + 1];
        }

        /// <summary>
        /// The scope and options are ignored and nothing is looked up here; only the path is kept,
        /// and GetElement reads the Id from it. The real class refers to the WMI object at that
        /// scope and path.
        /// </summary>
        public ManagementObject(string scopeString, string pathString, ObjectGetOptions options)
        {
            path = pathString;
        }

        /// <summary>
        /// The BCD methods; out values are written back into args.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            var machine = Machine.Load();
            switch (methodName)
            {
                // OpenStore succeeds here without reading any store file, and the store object it
                // returns carries only __RELPATH. EnumerateObjects below answers from the bcd
                // lines whichever store was opened, unlike the real BcdStore, which works on the
                // file it opened.
                case "OpenStore":
                    args[1] = new ManagementObject("BcdStore", "__RELPATH", "BcdStore.FilePath=\"" + args[0] + "\"");
                    return true;
                case "EnumerateObjects":
                    args[1] = machine.OfKind("bcd").Where(b => b.Number("Type") == Convert.ToUInt64(args[0]))
                        .Select(b => (ManagementBaseObject)new ManagementObject("BcdObject", "Id", b.Get("Id"), "Type", (uint)b.Number("Type"),
                            "__RELPATH", "BcdObject.Id=\"" + b.Get("Id") + "\",StoreFilePath=\"\"")).ToArray();
                    return true;
                case "GetElement":
                    string id = Regex.Match(path, "Id=\"([^\"]*)\"").Groups[1].Value;
                    var bcd = machine.OfKind("bcd").FirstOrDefault(b => string.Equals(b.Get("Id"), id, StringComparison.OrdinalIgnoreCase));
                    args[1] = null;
                    // 0x24000001 is the display order, the one element the machine file holds.
                    if (bcd == null || Convert.ToUInt32(args[0]) != 0x24000001 || bcd.Get("DisplayOrder") == null)
                        return false;
                    args[1] = new ManagementObject("BcdObjectListElement", "Ids", bcd.Get("DisplayOrder").Split(','));
                    return true;
            }
            throw new ManagementException("Method not found: " + methodName);
        }
    }

    internal class ManagementClass : ManagementObject
    {
        public ManagementClass(string scope, string path, ObjectGetOptions options) : base(scope, path, options)
        {
        }
    }

    internal class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) : this(@"root\CIMV2", queryString)
        {
        }

        /// <summary>
        /// The scope is ignored, so the MSFT_ storage classes and the Win32_ classes are answered
        /// from one set of objects. WMI finds a class only in the namespace given.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var objects = Build(Machine.Load());
            // Only two kinds of query are understood here. One is SELECT with equality conditions
            // joined by AND; the other is ASSOCIATORS OF with a lone AssocClass condition. Any
            // other WQL throws "Invalid query", though WMI accepts it. The selected property list
            // is ignored, so every object keeps all its properties.
            var select = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var associators = Regex.Match(query, @"^\s*ASSOCIATORS\s+OF\s+\{(\w+)\.(\w+)='([^']*)'\}\s+WHERE\s+AssocClass\s*=\s*(\w+)\s*$", RegexOptions.IgnoreCase);
            IEnumerable<ManagementBaseObject> result;
            if (select.Success)
            {
                result = objects.Where(o => o.ClassName.Equals(select.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                if (select.Groups[2].Success)
                {
                    foreach (string condition in Regex.Split(select.Groups[2].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                    {
                        var test = Regex.Match(condition, @"^\s*(\w+)\s*=\s*(?:""((?:\\.|[^""])*)""|'((?:\\.|[^'])*)'|(\S+))\s*$");
                        if (!test.Success)
                            throw new ManagementException("Invalid query: " + query);
                        string name = test.Groups[1].Value;
                        string value = Regex.Replace(test.Groups[2].Value + test.Groups[3].Value + test.Groups[4].Value, @"\\(.)", "$1");
                        result = result.Where(o => o.Properties.ContainsKey(name) && string.Equals(Convert.ToString(o.Properties[name]), value, StringComparison.OrdinalIgnoreCase)).ToList();
                    }
                }
            }
            else if (associators.Success)
            {
                var source = objects.FirstOrDefault(o => o.ClassName.Equals(associators.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                    && o.Properties.ContainsKey(associators.Groups[2].Value)
                    && string.Equals(Convert.ToString(o.Properties[associators.Groups[2].Value]), associators.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
                List<ManagementBaseObject> associated = null;
                if (source != null)
                    source.Associations.TryGetValue(associators.Groups[4].Value, out associated);
                result = associated ?? new List<ManagementBaseObject>();
            }
            else
                throw new ManagementException("Invalid query: " + query);
            return new ManagementObjectCollection(result.ToList());
        }

        /// <summary>
        /// The WMI objects that machine.txt describes.
        /// </summary>
        private static List<ManagementBaseObject> Build(Machine machine)
        {
            var objects = new List<ManagementBaseObject>();
            foreach (var disk in machine.OfKind("disk"))
            {
                ulong index = disk.Number("Index");
                var partitions = machine.PartitionsOf(index);
                var diskDrive = new ManagementObject("Win32_DiskDrive", "Index", (uint)index, "DeviceID", @"\\.\PHYSICALDRIVE" + index,
                    "Partitions", (uint)partitions.Count, "Size", disk.Number("Size"), "InterfaceType", disk.Get("InterfaceType") ?? "",
                    "MediaType", disk.Get("MediaType") ?? "", "PNPDeviceID", disk.Get("PNPDeviceID") ?? "");
                objects.Add(diskDrive);
                objects.Add(new ManagementObject("MSFT_Disk", "Number", (uint)index, "Size", disk.Number("Size")));
                foreach (var partition in partitions)
                {
                    ulong number = partition.Number("Number");
                    string letter = partition.Get("Letter");
                    var diskPartition = new ManagementObject("Win32_DiskPartition", "DeviceID", "Disk #" + index + ", Partition #" + (number - 1),
                        "DiskIndex", (uint)index, "Index", (uint)(number - 1), "Size", partition.Number("Size"));
                    diskDrive.Associate("Win32_DiskDriveToDiskPartition", diskPartition);
                    objects.Add(diskPartition);
                    objects.Add(new ManagementObject("MSFT_Partition", "DiskNumber", (uint)index, "PartitionNumber", (uint)number,
                        "Offset", partition.Number("Offset"), "Size", partition.Number("Size"), "GptType", partition.Get("GptType") ?? "",
                        "DriveLetter", string.IsNullOrEmpty(letter) ? '\0' : char.ToUpper(letter[0])));
                    if (string.IsNullOrEmpty(letter))
                        continue;
                    string drive = char.ToUpper(letter[0]) + ":";
                    bool removable = (disk.Get("MediaType") ?? "").IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0;
                    var logicalDisk = new ManagementObject("Win32_LogicalDisk", "DeviceID", drive, "Caption", drive, "Name", drive,
                        "VolumeName", partition.Get("Label") ?? "", "Size", partition.Number("Size"), "DriveType", (uint)(removable ? 2 : 3));
                    diskPartition.Associate("Win32_LogicalDiskToPartition", logicalDisk);
                    objects.Add(logicalDisk);
                }
            }
            return objects;
        }
    }

    internal class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal class ManagementObjectEnumerator : IEnumerator
        {
            private readonly List<ManagementBaseObject> items;
            private int position = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                this.items = items;
            }

            public ManagementBaseObject Current
            {
                get { return items[position]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++position < items.Count;
            }

            public void Reset()
            {
                position = -1;
            }
        }
    }
}
