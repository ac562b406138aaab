/*
 * Keeps the server, database and credentials for one database and opens the connection only when
 * Connect is called. CreateCommand needs that open connection. Dispose closes the connection and
 * clears it, so a later Connect opens a fresh one.
 */
using System;
using System.Data.Common;
using TELTATRO.CoreKit;

namespace TELTATRO.SqlKit
{
	/// <summary>
	/// A connection to one database of a SQL Server.
	/// </summary>
	public class DatabaseWrapper : IDisposable
	{
		#region Member fields

		private readonly string mUsername;
		private readonly string mPassword;

		#endregion

		#region Construction and Destruction

		public DatabaseWrapper(string serverName, string name)
			: this(serverName, name, null, null)
		{
		}

		public DatabaseWrapper(ExecContext context, string serverName, string name, string username, string password)
			: this(serverName, name, username, password)
		{
		}

		public DatabaseWrapper(string serverName, string name, string username, string password)
		{
			ServerName = serverName;
			Name = name;
			mUsername = username;
			mPassword = password;
		}

		public void Dispose()
		{
			// The null check makes Dispose do nothing before Connect and on a second call.
			if (Connection != null)
			{
				Connection.Dispose();
				Connection = null;
			}
		}

		#endregion

		public string ServerName { get; private set; }
		public string Name { get; private set; }
		public DbConnection Connection { get; private set; }

		public void Connect()
		{
			// A null or empty username means integrated security, as OpenConnection decides.
			Connection = SqlHelpers.OpenConnection(ServerName, Name, mUsername, mPassword);
		}

		public DbCommand CreateCommand()
		{
			// Throws NullReferenceException before Connect or after Dispose, because Connection is
			// null then.
			return Connection.CreateCommand();
		}

		public void AddWithValue(DbCommand command, string name, object value)
		{
			SqlHelpers.AddWithValue(command, name, value);
		}
	}
}
