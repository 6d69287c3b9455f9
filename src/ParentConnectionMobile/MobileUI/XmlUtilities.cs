using System.Xml;

namespace ParentConnectionMobile.MobileUI
{
    public static class XmlUtilities
    {
        /// <summary>
        /// The attribute's value, or null when the node has no such attribute.
        /// </summary>
        public static string GetAttributeValue(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes != null ? node.Attributes[name] : null;
            return attribute != null ? attribute.Value : null;
        }
    }
}
