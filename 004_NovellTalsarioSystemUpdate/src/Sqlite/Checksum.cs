using System;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
    /// <summary>
    /// A byte array of any length.
    /// </summary>
    public class Checksum
    {
        #region Fields

        private readonly byte[] _checksum;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a Checksum that will be wrapping the specified data.
        /// </summary>
        /// <param name="data">byte array of any length</param>
        internal Checksum(byte[] data)
        {
            // The array is stored without copying, so later changes to the caller's array show
            // through Bytes.
            _checksum = data;
        }

        /// <summary>
        /// Construct a Checksum structure from a base 64 format string representation of the checksum.
        /// </summary>
        /// <param name="base64String">base 64 representation of the checksum</param>
        internal Checksum(string base64String)
        {
            // A null string leaves the bytes null. Such a Checksum equals only other Checksums
            // with null bytes, and prints as an empty string. Input that is not base64 throws
            // FormatException.
            if (base64String != null)
            {
                _checksum = Convert.FromBase64String(base64String);
            }
        }
        #endregion Constructors

        /// <summary>
        /// The raw bytes of the checksum.
        /// </summary>
        public byte[] Bytes { get { return _checksum; } }

        /// <summary>
        /// Determines whether the specified Object is of type Checksum and equals the current Checksum.
        /// </summary>
        /// <param name="obj">Object to compare to the Checksum </param>
        /// <returns>true if the two are equal, false otherwise </returns>
        public override bool Equals(object obj)
        {
            // The types must match exactly, so a subclass instance never equals a plain Checksum
            // even with the same bytes.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            
            Checksum other = obj as Checksum;

            if (_checksum == null && other._checksum == null)
            {
                return true;
            }
            if (_checksum != null && other._checksum != null)
            {
                if(_checksum.Length != other._checksum.Length)
                {   // if the two arrays are not the same length then they are not equal
                    return false;
                }
                for (int i = 0, length = _checksum.Length; i < length; ++i)
                {
                    if (_checksum[i] != other._checksum[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Generates hash code for the checksum instance.
        /// </summary>
        /// <returns>hash code of the checksum data</returns>
        public override int GetHashCode()
        {
            if (_checksum == null)
            {
                return 0;
            }
            else
            {
                int result = 0;
                for (int i = 0, length = _checksum.Length; i < length; ++i)
                {
                    // Folds the bytes into an int four at a time, with byte i shifted by (i % 4) *
                    // 8 bits. Bytes 01 02 03 04 05 give 0x04030201 ^ 0x05 = 0x04030204. Equal
                    // arrays always give equal codes, as Equals requires.
                    result = result ^ (_checksum[i] << ((i % 4) * 8));
                }
                return result;
            }
        }
        /// <summary>
        /// Returns a string representation of Base64 version of the checksum data.
        /// </summary>
        /// <returns>string representation of the Checksum octet</returns>
        public override string ToString()
        {
            if (_checksum != null)
            {
                return System.Convert.ToBase64String(_checksum);
            }
            return System.String.Empty;
        }
    }
}
