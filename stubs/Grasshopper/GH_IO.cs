// Stand-in for Grasshopper's GH_IO serialization: one in-memory archive of named string and
// integer items, which can be saved to and read from a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string name, string value);
        void SetInt32(string name, int value);
    }

    public interface GH_IReader
    {
        string GetString(string name);
        int GetInt32(string name);
        bool ItemExists(string name);
    }

    public class GH_Archive : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public void SetString(string name, string value) => _items[name] = value;
        public void SetInt32(string name, int value) => _items[name] = value;
        public bool ItemExists(string name) => _items.ContainsKey(name);

        public string GetString(string name) => _items.TryGetValue(name, out var v) ? (string)v : throw new KeyNotFoundException(name);
        public int GetInt32(string name) => _items.TryGetValue(name, out var v) ? (int)v : throw new KeyNotFoundException(name);

        /// <summary>Each line is name, kind (s or i) and value, tab separated, strings in Base64.</summary>
        public void WriteToFile(string path)
        {
            // Writes plain tab-separated text in this stub, unlike Grasshopper's own archive,
            // which saves to XML or binary files.
            var sb = new StringBuilder();
            foreach (var item in _items)
            {
                var kind = item.Value is int ? "i" : "s";
                var text = item.Value is int i ? i.ToString() : Convert.ToBase64String(Encoding.UTF8.GetBytes((string)item.Value ?? ""));
                sb.Append(item.Key).Append('\t').Append(kind).Append('\t').Append(text).Append('\n');
            }
            File.WriteAllText(path, sb.ToString());
        }

        public static GH_Archive ReadFromFile(string path)
        {
            var archive = new GH_Archive();
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split('\t');
                if (parts.Length != 3) continue;
                if (parts[1] == "i") archive.SetInt32(parts[0], int.Parse(parts[2]));
                else archive.SetString(parts[0], Encoding.UTF8.GetString(Convert.FromBase64String(parts[2])));
            }
            return archive;
        }
    }
}
