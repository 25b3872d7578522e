/*
 * Loads an XML file into an XmlDocument and evaluates XPath expressions from its root element,
 * returning the first match as a node or as serialized markup.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace CertificateScheduleModule.Utilities
{
    class XPathUtil
    {
        public static XmlDocument getDocument(string filename)
        {
            // The existence check comes first, so a missing file raises FileNotFoundException
            // naming the path.
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("File " + filename + " not found!!!");
            }
            XmlDocument document = null;
            // The using block closes the reader and its file once Load has read the document.
            using (XmlTextReader textReader = new XmlTextReader(filename))
            {
                document = new XmlDocument();
                document.Load(textReader);
            }
            return document;
        }

        public static String getNodeStringForExpression(XmlDocument document, XmlNamespaceManager nsmgr, String expression)
        {
            XmlElement root = document.DocumentElement;
            XmlNode nodeForExpression = root.SelectSingleNode(expression, nsmgr);
            // No match yields null, not an empty string.
            if (nodeForExpression == null)
            {
                return null;
            }
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            // Writes the node's own markup, tag included, not just its inner text.
            nodeForExpression.WriteTo(xw);
            return sw.ToString();
        }

        public static XmlNode getNodeForExpression(XmlDocument document, String expression)
        {
            XmlElement root = document.DocumentElement;
            XmlNode nodeForExpression = root.SelectSingleNode(expression);
            return nodeForExpression;
        }
    }
}
