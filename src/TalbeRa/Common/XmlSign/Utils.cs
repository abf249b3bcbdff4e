using System.Linq;
using System.Xml;

namespace XmlSign.Console
{
    internal static class Utils
    {
        /// <summary>
        /// The namespace declarations (xmlns, xmlns:p) and xml:* attributes in scope at the
        /// element: its own and its ancestors', the nearest one winning where names repeat.
        /// </summary>
        public static CanonicalXmlNodeList GetPropagatedAttributes(XmlElement element)
        {
            var result = new CanonicalXmlNodeList();
            for (XmlNode node = element; node is XmlElement current; node = node.ParentNode)
            {
                foreach (XmlAttribute attribute in current.Attributes)
                {
                    bool propagated = attribute.Prefix == "xmlns" || attribute.Prefix == "xml" ||
                        (attribute.Prefix.Length == 0 && attribute.LocalName == "xmlns");
                    if (propagated && !result.Cast<XmlAttribute>().Any(item => item.Name == attribute.Name))
                    {
                        result.Add(attribute);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the attributes onto the element unless it declares them itself; an element
        /// without a prefix keeps its own default namespace.
        /// </summary>
        public static void AddNamespaces(XmlElement element, CanonicalXmlNodeList namespaces)
        {
            foreach (XmlAttribute attribute in namespaces)
            {
                if (element.HasAttribute(attribute.Name) || (attribute.Name == "xmlns" && element.Prefix.Length == 0))
                {
                    continue;
                }
                XmlAttribute copy = element.OwnerDocument.CreateAttribute(attribute.Name);
                copy.Value = attribute.Value;
                element.SetAttributeNode(copy);
            }
        }
    }
}
