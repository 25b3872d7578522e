namespace Novell.Talsario.SystemUpdate.Sqlite
{
	/// <summary>
	/// Result codes with the same numeric values as SQLite's native return codes, so a native
	/// result can be cast directly. The values run 0 to 26, then 100 and 101 for step results.
	/// </summary>
	enum SqliteError
	{
		OK        = 0,   /* Successful result */
		ERROR     = 1,   /* SQL error or missing database */
		INTERNAL  = 2,   /* An internal logic error in SQLite */
		PERM      = 3,   /* Access permission denied */
		ABORT     = 4,   /* Callback routine requested an abort */
		BUSY      = 5,   /* The database file is locked */
		LOCKED    = 6,   /* A table in the database is locked */
		NOMEM     = 7,   /* A malloc() failed */
		READONLY  = 8,   /* Attempt to write a readonly database */
		INTERRUPT = 9,   /* Operation terminated by sqlite3_interrupt()*/
		IOERR     = 10,  /* Some kind of disk I/O error occurred */
		CORRUPT   = 11,  /* The database disk image is malformed */
		NOTFOUND  = 12,  /* NOT USED. Table or record not found */
		FULL      = 13,  /* Insertion failed because database is full */
		CANTOPEN  = 14,  /* Unable to open the database file */
		PROTOCOL  = 15,  /* NOT USED. Database lock protocol error */
		EMPTY     = 16,  /* Database is empty */
		SCHEMA    = 17,  /* The database schema changed */
		TOOBIG    = 18,  /* Table or record too big */
		CONSTRAINT = 19, /* Abort due to constraint violation */
		MISMATCH  = 20,  /* Data type mismatch */
		MISUSE    = 21,  /* Library used incorrectly */
		NOLFS     = 22,  /* Uses OS features not supported on host */
		AUTH      = 23,  /* Authorization denied */
		FORMAT    = 24,  /* Auxiliary database format error */
		RANGE     = 25,  /* 2nd parameter to sqlite3_bind out of range */
		NOTADB    = 26,  /* File opened that is not a database file */
		/// <summary>
		/// ROW and DONE are normal outcomes of a step call, not errors.
		/// </summary>
		ROW       = 100,  /* sqlite3_step() has another row ready */
		DONE      = 101   /* sqlite3_step() has finished executing */
	};
}
