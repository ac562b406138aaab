/*
 * Opens ADO.NET connections through a provider chosen by configuration, and binds parameters with
 * an @ prefix and with null sent as DBNull. The other methods turn DataTable rows into INSERTs and
 * read database values, giving defaults for null and DBNull.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace TELTATRO.SqlKit
{
	public static class SqlHelpers
	{
		/// <summary>
		/// Opens a connection to a SQL Server database through the ADO.NET provider named by the SqlServerProvider setting.
		/// No user name means integrated security.
		/// </summary>
		internal static DbConnection OpenConnection(string serverName, string databaseName, string username, string password)
		{
			// Without the setting the provider is System.Data.SqlClient. The provider name must be
			// registered with DbProviderFactories, or GetFactory throws.
			var factory = DbProviderFactories.GetFactory(ConfigurationManager.AppSettings["SqlServerProvider"] ?? "System.Data.SqlClient");
			// The builder quotes any value containing ';' or '=', so it stays one key's value.
			var builder = new DbConnectionStringBuilder();
			builder["Data Source"] = serverName;
			builder["Initial Catalog"] = databaseName;
			// An empty user name counts as no user, so "user=" on the command line also gives
			// integrated security.
			if (string.IsNullOrEmpty(username))
			{
				builder["Integrated Security"] = true;
			}
			else
			{
				builder["User ID"] = username;
				builder["Password"] = password;
			}

			DbConnection connection = factory.CreateConnection();
			connection.ConnectionString = builder.ConnectionString;
			try
			{
				connection.Open();
			}
			catch
			{
				// A connection whose Open fails is disposed before the exception is rethrown, so
				// callers get either an open connection or an exception.
				connection.Dispose();
				throw;
			}
			return connection;
		}

		internal static void AddWithValue(DbCommand command, string name, object value)
		{
			DbParameter parameter = command.CreateParameter();
			parameter.ParameterName = "@" + name;
			// null is mapped to DBNull.Value so that it is sent as SQL NULL.
			parameter.Value = value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}

		public static void SqlInsert(DbConnection connection, DataTable table, string tableName)
		{
			var columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
			using (DbCommand command = connection.CreateCommand())
			{
				// Column names go unquoted into both lists: columns ID and Fields give INSERT INTO
				// T (ID, Fields) VALUES (@ID, @Fields).
				command.CommandText = String.Format("INSERT INTO {0} ({1}) VALUES (@{2})", tableName, String.Join(", ", columns), String.Join(", @", columns));
				foreach (DataRow row in table.Rows)
				{
					foreach (string column in columns)
					{
						AddWithValue(command, column, row[column]);
					}
					command.ExecuteNonQuery();
					// One command runs every row. Clearing the parameters after each row stops the
					// next row from adding a second @ID.
					command.Parameters.Clear();
				}
			}
		}

		public static int GetValueInt(object value, int defaultValue)
		{
			// null and DBNull both give the default; any other value must convert, or Convert
			// throws.
			return value == null || value is DBNull ? defaultValue : Convert.ToInt32(value);
		}

		public static DateTime GetValueDateTime(object value, DateTime defaultValue)
		{
			return value == null || value is DBNull ? defaultValue : Convert.ToDateTime(value);
		}

		public static string GetSafeDBValue(object value, string defaultValue)
		{
			return value == null || value is DBNull ? defaultValue : value.ToString();
		}

		public static bool GetSafeDBValue(object value, bool defaultValue)
		{
			return value == null || value is DBNull ? defaultValue : Convert.ToBoolean(value);
		}
	}
}
