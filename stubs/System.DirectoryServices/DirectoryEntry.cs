// Stand-in for IIS's ADSI provider behind System.DirectoryServices, which Mono lacks (it speaks LDAP only).
// It answers an IIS:// entry's properties from the IIS 6-style MetaBase.xml beside this assembly, and has
// only the members that the setup's custom action calls.
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        private readonly XElement node;

        public DirectoryEntry(string path)
        {
            // IIS://LocalHost/W3SVC/1 stands at /LM/W3SVC/1 in the metabase.
            string location = "/LM" + path.Substring(path.IndexOf('/', "IIS://".Length));
            string metabase = Path.Combine(Path.GetDirectoryName(typeof(DirectoryEntry).Assembly.Location), "MetaBase.xml");
            this.node = XDocument.Load(metabase).Descendants()
                .FirstOrDefault(e => string.Equals((string)e.Attribute("Location"), location, StringComparison.OrdinalIgnoreCase));
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this.node); }
        }
    }

    public class PropertyCollection
    {
        private readonly XElement node;

        internal PropertyCollection(XElement node)
        {
            this.node = node;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                // A multi-valued property, such as ServerBindings, holds a value a line.
                string text = this.node == null ? null : (string)this.node.Attribute(propertyName);
                return new PropertyValueCollection(text == null ? new string[0] : text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }
    }

    public class PropertyValueCollection : CollectionBase
    {
        internal PropertyValueCollection(string[] values)
        {
            this.InnerList.AddRange(values.Select(v => v.Trim()).ToArray());
        }

        public object this[int index]
        {
            get { return this.InnerList[index]; }
        }

        public object Value
        {
            get { return this.Count == 0 ? null : this.Count == 1 ? this.InnerList[0] : this.InnerList.ToArray(); }
        }
    }
}
