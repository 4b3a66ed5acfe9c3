using System;
using System.Xml;

namespace Configuration
{
    public class Config
    {
        private XmlDocument doc = new XmlDocument();

        /// <summary>
        /// Returns false when the file is missing or is not well-formed XML.
        /// </summary>
        public bool load(String path)
        {
            try
            {
                using (System.IO.FileStream stream = System.IO.File.OpenRead(path))
                {
                    doc.Load(stream);
                }
                return true;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Follows the element names from the root, e.g. { "ResImageMaker", "Res", "FirstDisk" }.
        /// Returns "" when an element or the attribute is missing.
        /// </summary>
        public String getConfigAttributeValue(String attribute, String[] elements)
        {
            XmlNode node = doc;
            foreach (String name in elements)
            {
                node = node[name];
                if (node == null)
                {
                    return "";
                }
            }

            XmlAttribute attr = node.Attributes[attribute];
            return attr == null ? "" : attr.Value;
        }
    }
}
