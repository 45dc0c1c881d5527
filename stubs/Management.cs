// Stand-in for WMI (System.Management), a Windows service these machines lack. It answers the three
// WQL queries that SystemInfo makes from this machine's own files: Win32_OperatingSystem from
// /etc/os-release, Win32_PhysicalMemory from /proc/meminfo, Win32_PageFileSetting from /proc/swaps.
// A class it does not know gives no rows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectSearcher(string scope, string query)
            : this(query)
        {
        }

        public IEnumerable<ManagementObject> Get()
        {
            Match match = Regex.Match(query, @"^\s*SELECT\s+(\w+)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ArgumentException("Unsupported query: " + query);
            string property = match.Groups[1].Value;
            foreach (object value in Rows(match.Groups[2].Value.ToLowerInvariant()))
            {
                yield return new ManagementObject(property, value);
            }
        }

        private static IEnumerable<object> Rows(string className)
        {
            switch (className)
            {
                case "win32_operatingsystem":
                    string prettyName = File.ReadAllLines("/etc/os-release")
                        .First(line => line.StartsWith("PRETTY_NAME="))
                        .Substring("PRETTY_NAME=".Length).Trim('"');
                    return new object[] { prettyName };
                case "win32_physicalmemory":
                    // MemTotal is given in KiB.
                    string memTotal = File.ReadAllLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
                    return new object[] { ulong.Parse(Regex.Match(memTotal, @"\d+").Value) * 1024 };
                case "win32_pagefilesetting":
                    // One row per swap area after the header line; its size is given in KiB, WMI's in MB.
                    return File.ReadAllLines("/proc/swaps").Skip(1).Where(line => line.Trim().Length > 0)
                        .Select(line => (object)(uint)(ulong.Parse(Regex.Split(line.Trim(), @"\s+")[2]) / 1024));
                default:
                    return new object[0];
            }
        }
    }

    public class ManagementObject
    {
        public ManagementObject(string property, object value)
        {
            Properties = new PropertyDataCollection();
            Properties.Add(property, new PropertyData { Value = value });
        }

        public PropertyDataCollection Properties { get; private set; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }
    }

    public class PropertyDataCollection : Dictionary<string, PropertyData>
    {
        public PropertyDataCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }
}
