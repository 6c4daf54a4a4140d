// Stand-in for System.Management (WMI), for machines without Windows and its WMI service. It has
// only the members the program calls. The hosts' WMI data is the file wmi.xml beside the running
// program, read afresh on every call:
//   <Wmi><Scope Path="..."><Query Text="..."><Object Name="value" .../></Query></Scope></Wmi>
// A Scope without Path is the local machine. Paths and query texts are matched exactly, never
// parsed. No file or no matching Scope: the host can't be reached and Connect (or a local Get)
// throws. No matching Query: an empty collection. Whole numbers read back as uint (ulong past its
// range), anything else as string, a missing property as null.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementScope
    {
        internal string Path { get; }

        public ManagementScope(string path)
        {
            Path = path;
        }

        public void Connect()
        {
            WmiData.FindScope(Path);
        }
    }

    public class ObjectQuery
    {
        internal string Text { get; }

        public ObjectQuery(string query)
        {
            Text = query;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scopePath;

        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            scopePath = scope.Path;
            this.query = query.Text;
        }

        public ManagementObjectCollection Get()
        {
            XElement match = WmiData.FindScope(scopePath).Elements("Query").FirstOrDefault(q => (string)q.Attribute("Text") == query);
            return new ManagementObjectCollection(match?.Elements("Object").Select(o => new ManagementObject(o)).ToList() ?? new List<ManagementObject>());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly XElement element;

        internal ManagementBaseObject(XElement element)
        {
            this.element = element;
        }

        public object this[string propertyName]
        {
            get
            {
                string value = (string)element.Attribute(propertyName);
                if (value == null) return null;
                if (uint.TryParse(value, out uint small)) return small;
                if (ulong.TryParse(value, out ulong large)) return large;
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XElement element) : base(element)
        {
        }
    }

    internal static class WmiData
    {
        /// <summary>
        /// The Scope element for a path (null is the local machine); throws as for a host whose
        /// WMI can't be reached when there is none.
        /// </summary>
        internal static XElement FindScope(string path)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.xml");
            XElement scope = File.Exists(file)
                ? XDocument.Load(file).Root?.Elements("Scope").FirstOrDefault(s => (string)s.Attribute("Path") == path)
                : null;
            if (scope == null) throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
            return scope;
        }
    }
}
