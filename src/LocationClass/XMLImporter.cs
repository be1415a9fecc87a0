using System.Collections.Generic;
using System.Xml;

namespace torneTec.EIF
{
    /// <summary>
    /// Reads values and sub nodes of xml nodes
    /// </summary>
    public class XMLImporter
    {
        /// <summary>
        /// Where a value of a xml node is read from
        /// </summary>
        public enum XMLNodeImportType {
            /// <summary>
            /// Attribute of the node
            /// </summary>
            Attribute
        }
        /// <summary>
        /// Value to read from a xml node
        /// </summary>
        public class XMLImportSchema {
            /// <summary>
            /// Name of the value
            /// </summary>
            public string Name = "";
            /// <summary>
            /// Where the value is read from
            /// </summary>
            public XMLNodeImportType Type = XMLNodeImportType.Attribute;
            /// <summary>
            /// Create value to read
            /// </summary>
            /// <param name="name">name of the value</param>
            /// <param name="type">where the value is read from</param>
            public XMLImportSchema(string name, XMLNodeImportType type) {
                Name = name;
                Type = type;
            }
        }

        /// <summary>
        /// Read the values of a xml node
        /// </summary>
        /// <param name="node">xml node</param>
        /// <param name="schema">values to read</param>
        /// <returns>values of the node by name, an empty list where the node has none</returns>
        public static Dictionary<string, List<string>> GetXMLContent(XmlNode node, XMLImportSchema[] schema) {
            // There is one entry per schema item, so callers can index every name without checking
            // for the key.
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            foreach (XMLImportSchema item in schema)
            {
                List<string> values = new List<string>();
                // Only attributes are read, and node must have an attribute collection, as
                // elements do. A missing attribute leaves the list empty instead of failing.
                if (XMLNodeImportType.Attribute == item.Type && null != node.Attributes[item.Name])
                {
                    values.Add(node.Attributes[item.Name].Value);
                }
                // Throws ArgumentException if two schema items share a name, so names must be
                // distinct.
                result.Add(item.Name, values);
            }
            return result;
        }
        /// <summary>
        /// Read the sub nodes of a xml node
        /// </summary>
        /// <param name="node">xml node</param>
        /// <param name="names">names of the sub nodes</param>
        /// <returns>child elements of the node by name</returns>
        public static Dictionary<string, XmlNodeList> GetXMLNodes(XmlNode node, string[] names) {
            Dictionary<string, XmlNodeList> result = new Dictionary<string, XmlNodeList>();
            foreach (string name in names)
            {
                // The name is evaluated as XPath relative to node, so a plain name selects child
                // elements of that name. No match gives an empty list, and repeated names throw as
                // above.
                result.Add(name, node.SelectNodes(name));
            }
            return result;
        }
    }
}
