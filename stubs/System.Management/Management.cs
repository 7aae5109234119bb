// Stand-in for Windows' WMI (System.Management) on Linux: every query is answered from the file
// wmi.xml in the folder that STUB_MACHINE names. One element an instance, named after its class;
// its attributes are its properties as text, a child element a byte array in hex.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path) { }
    }

    public class ObjectQuery
    {
        internal readonly string Text;
        public ObjectQuery(string text) { Text = text; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(query.Text) { }

        // the instances of the class named after FROM
        public List<ManagementObject> Get()
        {
            var cls = query.Split(' ').SkipWhile(w => !w.Equals("FROM", StringComparison.OrdinalIgnoreCase)).ElementAt(1);
            var file = Path.Combine(Environment.GetEnvironmentVariable("STUB_MACHINE") ?? ".", "wmi.xml");
            return XDocument.Load(file).Root.Elements(cls).Select(e => new ManagementObject(e)).ToList();
        }

        public void Dispose() { }
    }

    public class ManagementObject
    {
        readonly XElement e;
        internal ManagementObject(XElement e) { this.e = e; }

        // a property the instance lacks is null
        public object this[string name]
        {
            get
            {
                var a = e.Attribute(name);
                if (a != null) return a.Value;
                var c = e.Element(name);
                if (c == null) return null;
                return c.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => Convert.ToByte(x, 16)).ToArray();
            }
        }
    }
}
