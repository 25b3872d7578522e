/*
 * Declares computing a Checksum over a stream, file path, whole buffer or buffer slice, plus a
 * Value property.
 */
using System.IO;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	interface IChecksumProvider
	{
		Checksum Value { get;}
		
		Checksum Compute(Stream stream);
		
		Checksum Compute(string path);
		
		Checksum Compute(byte[] buffer);
		
		Checksum Compute(byte[] buffer, int offset, int count);
	}
}
