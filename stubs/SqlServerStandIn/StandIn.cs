// Stand-in for SQL Server, which these machines lack: an ADO.NET provider that takes the T-SQL that SqlKit and
// the installer send and hands the work to SQLite (Mono.Data.Sqlite). A server is a folder under the
// SqlServerStandInRoot setting (relative to the program), a database a SQLite file (<name>.mdf in the server's
// folder unless CREATE DATABASE names a file), and the server's master.mdf, attached as "sys" to every
// connection, keeps its databases (and their files), logins, database users and role members.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	public sealed class StandInFactory : DbProviderFactory
	{
		public static readonly StandInFactory Instance = new StandInFactory();

		public override DbConnection CreateConnection()
		{
			return new StandInConnection();
		}
	}

	public class StandInConnection : DbConnection
	{
		#region Member fields

		private const string smCatalog = "CREATE TABLE IF NOT EXISTS sys.databases (name PRIMARY KEY, filename);" +
			"CREATE TABLE IF NOT EXISTS sys.server_principals (name PRIMARY KEY);" +
			"CREATE TABLE IF NOT EXISTS sys.database_principals (db, name, PRIMARY KEY (db, name));" +
			"CREATE TABLE IF NOT EXISTS sys.database_role_members (db, role, member, PRIMARY KEY (db, role, member))";

		private string mServerFolder;
		private string mCatalogFile;
		private string mDatabase;
		private readonly List<string> mAttached = new List<string>();

		#endregion

		internal SqliteConnection Inner { get; private set; }

		public override string ConnectionString { get; set; }
		public override string Database { get { return mDatabase; } }
		public override string DataSource { get { return Path.GetFileName(mServerFolder); } }
		/// <summary>
		/// This stub reports a fixed ServerVersion, unlike SqlConnection, which reports the version
		/// of the server it is connected to.
		/// </summary>
		public override string ServerVersion { get { return "stand-in"; } }
		public override ConnectionState State { get { return Inner == null ? ConnectionState.Closed : ConnectionState.Open; } }

		public override void Open()
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
			string root = ConfigurationManager.AppSettings["SqlServerStandInRoot"] ?? "SqlServers";
			mServerFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, root, (string)builder["Data Source"]);
			if (!Directory.Exists(mServerFolder))
			{
				// An unknown server fails here with a SqliteException, whereas SqlConnection.Open
				// throws SqlException.
				throw new SqliteException(String.Format("A network-related error occurred while establishing a connection to SQL Server: the server '{0}' was not found or was not accessible.", builder["Data Source"]));
			}
			mCatalogFile = Path.Combine(mServerFolder, "master.mdf");
			if (!File.Exists(mCatalogFile))
			{
				SqliteConnection.CreateFile(mCatalogFile);
			}
			Use(":memory:", "master");
			ChangeDatabase((string)builder["Initial Catalog"]);
		}

		public override void ChangeDatabase(string name)
		{
			if (name != mDatabase)
			{
				Use(FileOf(name, "Cannot open database \"{0}\" requested by the login. The login failed."), name);
			}
		}

		public override void Close()
		{
			if (Inner != null)
			{
				Inner.Dispose();
				Inner = null;
			}
		}

		protected override void Dispose(bool disposing)
		{
			Close();
			base.Dispose(disposing);
		}

		protected override DbCommand CreateDbCommand()
		{
			return new StandInCommand { Connection = this };
		}

		/// <summary>
		/// Transactions throw NotSupportedException in this stub, unlike SqlConnection, whose
		/// BeginTransaction starts a transaction.
		/// </summary>
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			throw new NotSupportedException();
		}

		#region Statements on the catalog

		internal void CreateDatabase(string name, string fileName)
		{
			fileName = fileName ?? Path.Combine(mServerFolder, name + ".mdf");
			if (File.Exists(fileName))
			{
				throw new SqliteException(String.Format("Cannot create file '{0}' because it already exists.", fileName));
			}
			Run("INSERT INTO sys.databases (name, filename) VALUES (@p0, @p1)", name, fileName);
			SqliteConnection.CreateFile(fileName);
		}

		internal void DropDatabase(string name)
		{
			string fileName = FileOf(name, "Cannot drop the database '{0}', because it does not exist or you do not have permission.");
			Run("DELETE FROM sys.databases WHERE name = @p0; DELETE FROM sys.database_principals WHERE db = @p0; DELETE FROM sys.database_role_members WHERE db = @p0", name);
			File.Delete(fileName);
		}

		/// <summary>
		/// A [database].dbo. prefix as SQLite names it: nothing for this database, else the database attached under its name.
		/// </summary>
		internal string Qualify(string name)
		{
			if (name == mDatabase)
			{
				return "";
			}
			string alias = "\"" + name.Replace("\"", "\"\"") + "\".";
			if (!mAttached.Contains(name))
			{
				Run("ATTACH DATABASE @p0 AS " + alias.TrimEnd('.'), FileOf(name, "Database '{0}' does not exist."));
				mAttached.Add(name);
			}
			return alias;
		}

		internal object Run(string sql, params object[] args)
		{
			using (var command = new SqliteCommand(sql, Inner))
			{
				for (int i = 0; i < args.Length; i++)
				{
					command.Parameters.AddWithValue("@p" + i, args[i]);
				}
				return command.ExecuteScalar();
			}
		}

		private string FileOf(string name, string error)
		{
			var fileName = Run("SELECT filename FROM sys.databases WHERE name = @p0", name) as string;
			if (fileName == null)
			{
				throw new SqliteException(String.Format(error, name));
			}
			return fileName;
		}

		private void Use(string fileName, string name)
		{
			Close();
			Inner = new SqliteConnection(new DbConnectionStringBuilder { { "Data Source", fileName }, { "FailIfMissing", true } }.ConnectionString);
			Inner.Open();
			mDatabase = name;
			mAttached.Clear();
			Run("ATTACH DATABASE @p0 AS sys", mCatalogFile);
			Run(smCatalog);
		}

		#endregion
	}

	public class StandInCommand : DbCommand
	{
		#region Member fields

		private const string smName = @"\[((?:[^\]]|\]\])+)\]";
		private readonly SqliteCommand mCommand = new SqliteCommand();
		private StandInConnection mConnection;

		#endregion

		public override string CommandText { get; set; }
		/// <summary>
		/// CommandTimeout is stored but never applied in this stub, unlike SqlCommand, which by
		/// default ends a command after 30 seconds.
		/// </summary>
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; }
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		protected override DbTransaction DbTransaction { get; set; }

		protected override DbConnection DbConnection
		{
			get { return mConnection; }
			set { mConnection = (StandInConnection)value; }
		}

		protected override DbParameterCollection DbParameterCollection
		{
			get { return mCommand.Parameters; }
		}

		/// <summary>
		/// Cancel does nothing in this stub, unlike SqlCommand, which tries to cancel the running
		/// command.
		/// </summary>
		public override void Cancel()
		{
		}

		public override void Prepare()
		{
		}

		protected override DbParameter CreateDbParameter()
		{
			return mCommand.CreateParameter();
		}

		public override int ExecuteNonQuery()
		{
			string sql = CommandText.Trim();
			Match m;
			if ((m = Match(sql, "^USE " + smName + "$")).Success)
			{
				mConnection.ChangeDatabase(Name(m, 1));
			}
			else if ((m = Match(sql, "^CREATE DATABASE " + smName + @"(?: ON PRIMARY \(NAME = N'.*', FILENAME = N'(.*)'\))?$")).Success)
			{
				mConnection.CreateDatabase(Name(m, 1), m.Groups[2].Success ? m.Groups[2].Value.Replace("''", "'") : null);
			}
			else if ((m = Match(sql, "^DROP DATABASE " + smName + "$")).Success)
			{
				mConnection.DropDatabase(Name(m, 1));
			}
			else if ((m = Match(sql, "^CREATE LOGIN " + smName + " FROM WINDOWS$")).Success)
			{
				mConnection.Run("INSERT INTO sys.server_principals (name) VALUES (@p0)", Name(m, 1));
			}
			else if ((m = Match(sql, "^CREATE USER " + smName + " FOR LOGIN " + smName + "$")).Success)
			{
				mConnection.Run("INSERT INTO sys.database_principals (db, name) VALUES (@p0, @p1)", mConnection.Database, Name(m, 1));
			}
			else if ((m = Match(sql, "^ALTER ROLE " + smName + " ADD MEMBER " + smName + "$")).Success)
			{
				// This stub records any role and member without checking that either exists,
				// unlike SQL Server, which rejects an ALTER ROLE that names a missing role or
				// user.
				mConnection.Run("INSERT OR IGNORE INTO sys.database_role_members (db, role, member) VALUES (@p0, @p1, @p2)", mConnection.Database, Name(m, 1), Name(m, 2));
			}
			else if (!Match(sql, "^SET identity_insert ").Success)	// SQLite takes explicit IDs as they come
			{
				return Translated().ExecuteNonQuery();
			}
			return -1;
		}

		public override object ExecuteScalar()
		{
			object value = Translated().ExecuteScalar();
			// SQL Server's COUNT is an int
			return value is long && Match(CommandText.Trim(), @"^SELECT COUNT\(").Success ? (object)Convert.ToInt32(value) : value;
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			return Translated().ExecuteReader(behavior);
		}

		protected override void Dispose(bool disposing)
		{
			mCommand.Dispose();
			base.Dispose(disposing);
		}

		#region Translation

		private static Match Match(string sql, string pattern)
		{
			return Regex.Match(sql, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		private static string Name(Match m, int group)
		{
			return m.Groups[group].Value.Replace("]]", "]");
		}

		/// <summary>
		/// The command as SQLite takes it: IDENTITY columns, [database].dbo. prefixes and this database's principals.
		/// </summary>
		private SqliteCommand Translated()
		{
			string sql = Regex.Replace(CommandText, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, smName + @"\.dbo\.", m => mConnection.Qualify(Name(m, 1)), RegexOptions.IgnoreCase);
			sql = sql.Replace("sys.database_principals", "(SELECT name FROM sys.database_principals WHERE db = '" + mConnection.Database.Replace("'", "''") + "')");
			mCommand.Connection = mConnection.Inner;
			mCommand.CommandText = sql;
			return mCommand;
		}

		#endregion
	}
}
