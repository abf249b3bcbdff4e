using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace XmlSign.Console
{
    /// <summary>
    /// A plain list of nodes, used for the namespace and xml:* attributes that are carried from one
    /// element onto another before canonicalization.
    /// </summary>
    internal class CanonicalXmlNodeList : XmlNodeList
    {
        private readonly List<XmlNode> _nodes = new List<XmlNode>();

        public override int Count => _nodes.Count;

        public override XmlNode Item(int index)
        {
            return _nodes[index];
        }

        public override IEnumerator GetEnumerator()
        {
            return _nodes.GetEnumerator();
        }

        public void Add(XmlNode node)
        {
            _nodes.Add(node);
        }
    }
}
