/*
 * Static helpers that load an XML file into an XmlDocument and select one node from it by XPath,
 * returned either as a node or as its markup.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace Novell.Talsario.SystemUpdate.Utils
{
    public class XPathUtil
    {
        public static XmlDocument getDocument(String filename)
        {
            // Checked first so that a missing file raises FileNotFoundException naming the path.
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("File " + filename + " not found!!!");
            }

            XmlDocument document = null;
            using (XmlTextReader reader = new XmlTextReader(filename))
            {
                document = new XmlDocument();
                document.Load(reader);
            }
            return document;
        }

        public static String getNodeStringForExpression(XmlDocument document, XmlNamespaceManager nsmgr, String expression)
        {
            XmlElement xmlroot = document.DocumentElement;
            // The expression is evaluated relative to the root element, and nsmgr resolves any
            // prefixes it uses. No match returns null.
            XmlNode selectednode = xmlroot.SelectSingleNode(expression,nsmgr);

            if (selectednode == null)
                return null;

            StringWriter Buffer = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(Buffer);

            // WriteTo writes the node itself, tags included, so the string is the node's outer
            // XML.
            selectednode.WriteTo(writer);
            return Buffer.ToString();
        }


        public static XmlNode getNodeForExpression(XmlDocument document, String expression)
        {
            XmlElement xmlroot = document.DocumentElement;
            XmlNode selectedNode = xmlroot.SelectSingleNode(expression);
            return selectedNode;
        }

    }
}
