// Plain stand-in for WMI (System.Management): the object, collection, class and searcher types,
// used only where the build is not on Windows. The answers come from this machine (see Wmi.cs).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        readonly List<PropertyData> items;

        internal PropertyDataCollection(IEnumerable<PropertyData> items) => this.items = items.ToList();

        public int Count => items.Count;

        /// <summary>
        /// A missing property throws ArgumentException in this stub, where System.Management throws
        /// ManagementException.
        /// </summary>
        public PropertyData this[string propertyName] =>
            items.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Not found: property " + propertyName, nameof(propertyName));

        public IEnumerator<PropertyData> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(IEnumerable<PropertyData> properties) => Properties = new PropertyDataCollection(properties);

        /// <summary>Property names are matched without regard to case, as WMI does.</summary>
        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName) => Properties[propertyName].Value;

        public PropertyDataCollection Properties { get; }

        /// <summary>
        /// Dispose does nothing in this stub; in System.Management it releases the underlying WMI
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IEnumerable<PropertyData> properties) : base(properties) { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> items) => this.items = items.ToList();

        public int Count => items.Count;

        public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementClass
    {
        readonly string className;

        /// <param name="path">A class name, optionally after a namespace: "root\cimv2:Win32_Process".</param>
        public ManagementClass(string path) => className = path.Substring(path.LastIndexOf(':') + 1).Trim();

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(Wmi.Instances(className, null));
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string query) => this.query = query;

        public ManagementObjectCollection Get() => new ManagementObjectCollection(Wmi.Query(query));

        public void Dispose() { }
    }
}
