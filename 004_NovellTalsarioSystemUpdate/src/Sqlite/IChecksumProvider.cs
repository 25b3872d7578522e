/*
 * Produces a Checksum from a stream, a file path, a byte array or an offset/count slice of one.
 */
using System.IO;
using System.Security.Cryptography;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	internal interface IChecksumProvider
	{
		Checksum Value { get; }
		Checksum Compute(Stream stream);
		Checksum Compute(string path);
		Checksum Compute(byte[] buffer);
		Checksum Compute(byte[] buffer, int offset, int count);
	}
}
