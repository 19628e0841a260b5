// Stand-in for System.Management (Windows' WMI), which no package serves on Linux.
// A query "SELECT * FROM <Class>" lists the objects read from <Class>.txt in the working
// directory: one object a line, its properties tab-separated as Name=Value. No file: no objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            className = queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
        }

        public List<ManagementObject> Get()
        {
            string file = className + ".txt";

            if (!File.Exists(file))
            {
                return new List<ManagementObject>();
            }

            return File.ReadAllLines(file)
                .Where(line => line.Trim().Length > 0)
                .Select(line => new ManagementObject(line.Split('\t').Select(p => p.Split('=', 2))
                    .Select(p => new PropertyData { Name = p[0], Value = p.Length > 1 ? p[1] : null }).ToList()))
                .ToList();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        public ManagementObject(List<PropertyData> properties)
        {
            Properties = properties;
        }

        public List<PropertyData> Properties { get; }

        public object GetPropertyValue(string propertyName)
        {
            return Properties.FirstOrDefault(p => p.Name == propertyName)?.Value;
        }
    }

    public class PropertyData
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
