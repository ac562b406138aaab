/*
 * Opens a connection to a server's master database and runs catalog queries and DDL on it. For
 * work inside one database it switches that same connection with ChangeDatabase. Connect must be
 * called first, and every method uses that single connection. Names are bracket-quoted into the
 * DDL text, while lookups bind the name as the @name parameter.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using TELTATRO.CoreKit;

namespace TELTATRO.SqlKit
{
	/// <summary>
	/// Server-wide work on a SQL Server: databases, logins, users and roles, in plain T-SQL.
	/// </summary>
	public class ServerRawSqlWrapper : IDisposable
	{
		#region Member fields

		private readonly string mServerName;
		private DbConnection mConnection;

		#endregion

		#region Construction and Destruction

		public ServerRawSqlWrapper(string serverName)
		{
			mServerName = serverName;
			// Integrated security is the default; Username is sent only after IntegratedSecurity
			// is set to false.
			IntegratedSecurity = true;
		}

		public void Dispose()
		{
			if (mConnection != null)
			{
				mConnection.Dispose();
				mConnection = null;
			}
		}

		#endregion

		public bool IntegratedSecurity { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }

		public void Connect()
		{
			// With IntegratedSecurity on, the null user name makes OpenConnection use integrated
			// security even when a Password is set.
			mConnection = SqlHelpers.OpenConnection(mServerName, "master", IntegratedSecurity ? null : Username, Password);
		}

		public bool CheckDatabaseExists(string name)
		{
			return Count("SELECT COUNT(*) FROM sys.databases WHERE name = @name", name) > 0;
		}

		/// <summary>
		/// Creates a database, its file in the given folder, or in the server's default place when location is null.
		/// </summary>
		public void CreateDatabase(string name, IUrl location)
		{
			// CREATE DATABASE takes no parameters, so the name is bracket-quoted and the file
			// clause has its single quotes doubled: name O'Hare in folder C:\Data yields NAME =
			// N'O''Hare', FILENAME = N'C:\Data\O''Hare.mdf'.
			string sql = "CREATE DATABASE " + QuoteName(name);
			if (location != null)
			{
				string fileName = Path.Combine(location.ToFileSystemPath(), name + ".mdf");
				sql += String.Format(" ON PRIMARY (NAME = N'{0}', FILENAME = N'{1}')", name.Replace("'", "''"), fileName.Replace("'", "''"));
			}
			Execute(sql);
		}

		/// <summary>
		/// Runs a script's batches, split on GO lines, in the given database.
		/// </summary>
		public void ExecuteSqlNonQuery(IUrl script, string databaseName)
		{
			// The connection stays in databaseName after the script has run.
			mConnection.ChangeDatabase(databaseName);
			// GO splits batches only when it stands alone on its line, in any case and with
			// surrounding spaces allowed, so "GO 5" or a GO inside other text stays in the batch.
			// Blank batches, such as the one after a trailing GO, are skipped.
			foreach (string batch in Regex.Split(File.ReadAllText(script.ToFileSystemPath()), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
			{
				if (batch.Trim().Length > 0)
				{
					Execute(batch);
				}
			}
		}

		public void DropDatabase(string name)
		{
			// Switches to master first, because SQL Server does not drop a database that this
			// connection is using.
			mConnection.ChangeDatabase("master");
			Execute("DROP DATABASE " + QuoteName(name));
		}

		public void DropDatabaseIfExists(string name)
		{
			if (CheckDatabaseExists(name))
			{
				DropDatabase(name);
			}
		}

		public void AcquireLogin(string login)
		{
			// Creates a Windows login only when no server principal of that name exists, so a
			// repeated call does nothing.
			if (Count("SELECT COUNT(*) FROM sys.server_principals WHERE name = @name", login) == 0)
			{
				Execute("CREATE LOGIN " + QuoteName(login) + " FROM WINDOWS");
			}
		}

		public void AcquireUser(string databaseName, string login)
		{
			// The user takes the login's name and is looked up in the database just switched to.
			// The connection stays in that database afterward.
			mConnection.ChangeDatabase(databaseName);
			if (Count("SELECT COUNT(*) FROM sys.database_principals WHERE name = @name", login) == 0)
			{
				Execute("CREATE USER " + QuoteName(login) + " FOR LOGIN " + QuoteName(login));
			}
		}

		public void AddUserToRole(string databaseName, string user, string role)
		{
			mConnection.ChangeDatabase(databaseName);
			// The role and the user must already exist; nothing here checks for them.
			Execute("ALTER ROLE " + QuoteName(role) + " ADD MEMBER " + QuoteName(user));
		}

		#region Helpers

		private static string QuoteName(string name)
		{
			// Doubling ] keeps the name inside the brackets: a]b becomes [a]]b].
			return "[" + name.Replace("]", "]]") + "]";
		}

		private int Count(string sql, string name)
		{
			using (DbCommand command = mConnection.CreateCommand())
			{
				command.CommandText = sql;
				SqlHelpers.AddWithValue(command, "name", name);
				return Convert.ToInt32(command.ExecuteScalar());
			}
		}

		private void Execute(string sql)
		{
			using (DbCommand command = mConnection.CreateCommand())
			{
				command.CommandText = sql;
				command.ExecuteNonQuery();
			}
		}

		#endregion
	}
}
