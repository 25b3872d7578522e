using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace Novell.Talsario.Registration
{
    /// <summary>
    /// A node of an ostarget's detect tree, checked on this machine by Evaluate:
    /// &lt;and&gt;, &lt;or&gt; and &lt;not&gt; combine the nodes inside them (&lt;not&gt; holds when
    /// they do not all hold); &lt;file&gt;path&lt;/file&gt; holds when the file or folder exists;
    /// &lt;osversion&gt;6.1&lt;/osversion&gt; when the OS version starts with the text;
    /// &lt;registryvalue key="HKEY_LOCAL_MACHINE\..." name="..."&gt;value&lt;/registryvalue&gt;
    /// when the value exists and, if a text is given, equals it.
    /// </summary>
    internal class DetectInfo
    {
        private static readonly Dictionary<string, DetectInfoType> ElementTypes = new Dictionary<string, DetectInfoType>
        {
            { "and", DetectInfoType.And }, { "or", DetectInfoType.Or }, { "not", DetectInfoType.Not }, { "file", DetectInfoType.File },
            { "osversion", DetectInfoType.OSVerion }, { "registryvalue", DetectInfoType.RegistryValue }
        };

        private DetectInfoType type;
        private OSTargetParser parser;
        private List<DetectInfo> children = new List<DetectInfo>();
        private string text;
        private string key;
        private string name;

        /// <summary>
        /// Reads the element the reader stands on, with the nodes inside it, and leaves the reader
        /// on its end.
        /// </summary>
        protected DetectInfo(DetectInfoType type, XmlTextReader reader, OSTargetParser parser)
        {
            this.type = type;
            this.parser = parser;
            key = reader.GetAttribute("key");
            name = reader.GetAttribute("name");
            if (reader.IsEmptyElement)
            {
                return;
            }
            while (reader.Read() && reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    DetectInfoType childType;
                    if (!ElementTypes.TryGetValue(reader.LocalName.ToLowerInvariant(), out childType))
                    {
                        throw new XmlException("Unknown detect element " + reader.LocalName);
                    }
                    children.Add(new DetectInfo(childType, reader, parser));
                }
                else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                {
                    text = reader.Value.Trim();
                }
            }
        }

        public bool Evaluate()
        {
            switch (type)
            {
                case DetectInfoType.Or:
                    return children.Exists(child => child.Evaluate());
                case DetectInfoType.Not:
                    return !children.TrueForAll(child => child.Evaluate());
                case DetectInfoType.File:
                    return File.Exists(text) || Directory.Exists(text);
                case DetectInfoType.OSVerion:
                    return parser.OSVersion != null && parser.OSVersion.StartsWith(text);
                case DetectInfoType.RegistryValue:
                    object value = Registry.GetValue(key, name, null);
                    return value != null && (text == null || text.Equals(value.ToString()));
                default:
                    return children.TrueForAll(child => child.Evaluate());
            }
        }
    }

    /// <summary>
    /// The &lt;detect&gt; element of an ostarget: holds when all nodes inside it hold.
    /// </summary>
    internal class RootDetectInfo : DetectInfo
    {
        public RootDetectInfo(XmlTextReader reader, OSTargetParser parser)
            : base(DetectInfoType.Root, reader, parser)
        {
        }
    }
}
