using System.IO;

namespace Novell.Talsario.CertificateActivator.Utils
{
    public class FileUtil
    {
        /// <summary>
        /// Deletes the folder with all it holds; a folder that is not there is left alone.
        /// </summary>
        public static void deleteDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                // File.Delete fails on read-only files.
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(path, true);
        }
    }
}
