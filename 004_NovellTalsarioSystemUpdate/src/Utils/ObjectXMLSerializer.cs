using Novell.Talsario.SystemUpdate.Sqlite;

namespace Novell.Talsario.SystemUpdate.Utils
{
    /// <summary>
    /// Reads and writes an object of type T as an XML file.
    /// </summary>
    public static class ObjectXMLSerializer<T> where T : class
    {
        public static T Load(string path)
        {
            return XmlUtil.DeSerializeXmlFromFile(typeof(T), path) as T;
        }

        public static void Save(T obj, string path)
        {
            XmlUtil.SerializeXMLObjectToFile(obj, typeof(T), path);
        }
    }
}
