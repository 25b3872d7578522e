using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	/// <summary>
	/// Represents a transaction to be made in a SQLite database.
	/// </summary>
	/// <remarks>This class cannot be inherited.</remarks>
	public sealed class SqliteTransaction : IDbTransaction
	{
		/// <summary>
		/// Indicates the <see cref="IDbTransaction.IsolationLevel"/>
		/// for this transaction.
		/// </summary>
		private IsolationLevel _isolationLevel;

		/// <summary>
		/// Indicates the <see cref="IDbTransaction.Connection">Connection</see> that started this transaction.
		/// </summary>
		private SqliteConnection _connection;

		/// <summary>
		/// Indicates if this transaction is still pending commit or rollback.
		/// </summary>
		private bool _open;

		/// <summary>
		/// Initializes a new instance of the <see cref="SqliteTransaction"/>.
		/// </summary>
		internal SqliteTransaction()
		{
			// Open the transaction
			_open = true;
		}

		/// <summary>
		/// Disposes of the <see cref="SqliteTransaction"/>
		/// </summary>
		void IDisposable.Dispose()
		{
			// No cleanup to do for SqliteTransaction
		}

		/// <summary>
		/// Gets or sets the <see cref="IDbConnection"/> object associated with the transaction,
		/// or <span class="keyword">null</span> if the transaction is no longer valid.
		/// </summary>
		public IDbConnection Connection
		{
			get { return _connection;	}
			// The cast throws InvalidCastException for any connection that is not a
			// SqliteConnection; null passes through and makes Commit and Rollback throw.
			set	{ _connection = (SqliteConnection)value; }
		}

		/// <summary>
		/// Gets the <see cref="IsolationLevel"/> for this transaction.
		/// </summary>
		public IsolationLevel IsolationLevel
		{
			get { return _isolationLevel; }
			set { _isolationLevel = value;}
		}

		/// <summary>
		/// Commits the database transaction.
		/// </summary>
		public void Commit()
		{
			// Verify we're in a valid state 
			if (_connection == null || _connection.State != ConnectionState.Open ) {
				throw new InvalidOperationException("Connection must be valid and open to commit transaction");
			}

			// Verify this transaction is still open
			if (!_open)	{
				throw new InvalidOperationException("Transaction has already been committed or is not pending");
			}

			try	{
				// Commit the transaction
				SqliteCommand command = _connection.CreateCommand();
				// The transaction is closed only after COMMIT succeeds, so a failed commit leaves
				// it pending and Commit or Rollback can be tried again.
				command.CommandText = "COMMIT";
				command.ExecuteNonQuery();
				_open = false;
			}
			catch (Exception) {
				throw;
			}
		}

		/// <summary>
		/// Rolls back a transaction from a pending state.
		/// </summary>
		public void Rollback()
		{
			// Verify we're in a valid state 
			if (_connection == null || _connection.State != ConnectionState.Open ) {
				// This message says "commit" even though the caller asked for a rollback.
				throw new InvalidOperationException("Connection must be valid and open to commit transaction");
			}

			// Verify this transaction is still open
			if ( ! _open ) {
				throw new InvalidOperationException("Transaction has already been rolled back or is not pending");
			}

			try	{
				// Roll back the transaction
				SqliteCommand command = _connection.CreateCommand();
				// The ROLLBACK runs on the connection itself, so it ends whatever transaction that
				// connection has open.
				command.CommandText = "ROLLBACK";
				command.ExecuteNonQuery();
				// The flag is cleared only after ROLLBACK returns, so a failed rollback leaves the
				// transaction pending.
				_open = false;
			}
			catch (Exception) {
				throw;
			}
		}
	}
}
