// STAND-IN: the stand-in machine of the stand-in host (see README).
// Reads and writes machine.txt in the current folder: one object a line, "kind Key=Value ...",
// values with spaces in double quotes, '#' starting a comment line. Both the WMI stand-in and
// diskpart.exe compile this file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StandIn
{
    internal class MachineObject
    {
        public string Kind;
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The line as it was, kept for a comment.
        /// </summary>
        public string Comment;

        public string Get(string key)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : null;
        }

        public ulong Number(string key)
        {
            string value = Get(key) ?? "0";
            return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt64(value.Substring(2), 16) : ulong.Parse(value);
        }
    }

    internal class Machine
    {
        public const string FileName = "machine.txt";
        public List<MachineObject> Objects = new List<MachineObject>();

        public static Machine Load()
        {
            var machine = new Machine();
            foreach (string raw in File.ReadAllLines(FileName))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                    continue;
                var item = new MachineObject();
                if (line.StartsWith("#"))
                    item.Comment = line;
                else
                    Parse(line, item);
                machine.Objects.Add(item);
            }
            return machine;
        }

        private static void Parse(string line, MachineObject item)
        {
            int i = 0;
            item.Kind = Word(line, ref i);
            while (i < line.Length)
            {
                string pair = Word(line, ref i);
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    item.Values[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
        }

        /// <summary>
        /// Next word from i: up to a space outside double quotes, the quotes dropped.
        /// </summary>
        internal static string Word(string line, ref int i)
        {
            var word = new StringBuilder();
            bool quoted = false;
            while (i < line.Length && line[i] == ' ')
                i++;
            for (; i < line.Length && (quoted || line[i] != ' '); i++)
            {
                if (line[i] == '"')
                    quoted = !quoted;
                else
                    word.Append(line[i]);
            }
            return word.ToString();
        }

        public void Save()
        {
            var lines = Objects.Select(o => o.Comment ?? o.Kind + string.Concat(o.Values.Select(v => " " + v.Key + "=" + (v.Value.Contains(" ") || v.Value.Length == 0 ? "\"" + v.Value + "\"" : v.Value))));
            File.WriteAllLines(FileName, lines);
        }

        public IEnumerable<MachineObject> OfKind(string kind)
        {
            return Objects.Where(o => string.Equals(o.Kind, kind, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The disk's partitions in the order of their numbers.
        /// </summary>
        public List<MachineObject> PartitionsOf(ulong disk)
        {
            return OfKind("partition").Where(p => p.Number("Disk") == disk).OrderBy(p => p.Number("Number")).ToList();
        }
    }
}
