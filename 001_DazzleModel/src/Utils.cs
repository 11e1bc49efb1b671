using System.Xml;

namespace Dazzle
{
    public static class Utils
    {
        /// <summary>
        /// Appends a new element named name under parent and returns it.
        /// </summary>
        public static XmlElement AppendChild(XmlElement parent, string name)
        {
            XmlElement child = parent.OwnerDocument.CreateElement(name);
            parent.AppendChild(child);
            return child;
        }
    }
}
