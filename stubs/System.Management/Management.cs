// Stand-in for Windows' WMI (System.Management) off Windows: see README.
// A class's instances are the lines of "<class name>.txt" in the working directory: the first line
// names the properties, tab-separated, and each further line is one instance with their values.
// An empty value is a property the instance lacks (null). No file, no instance.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string _path;

        public ManagementClass(string path)
        {
            _path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            var instances = new ManagementObjectCollection();
            string file = _path + ".txt";
            if (!File.Exists(file))
            {
                return instances;
            }
            string[] lines = File.ReadAllLines(file);
            string[] names = lines.FirstOrDefault()?.Split('\t') ?? new string[0];
            foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
            {
                string[] values = line.Split('\t');
                var properties = new PropertyDataCollection();
                for (int i = 0; i < names.Length; i++)
                {
                    string value = i < values.Length && values[i].Length > 0 ? values[i] : null;
                    properties.Add(new PropertyData(names[i], value));
                }
                instances.Add(new ManagementObject(properties));
            }
            return instances;
        }

        /// <summary>
        /// Nothing to release: the instances are read from the file at once.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : Collection<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        public PropertyDataCollection Properties { get; }

        public ManagementObject(PropertyDataCollection properties)
        {
            Properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            return Properties[propertyName].Value;
        }
    }

    public class PropertyDataCollection : Collection<PropertyData>
    {
        /// <summary>
        /// A property the instance lacks reads as null.
        /// </summary>
        public PropertyData this[string propertyName]
        {
            get { return this.FirstOrDefault(p => p.Name == propertyName) ?? new PropertyData(propertyName, null); }
        }
    }

    public class PropertyData
    {
        public string Name { get; }
        public object Value { get; }

        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
