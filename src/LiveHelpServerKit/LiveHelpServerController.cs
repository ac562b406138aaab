/*
 * Reads the feedback database's version through a DatabaseWrapper that the controller owns. Also
 * offers static inserts of a project's default e-mail and manifest setup rows on a connection that
 * the caller supplies and has already opened.
 */
using System;
using System.Data.Common;
using TELTATRO.SqlKit;

namespace TELTATRO.LiveHelpServerKit
{
	public class LiveHelpServerController
	{
		#region Member fields

		private readonly DatabaseWrapper mWrapper;

		#endregion

		#region Construction and Destruction

		public LiveHelpServerController(string webSite, string server, string databaseName, string username, string password)
			: this(server, databaseName, username, password)
		{
		}

		public LiveHelpServerController(string server, string databaseName, string username, string password)
		{
			mWrapper = new DatabaseWrapper(server, databaseName, username, password);
		}

		#endregion

		/// <summary>
		/// The version of the feedback database, from its Admin table.
		/// </summary>
		public int GetVersion()
		{
			// Connect sits outside the using block: if it throws, OpenConnection has already
			// disposed the failed connection. Each call opens a new connection, and the using
			// block closes it afterward.
			mWrapper.Connect();
			using (mWrapper)
			{
				using (DbCommand command = mWrapper.CreateCommand())
				{
					command.CommandText = "SELECT Version FROM Admin";
					// ExecuteScalar reads the first row only. An empty Admin table gives null,
					// which Convert.ToInt32 turns into 0, while a DBNull Version throws
					// InvalidCastException.
					return Convert.ToInt32(command.ExecuteScalar());
				}
			}
		}

		#region Default project data

		/// <summary>
		/// A project's default e-mail setup: the registration e-mail.
		/// </summary>
		public static void InsertEmailNotifications(DatabaseWrapper wrapper, int projectSetupID)
		{
			// The wrapper must already be connected, because CreateCommand uses its Connection.
			// AddWithValue adds the @ prefix that matches the placeholders in the statement.
			using (DbCommand command = wrapper.CreateCommand())
			{
				command.CommandText = "INSERT INTO ProjectEmailSetup (ProjectSetupID, EmailText, EmailSubject, EmailOptions) VALUES (@ProjectSetupID, @EmailText, @EmailSubject, @EmailOptions)";
				wrapper.AddWithValue(command, "ProjectSetupID", projectSetupID);
				wrapper.AddWithValue(command, "EmailText", EmailNotifications.smRegistrationEmail);
				wrapper.AddWithValue(command, "EmailSubject", EmailNotifications.smRegistrationEmailSubject);
				wrapper.AddWithValue(command, "EmailOptions", EmailNotifications.smRegistrationEmailOptions);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// A project's default manifest setup: disabled, with no tasks.
		/// </summary>
		public static void InsertDefaultManifest(DbConnection connection, int projectSetupID)
		{
			using (DbCommand command = connection.CreateCommand())
			{
				// The ID is formatted into the statement text rather than bound as a parameter,
				// and Enabled is always stored as 0.
				command.CommandText = String.Format("INSERT INTO ManifestSetup (ProjectSetupID, Enabled) VALUES ({0}, 0)", projectSetupID);
				command.ExecuteNonQuery();
			}
		}

		#endregion
	}

	public static class EmailNotifications
	{
		public static readonly string smRegistrationEmailSubject = "Your Pulse registration";
		public static readonly string smRegistrationEmail = "Thank you for registering with Pulse.";
		/// <summary>
		/// The empty options are stored as an empty string, not NULL, because AddWithValue maps
		/// only null to DBNull.
		/// </summary>
		public static readonly string smRegistrationEmailOptions = "";
	}
}
