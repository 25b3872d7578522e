/*
 * Mirrors SQLite's numeric result codes, so an integer code maps onto a member by value. Codes 0
 * to 26 cover OK and the errors; ROW is 100, and DONE takes 101 implicitly.
 */
namespace Novell.Talsario.SystemUpdate.Sqlite
{
	internal enum SqliteError
	{
		OK = 0,
		ERROR = 1,
		INTERNAL = 2,
		PERM = 3,
		ABORT = 4,
		BUSY = 5,
		LOCKED = 6,
		NOMEM = 7,
		READONLY = 8,
		INTERRUPT = 9,
		IOERR = 10,
		CORRUPT = 11,
		NOTFOUND = 12,
		FULL = 13,
		CANTOPEN = 14,
		PROTOCOL = 15,
		EMPTY = 16,
		SCHEMA = 17,
		TOOBIG = 18,
		CONSTRAINT = 19,
		MISMATCH = 20,
		MISUSE = 21,
		NOLFS = 22,
		AUTH = 23,
		FORMAT = 24,
		RANGE = 25,
		NOTADB = 26,

		ROW = 100,      // sqlite3_step() has another row ready
		DONE            // sqlite3_step() has finished executing
	}
}
