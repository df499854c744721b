/*
 * Stand-in for ISA Server's administration COM interop (Microsoft.Isa.Interop), with only the
 * types and members that FilterReg calls. The configuration lives in one plain-text file whose
 * path is in the environment variable FPC_STORE; every object reads it when it is obtained and
 * only Save writes a collection back. The file has these sections (see the README):
 *   [Server]          array = NAME of the array that contains this machine;
 *                     ref = GUID | include status, one per installed web filter
 *   [Enterprise]      filter = GUID | name | path | priority | direction | description |
 *                              vendor | version | enabled, one per web filter
 *   [Array NAME]      filter = ... as at the enterprise, one section per array
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Isa.Interop
{
    public enum FpcFilterPriority { fpcFilter_PriorityAboveNormal }

    public enum FpcFilterDirection { fpcFilter_Inbound }

    public enum FpcIncludeStatus { fpcInclude }

    public class FPCClass
    {
        private readonly Store store;
        private bool connected;

        public FPCClass()
        {
            string path = Environment.GetEnvironmentVariable("FPC_STORE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                // What COM reports when ISA Server is not installed.
                throw new COMException("Class not registered", unchecked((int)0x80040154));
            }
            store = new Store(path);
        }

        /// <summary>
        /// Null when [Server] names no array, or one that has no section.
        /// </summary>
        public FPCArray GetContainingArray()
        {
            string name = store.Values("Server", "array").FirstOrDefault();
            return store.ArrayNames().Contains(name) ? store.Array(name) : null;
        }

        public FPCServer GetContainingServer()
        {
            return new FPCServer(store);
        }

        /// <summary>
        /// The file is this machine's configuration storage, so every server name, empty or not,
        /// connects to it.
        /// </summary>
        public void ConnectToConfigurationStorageServer(string server, string alternateServer, string user,
            string domain, string password, string arg6, string arg7)
        {
            connected = true;
        }

        public void DisconnectFromConfigurationStorageServer()
        {
            connected = false;
        }

        public FPCEnterprise Enterprise
        {
            get { CheckConnected(); return new FPCEnterprise(new FPCExtensions(store, "Enterprise")); }
        }

        public FPCArrays Arrays
        {
            get
            {
                CheckConnected();
                return new FPCArrays(store.ArrayNames().Select(store.Array).ToList());
            }
        }

        private void CheckConnected()
        {
            if (!connected)
            {
                throw new COMException("Not connected to the configuration storage server", unchecked((int)0x8000FFFF));
            }
        }
    }

    public class FPCEnterprise
    {
        internal FPCEnterprise(FPCExtensions extensions) { Extensions = extensions; }

        public FPCExtensions Extensions { get; }
    }

    public class FPCArray
    {
        internal FPCArray(FPCExtensions extensions) { Extensions = extensions; }

        public FPCExtensions Extensions { get; }
    }

    public class FPCArrays : IEnumerable
    {
        private readonly List<FPCArray> arrays;

        internal FPCArrays(List<FPCArray> arrays) { this.arrays = arrays; }

        public int Count { get { return arrays.Count; } }

        public IEnumerator GetEnumerator() { return arrays.GetEnumerator(); }
    }

    public class FPCExtensions
    {
        private readonly Store store;
        private readonly string section;

        internal FPCExtensions(Store store, string section) { this.store = store; this.section = section; }

        public FPCWebFilters WebFilters
        {
            get { return new FPCWebFilters(new Entries(store, section, "filter")); }
        }
    }

    public class FPCWebFilters
    {
        private readonly Entries entries;

        internal FPCWebFilters(Entries entries) { this.entries = entries; }

        public FPCWebFilter Add(string guid, string name, string relativePath, FpcFilterPriority priority,
            FpcFilterDirection direction)
        {
            return new FPCWebFilter(entries.Add(guid, name, relativePath, priority.ToString(), direction.ToString(),
                "", "", "", false.ToString()));
        }

        public void Remove(string guid) { entries.Remove(guid); }

        public void Save(bool resetRequiredServices, bool reloadConfiguration) { entries.Save(); }
    }

    /// <summary>
    /// Its fields are the line that Save writes, so a value set before Save is stored.
    /// </summary>
    public class FPCWebFilter
    {
        private readonly string[] fields;

        internal FPCWebFilter(string[] fields) { this.fields = fields; }

        public string Description { set { fields[5] = value; } }

        public string Vendor { set { fields[6] = value; } }

        public string Version { set { fields[7] = value; } }

        public bool Enabled { set { fields[8] = value.ToString(); } }
    }

    public interface IFPCServer2
    {
        FPCRefs InstalledWebFilters { get; }
    }

    public class FPCServer : IFPCServer2
    {
        private readonly Store store;

        internal FPCServer(Store store) { this.store = store; }

        public FPCRefs InstalledWebFilters
        {
            get { return new FPCRefs(new Entries(store, "Server", "ref")); }
        }
    }

    public class FPCRefs
    {
        private readonly Entries entries;

        internal FPCRefs(Entries entries) { this.entries = entries; }

        public FPCRef Add(string guid, FpcIncludeStatus status)
        {
            entries.Add(guid, status.ToString());
            return new FPCRef();
        }

        public void RemoveSpecified(string guid) { entries.Remove(guid); }

        public void Save(bool resetRequiredServices, bool reloadConfiguration) { entries.Save(); }
    }

    public class FPCRef
    {
    }

    /// <summary>
    /// The "key = value" lines of one section, each value split at '|' into fields whose first is
    /// the GUID that identifies the entry.
    /// </summary>
    internal class Entries
    {
        private readonly Store store;
        private readonly string section;
        private readonly string key;
        private readonly List<string[]> items;

        internal Entries(Store store, string section, string key)
        {
            this.store = store;
            this.section = section;
            this.key = key;
            items = store.Values(section, key).Select(v => v.Split('|').Select(f => f.Trim()).ToArray()).ToList();
        }

        internal string[] Add(params string[] fields)
        {
            if (IndexOf(fields[0]) >= 0)
            {
                throw new COMException("Cannot create a file when that file already exists", unchecked((int)0x800700B7));
            }
            items.Add(fields);
            return fields;
        }

        internal void Remove(string guid)
        {
            int index = IndexOf(guid);
            if (index < 0)
            {
                throw new COMException("Element not found", unchecked((int)0x80070490));
            }
            items.RemoveAt(index);
        }

        internal void Save()
        {
            store.Replace(section, key, items.Select(f => string.Join(" | ", f)));
        }

        private int IndexOf(string guid)
        {
            return items.FindIndex(f => new Guid(f[0]) == new Guid(guid));
        }
    }

    internal class Store
    {
        private readonly string path;

        internal Store(string path) { this.path = path; }

        internal FPCArray Array(string name) { return new FPCArray(new FPCExtensions(this, "Array " + name)); }

        internal List<string> ArrayNames()
        {
            return File.ReadAllLines(path).Select(l => l.Trim())
                .Where(l => l.StartsWith("[Array ") && l.EndsWith("]"))
                .Select(l => l.Substring(7, l.Length - 8).Trim()).ToList();
        }

        internal List<string> Values(string section, string key)
        {
            List<string> lines = File.ReadAllLines(path).ToList();
            List<string> values = new List<string>();
            for (int i = SectionStart(lines, section) + 1; i > 0 && InSection(lines, i); i++)
            {
                if (KeyOf(lines[i]) == key)
                {
                    values.Add(lines[i].Substring(lines[i].IndexOf('=') + 1).Trim());
                }
            }
            return values;
        }

        /// <summary>
        /// Reads the file anew and puts the given values in place of the section's lines under key,
        /// so what other collections saved meanwhile stays.
        /// </summary>
        internal void Replace(string section, string key, IEnumerable<string> values)
        {
            List<string> lines = File.ReadAllLines(path).ToList();
            int start = SectionStart(lines, section);
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                start = lines.Count - 1;
            }
            for (int i = start + 1; InSection(lines, i);)
            {
                if (KeyOf(lines[i]) == key)
                {
                    lines.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
            lines.InsertRange(start + 1, values.Select(v => key + " = " + v));
            File.WriteAllLines(path, lines);
        }

        private static int SectionStart(List<string> lines, string section)
        {
            return lines.FindIndex(l => l.Trim() == "[" + section + "]");
        }

        private static bool InSection(List<string> lines, int i)
        {
            return i < lines.Count && !lines[i].Trim().StartsWith("[");
        }

        private static string KeyOf(string line)
        {
            int eq = line.IndexOf('=');
            return eq < 0 || line.Trim().StartsWith("#") ? null : line.Substring(0, eq).Trim();
        }
    }
}
