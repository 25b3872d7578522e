using System.IO;
using System.Security.Cryptography;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
    /// <summary>
    /// Hashes a file's content, or a whole directory tree, with SHA-1 and keeps the last result in
    /// Value. All overloads share one hash instance and overwrite the stored result, so one
    /// provider must not be used from several threads at once.
    /// </summary>
    class CacheChecksumProvider : IChecksumProvider
    {
        #region Fields

        private Checksum _checksum;
        private readonly HashAlgorithm _hashAlg = new SHA1CryptoServiceProvider();
        
        #endregion Fields

        #region Constructors

        public CacheChecksumProvider()
        {
        }
        #endregion Constructors

        public Checksum Value { get { return _checksum; } }

        public Checksum Compute(string path)
        {
            try
            {
                // lets check if path is a file
                if (File.Exists(path))
                {
                    // the getChecksum of CacheProvider passes the object path. It is 
                    // 'const' for us to calculate the 'checksum' of the content 
                    // of the file, not file itself.  
                    using (Stream fs = File.OpenRead(path))
                    {
                        return Compute(fs);
                    }
                }
                else
                {
                    // lets check if path is a directory
                    if (Directory.Exists(path))
                    {
                        // sort the files, so we'll compute the hash consistently.
                        string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
                        // Sorting by invariant, case-insensitive name makes the directory hash
                        // independent of the order the file system lists files in. Changing the
                        // comparer changes every directory checksum.
                        System.Array.Sort(files, System.StringComparer.InvariantCultureIgnoreCase);
                        // now lets create a byte array of all checksums from the directory
                        using (MemoryStream memStream = new MemoryStream(_hashAlg.HashSize / 8 * files.Length))
                        {
                            byte[] checksum;
                            foreach (string file in files)
                            {
                                // Each file is hashed on its own and only the 20-byte digests are
                                // concatenated. File names are not hashed, only the order they
                                // sort into.
                                checksum = Compute(file).Bytes;
                                memStream.Write(checksum, 0, checksum.Length);
                            }
                            // reset the position of the byte array stream to beginning
                            memStream.Position = 0;
                            return Compute(memStream);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any failure clears Value and returns null. A path that is neither a file nor a
                // directory also returns null, but leaves Value as it was.
                _checksum = null;
                System.Console.Out.WriteLine("{0}{1}{2}", e.Message, System.Environment.NewLine, e.StackTrace);
            }
            return null;
        }

        public Checksum Compute(Stream stream)
        {
            _checksum = new Checksum(_hashAlg.ComputeHash(stream));
            return _checksum;
        }

        public Checksum Compute(byte[] buffer)
        {
            _checksum = new Checksum(_hashAlg.ComputeHash(buffer));
            return _checksum;
        }

        public Checksum Compute(byte[] buffer, int offset, int count)
        {
            _checksum = new Checksum(_hashAlg.ComputeHash(buffer, offset, count));
            return _checksum;
        }
    }
}
