/*
 * Loads XML files into an XmlDocument and runs single-node XPath queries on them, returning either
 * the matched node or its serialized markup.
 */
using System.Xml;
using System.IO;
using Novell.Talsario.Resolver;
using System.Xml.XPath;
using System.Xml.Serialization;
using Novell.Talsario.SystemUpdate.Sqlite;

namespace Novell.Talsario.SystemUpdate.Utils

{
    public class XPathUtil
    {
        public static XmlDocument getDocument(string filename)
        {
            if (!File.Exists(filename))
            {
                // Checking first means a missing file surfaces as a FileNotFoundException that
                // names the path.
                throw new FileNotFoundException("File " + filename + " not found!!!");
            }

        XmlDocument  xpathDoc = null;
            using (XmlTextReader zmdreader = new XmlTextReader(
                    filename))
            {
                // With no resolver set, external DTDs or entities referenced by the file are not
                // fetched during Load.
                zmdreader.XmlResolver = null;
                    xpathDoc = new XmlDocument();
                xpathDoc.Load(zmdreader);
            }

            return xpathDoc;
        }

        public static string getNodeStringForExpression(XmlDocument document,
                XmlNamespaceManager nsmgr, string expression)
        {
            XmlElement root = document.DocumentElement;
            XmlNode node = root.SelectSingleNode(expression, nsmgr);
            // The expression is evaluated against the root element; no match returns null rather
            // than an empty string.
            if (node == null)
            {
                return null;
            }
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
            // WriteTo writes the node's outer markup, so the result includes the matched element's
            // own tags.
            node.WriteTo(xmlTextWriter);
            return stringWriter.ToString();
        }

        public static XmlNode getNodeForExpression(XmlDocument document, string expression)
        {
            XmlElement root = document.DocumentElement;
            // Returns null when nothing matches. An absolute path such as "/ZENSettings" selects
            // the document element of that name.
            XmlNode node = root.SelectSingleNode(expression);
            return node;
        }

    }
}
