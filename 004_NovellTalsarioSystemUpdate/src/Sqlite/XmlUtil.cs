using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	/// <summary>
	/// This class contains utility methods for Serialize/Deserialize.
	/// </summary>
	public class XmlUtil
	{
		/// <summary>
		/// Serializers are cached because building an XmlSerializer is costly. Keys are built from
		/// Type.FullName, so types with the same simple name in different namespaces get separate
		/// entries.
		/// </summary>
		private static Hashtable serializerTable = new Hashtable();

		public static void SerializeXMLObjectToFile(object xmlObject, Type type, string path)
		{
			SerializeXMLObjectToFile(xmlObject, type, null, path);
		}

		public static void SerializeXMLObjectToFile(object xmlObject, Type type, Type[] extraTypes, string path)
		{
			try
			{
				if(xmlObject != null)
				{
					XmlSerializer xml = GetSerializerForType(type, extraTypes);

					using(FileStream fs = new FileStream(path, FileMode.Create))
					{
						xml.Serialize(fs, xmlObject);
					}
				}
			}
			catch(Exception ex)
			{
				// "throw ex" resets the stack trace to this line.
				throw ex;
			}
		}

		public static string SerializeXMLObject(Object xmlObject, XmlSerializer xml)
		{
			string resultText = null;

			if(xmlObject != null && xml != null)
			{
				TextWriter tw = new StringWriter();
				
				// Serialize
				xml.Serialize(tw, xmlObject);
				tw.Close(); 

				resultText = tw.ToString();
			}
                
			return resultText;
		}

		public static string SerializeXMLObject(Object xmlObject, Type type)
		{
			string resultText = SerializeXMLObject(xmlObject, GetSerializerForType(type));

			return resultText;
		}

		public static XmlElement SerializeXMLObjectToElement(Object xmlObject, XmlSerializer xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;

			string text = SerializeXMLObject(xmlObject, xml);

			// Text is null when the object or serializer is null, and StringReader then throws
			// ArgumentNullException.
			doc.Load(new StringReader(text));

			XmlElement resultElement = doc.DocumentElement;

			return resultElement;
		}

		public static XmlElement SerializeXMLObjectToElement(Object xmlObject, Type type)
		{
			XmlElement resultElement = SerializeXMLObjectToElement(xmlObject, GetSerializerForType(type));

			return resultElement;
		}

		public static object DeSerializeXML(object xmlData, Type type, string rootElementName, string rootNamespace)
		{
			object retObject = null;
			XmlRootAttribute xRoot = new XmlRootAttribute(rootElementName);
			xRoot.Namespace = rootNamespace;

			// create an instance of the XmlSerializer class;
			// specify the type of object to be deserialized
			try
			{
				XmlSerializer xml = GetSerializerForType(type, null, xRoot);
				// If deserializing with the given root name and namespace fails, the data is tried
				// again with the type's default root.
				retObject = DeSerializeXML(xmlData, type, xml);
			}
			catch(Exception)
			{
				retObject = DeSerializeXML(xmlData, type);
			}

			return retObject;
		}

		public static object DeSerializeXML(object xmlData, Type type)
		{
			return DeSerializeXML(xmlData, type, GetSerializerForType(type));
		}

		/// <summary>
		/// Returns an Object of Type type which is a deserialized version of xmlData. xmlData 
		/// must either be an XmlNode or a String.
		/// </summary>
		/// <param name="xmlData">XmlNode object or a String containing the XML data to be 
		/// deserialized.</param>
		/// <param name="type">The type of object returned.</param>
		/// <returns>An object of type Type.</returns>
		public static object DeSerializeXML(object xmlData, Type type, XmlSerializer xml)
		{
			object retObject = null;
			// create an instance of the XmlSerializer class;
			// specify the type of object to be deserialized
			if(xmlData != null && xml != null)
			{
				// Any other kind of xmlData leaves the result null.
				if(xmlData is XmlNode)
				{
					XmlNodeReader xmlReader = new XmlNodeReader((XmlNode)xmlData);
					
					// call the Deserialize method and cast to the object type
					retObject = xml.Deserialize(xmlReader);
					
					// close all streams
					xmlReader.Close();									
				}
				else if(xmlData is string)
				{									
					StringReader sr = new StringReader((string)xmlData);
					
					// call the Deserialize method and cast to the object type
					retObject = xml.Deserialize(sr);
					
					// close all streams
					sr.Close();									
				}
			}

			return retObject;
		}

		public static object DeSerializeXmlFromFile(Type type, string path)
		{
			return DeSerializeXmlFromFile(type, GetSerializerForType(type), path);
		}

		public static object DeSerializeXmlFromFile(Type type, Type[] types, string path)
		{
			return DeSerializeXmlFromFile(type, GetSerializerForType(type, types), path);
		}

		public static object DeSerializeXmlFromFile(Type type, XmlSerializer xml, string path)
		{
			object retObject;

			if(xml != null)
			{
				// FileStream is closed by the using block even if deserialization throws.
				using (FileStream fileStream = File.OpenRead(@path))
				{
					// Call the Deserialize method and cast to the object type 
					retObject = xml.Deserialize(fileStream);
				}
			}
			else
			{
				return null;
			}

			return retObject;
		}

		public static XmlSerializer GetSerializerForType(Type type) 
		{
			if(type == null) { return null; }

			XmlSerializer retSerializer = null;
			string serializeKey = type.FullName;

			// The lookup and the store hold the lock separately, so two threads may both build a
			// serializer; the last one stored is kept.
			lock(serializerTable) {
				retSerializer = (XmlSerializer) serializerTable[serializeKey];
			}

			if(retSerializer == null)
			{
				retSerializer = new XmlSerializer(type);
				lock(serializerTable) {
					serializerTable[serializeKey] = retSerializer;
				}
			}

			return retSerializer;
		}

		public static XmlSerializer GetSerializerForType(Type type, Type[] types) 
		{
			if(types == null) { return GetSerializerForType(type); }

			XmlSerializer retSerializer = null;
			string serializeKey = type.FullName;

			foreach(Type extraType in types)
			{
				serializeKey += "_" + extraType.FullName;
			}

			lock(serializerTable) {
				retSerializer = (XmlSerializer) serializerTable[serializeKey];
			}

			if(retSerializer == null)
			{
				retSerializer = new XmlSerializer(type, types);
				lock(serializerTable) {
					serializerTable[serializeKey] = retSerializer;
				}
			}

			return retSerializer;
		}


		public static XmlSerializer GetSerializerForType(Type type, string defaultNamespace) 
		{
			if(defaultNamespace == null) { return GetSerializerForType(type); }

			XmlSerializer retSerializer = null;
			string serializeKey = type.FullName + "_" + defaultNamespace;

			lock(serializerTable) {
				retSerializer = (XmlSerializer) serializerTable[serializeKey];
			}

			if(retSerializer == null)
			{
				retSerializer = new XmlSerializer(type, defaultNamespace);
				lock(serializerTable) {
					serializerTable[serializeKey] = retSerializer;
				}
			}

			return retSerializer;
		}

		public static XmlSerializer GetSerializerForType(Type type, XmlAttributeOverrides overrides, Type[] extraTypes, XmlRootAttribute root, string defaultNamespace) 
		{
			XmlSerializer retSerializer = null;
			string serializeKey = type.FullName;

			if(extraTypes != null)
			{
				foreach(Type extraType in extraTypes)
				{
					serializeKey += "_" + extraType.FullName;
				}
			}
			if(root != null)
			{
				// Both the root's ElementName and Namespace go into the key.
				serializeKey += "_" + root.ElementName + "_" + root.Namespace;
			}
			if(defaultNamespace != null)
			{
				serializeKey += "_" + defaultNamespace;
			}

			lock(serializerTable) {
				retSerializer = (XmlSerializer) serializerTable[serializeKey];
			}

			if(retSerializer == null)
			{
				// Without a root, the type's own root is used.
				retSerializer = new XmlSerializer(type, overrides, extraTypes, root, defaultNamespace);

				lock(serializerTable) {
					serializerTable[serializeKey] = retSerializer;
				}
			}

			return retSerializer;
		}

		public static XmlSerializer GetSerializerForType(Type type, XmlAttributeOverrides overrides) 
		{
			if(overrides == null) { return GetSerializerForType(type); }

			XmlSerializer retSerializer = null;
			// The key holds both the type and the overrides instance.
			object serializeKey = new DictionaryEntry(type, overrides);

			lock(serializerTable) {
				retSerializer = (XmlSerializer) serializerTable[serializeKey];
			}

			if(retSerializer == null)
			{
				retSerializer = new XmlSerializer(type, overrides);
				lock(serializerTable) {
					serializerTable[serializeKey] = retSerializer;
				}
			}
			
			return retSerializer;
		}

		private static XmlSerializer GetSerializerForType(Type type, Type[] types, XmlRootAttribute root) 
		{
			XmlSerializer retSerializer = null;
			string serializeKey = type.FullName;

			if(root != null)
			{
				// The namespace is added before the extra types; the public overloads add extra
				// types first, so the same inputs can give different key orders.
				serializeKey += "_" + root.ElementName + "_" + root.Namespace;
			}

			if(types != null)
			{
				foreach(Type extraType in types)
				{
					serializeKey += "_" + extraType.FullName;
				}
			}

			lock(serializerTable) {
				retSerializer = (XmlSerializer) serializerTable[serializeKey];
			}

			if(retSerializer == null)
			{
				if(root != null)
				{
					// With a root, only the root is passed to the constructor; extra types in the
					// key are not applied.
					retSerializer = new XmlSerializer(type, root);
				}
				else
				{
					retSerializer = new XmlSerializer(type);
				}

				lock(serializerTable) {
					serializerTable[serializeKey] = retSerializer;
				}
			}

			return retSerializer;
		}
	}
}
