// STAND-IN for Windows PE's diskpart.exe (see README).
// "diskpart.exe /s script" carries out the script's lines on machine.txt in the current folder and
// stops at the first line it cannot carry out, with exit code 1. File content is never touched.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StandIn
{
    internal static class DiskPart
    {
        private const ulong MB = 1024 * 1024;
        private static Machine machine;
        private static MachineObject disk;
        private static MachineObject partition;

        private static int Main(string[] args)
        {
            if (args.Length != 2 || !args[0].Equals("/s", StringComparison.OrdinalIgnoreCase) || !File.Exists(args[1]))
            {
                Console.Error.WriteLine("Usage: diskpart /s script");
                return 1;
            }
            machine = Machine.Load();
            try
            {
                foreach (string line in File.ReadAllLines(args[1]))
                {
                    var words = new List<string>();
                    for (int i = 0; i < line.Length;)
                        words.Add(Machine.Word(line, ref i));
                    words.RemoveAll(w => w.Length == 0);
                    if (words.Count == 0)
                        continue;
                    Console.WriteLine("DISKPART> " + line.Trim());
                    if (!Run(words.Select(w => w.ToLowerInvariant()).ToList(), words))
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("DiskPart has encountered an error: " + ex.Message);
                machine.Save();
                return 1;
            }
            machine.Save();
            return 0;
        }

        /// <summary>
        /// One command; false for exit. An exception stops the script with an error.
        /// </summary>
        private static bool Run(List<string> words, List<string> original)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < original.Count; i++)
            {
                int eq = original[i].IndexOf('=');
                if (eq > 0)
                    options[original[i].Substring(0, eq)] = original[i].Substring(eq + 1);
            }
            string what = words.Count > 1 ? words[1] : "";
            switch (words[0])
            {
                case "exit":
                    return false;
                case "select":
                case "sel":
                    string target = words[2].TrimEnd(':').ToUpperInvariant();
                    if (what == "disk")
                    {
                        disk = Single(machine.OfKind("disk").Where(d => d.Get("Index") == target), "disk " + target);
                        partition = null;
                    }
                    else if (what == "vol" || what == "volume")
                    {
                        partition = Single(machine.OfKind("partition").Where(p => string.Equals(p.Get("Letter"), target, StringComparison.OrdinalIgnoreCase)), "volume " + target);
                        disk = Single(machine.OfKind("disk").Where(d => d.Number("Index") == partition.Number("Disk")), "disk of volume " + target);
                    }
                    else if (what == "partition" || what == "part")
                        partition = Single(machine.PartitionsOf(Selected(disk, "disk").Number("Index")).Where(p => p.Get("Number") == target), "partition " + target);
                    else
                        throw new InvalidOperationException("Unknown object: " + what);
                    return true;
                case "create":
                    Create(words.Count > 2 ? words[2] : "", options);
                    return true;
                case "delete":
                    // Removes any selected partition. Real diskpart refuses to delete partitions
                    // other than known data partitions unless override is given, a check this stub
                    // never makes.
                    machine.Objects.Remove(Selected(partition, what));
                    partition = null;
                    return true;
                case "format":
                    Selected(partition, "volume").Values["FileSystem"] = options["fs"].ToUpperInvariant();
                    partition.Values["Label"] = options.ContainsKey("label") ? options["label"] : "";
                    return true;
                case "assign":
                    string letter = options["letter"].ToUpperInvariant();
                    if (machine.OfKind("partition").Any(p => p != partition && string.Equals(p.Get("Letter"), letter, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException("The drive letter " + letter + " is in use.");
                    Selected(partition, "volume").Values["Letter"] = letter;
                    return true;
                case "shrink":
                    // When desired is given, minimum is ignored. Real diskpart shrinks by desired
                    // where it can and otherwise by as much as it can down to minimum, bounded by
                    // the volume's reclaimable space, which this stub never looks at.
                    ulong bytes = ulong.Parse(options.ContainsKey("desired") ? options["desired"] : options["minimum"]) * MB;
                    if (bytes >= Selected(partition, "volume").Number("Size"))
                        throw new InvalidOperationException("There is not enough space to shrink by " + bytes + " bytes.");
                    partition.Values["Size"] = (partition.Number("Size") - bytes).ToString();
                    return true;
                case "set":
                    Selected(partition, "partition").Values["GptType"] = "{" + options["id"].Trim('{', '}').ToLowerInvariant() + "}";
                    return true;
                case "gpt":
                    // gpt attributes= only checks that a partition is selected and records
                    // nothing. Real diskpart sets the partition's GPT attribute bits, so the
                    // protection that CreateRecoveryPartition asks for leaves no trace in
                    // machine.txt.
                    Selected(partition, "partition");
                    return true;
            }
            throw new InvalidOperationException("Unknown command: " + words[0]);
        }

        /// <summary>
        /// A new partition in the selected disk's free space: the first gap that fits, or the largest
        /// one without size=; numbered after the disk's last.
        /// </summary>
        private static void Create(string what, Dictionary<string, string> options)
        {
            ulong index = Selected(disk, "disk").Number("Index");
            var partitions = machine.PartitionsOf(index);
            var gaps = new List<ulong[]>();
            ulong start = MB;
            foreach (var p in partitions.OrderBy(p => p.Number("Offset")))
            {
                if (p.Number("Offset") > start)
                    gaps.Add(new[] { start, p.Number("Offset") - start });
                start = Math.Max(start, p.Number("Offset") + p.Number("Size"));
            }
            if (disk.Number("Size") > start)
                gaps.Add(new[] { start, disk.Number("Size") - start });
            ulong size = options.ContainsKey("size") ? ulong.Parse(options["size"]) * MB : 0;
            var gap = size > 0 ? gaps.FirstOrDefault(g => g[1] >= size) : gaps.OrderByDescending(g => g[1]).FirstOrDefault();
            if (gap == null)
                throw new InvalidOperationException("There is not enough usable free space on the disk.");
            string type = what == "msr" ? "e3c9e316-0b5c-4db8-817d-f92df00215ae" : options.ContainsKey("id") ? options["id"] : "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";
            partition = new MachineObject { Kind = "partition" };
            partition.Values["Disk"] = index.ToString();
            partition.Values["Number"] = (partitions.Count == 0 ? 1 : partitions.Max(p => p.Number("Number")) + 1).ToString();
            partition.Values["Offset"] = gap[0].ToString();
            partition.Values["Size"] = (size > 0 ? size : gap[1]).ToString();
            partition.Values["GptType"] = "{" + type.Trim('{', '}').ToLowerInvariant() + "}";
            machine.Objects.Add(partition);
        }

        private static MachineObject Selected(MachineObject selected, string what)
        {
            if (selected == null)
                throw new InvalidOperationException("There is no " + what + " selected.");
            return selected;
        }

        private static MachineObject Single(IEnumerable<MachineObject> found, string what)
        {
            return Selected(found.FirstOrDefault(), what);
        }
    }
}
