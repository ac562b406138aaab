/*
 * Copies the content of one Live Help database (the old one) into another (the new one), table by
 * table, over two connections opened in the constructor. Import picks a plan from the schema
 * versions read from both databases. When the versions match and are 4 or higher, tables are
 * copied column for column. Otherwise some tables are reshaped on the way: project admin and
 * reviewer lists become ProjectUsers rows, user profiles are rebuilt, and TopicView browser and
 * system columns move into separate stats tables; older sources also get default notification and
 * manifest rows. Rows are either streamed one at a time through parameterized inserts with
 * progress reporting or, when both databases sit on one server, moved by a single INSERT ...
 * SELECT that names both databases. The two shared commands are rewritten by every step, and
 * identity insert is switched on around each copied table so source IDs are kept.
 */
using System;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.CoreKit;

using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using TELTATRO.SqlKit;
using TELTATRO.LiveHelpCommonKit;
using System.Text;
using System.Xml;
using System.Collections.Generic;

namespace TELTATRO.LiveHelpInstallerKit
{
	/// <summary>
	/// Holds two open database connections for its whole lifetime, so call Dispose after Import to
	/// release them.
	/// </summary>
	public class DatabaseImporter : Controller, IDisposable
	{
        #region Member fields

        /// <summary>
        /// Schema version read from the old database in the constructor, and -1 until then. Import
        /// compares it with mNewVersion to pick a copy plan, and CopyUserProfileTable uses it to
        /// rename or parse profile columns.
        /// </summary>
        private int mOldVersion = -1;
        /// <summary>
        /// Version of the target database, used only in Import's equality test against mOldVersion.
        /// </summary>
        private int mNewVersion = -1;

        /// <summary>
        /// Connection to the target database; every insert, identity switch and update goes through
        /// it.
        /// </summary>
        private DatabaseWrapper NewWrapper { get; set; }
        /// <summary>
        /// Connection to the source database; the code only runs SELECT statements against it.
        /// </summary>
        private DatabaseWrapper OldWrapper { get; set; }

        /// <summary>
        /// Shared commands reused by every copy method. Each step replaces CommandText and clears
        /// parameters after use, so copies must run one after another.
        /// </summary>
        private DbCommand NewCommand { get; set; }
        private DbCommand OldCommand { get; set; }

        /// <summary>
        /// True when both wrappers name the same server, which lets copies run as one INSERT ...
        /// SELECT instead of streaming rows through this process. The names are compared as exact
        /// strings, so two spellings of one server count as different.
        /// </summary>
        private bool IsSameServer
        {
            get { return NewWrapper.ServerName == OldWrapper.ServerName; }
        }

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// Opens both connections and creates one command on each before reading the versions, so a
        /// connection failure throws here and no importer is returned. Each version is read through
        /// its own LiveHelpServerController built from that database's credentials.
        /// </summary>
        public DatabaseImporter(string webSite,
			string newServer, string newDatabaseName, string newUsername, string newPassword,
			string oldServer, string oldDatabaseName, string oldUsername, string oldPassword)
		{
            NewWrapper = new DatabaseWrapper(newServer, newDatabaseName, newUsername, newPassword);
			OldWrapper = new DatabaseWrapper(oldServer, oldDatabaseName, oldUsername, oldPassword);

            NewWrapper.Connect();
            OldWrapper.Connect();

            NewCommand = NewWrapper.CreateCommand();
            OldCommand = OldWrapper.CreateCommand();

            // Get the versions
            LiveHelpServerController controller = new LiveHelpServerController(webSite, oldServer, oldDatabaseName, oldUsername, oldPassword);
            // Version of the source schema; Import branches on this value.
            mOldVersion = controller.GetVersion();

            LiveHelpServerController newController = new LiveHelpServerController(newServer, newDatabaseName, newUsername, newPassword);
            mNewVersion = newController.GetVersion();
		}
		
		#endregion


		/// <summary>
		/// Copies every table in a fixed order. Same version, 4 or later: each table is copied
		/// unchanged, and then the admin email settings are carried over. Otherwise ProjectSetup,
		/// Rating, UserProfile and TopicView go through converting copies, and sources older than 4
		/// get default notification and manifest rows instead of having the stats, ProjectUsers,
		/// email setup and manifest tables copied.
		/// </summary>
		public void Import()
		{
            // Example: old 4 and new 4 take this branch; old 3 and new 3, or old 4 and new 5, take
            // the else branch.
            if (mOldVersion == mNewVersion && mOldVersion >= 4)
            {
                // Project Setups
                CopyExact("ProjectSetup");

                // Synonyms
                CopyExact("Synonym");

                // Search Tables
                CopyExact("SearchStem");
                CopyExact("SearchTerm");
                CopyExact("SearchQuery");
                CopyExact("SearchParsedQuery");
                CopyExact("Search");

                // Topics
                CopyExact("Topic");

                // Rating
                CopyExact("Rating");

                // Stats
                CopyExact("BrowserStats");
                CopyExact("OperatingSystemStats");

                // User Profiles
                CopyExact("UserProfile");

                // Topic View
                CopyExact("TopicView");

                // Comments
                CopyExact("Comment");

                // Security
                CopyExact("ExcludedIP");

                // Manifest
                CopyExact("ManifestSetup");
                CopyExact("ManifestTasks");

                CopyExact("ProjectEmailSetup");
                CopyExact("ProjectUsers");

                // Email Settings
                ImportAdminEmailSettings();
            }
            else
            {
                // Project Setups
                CopyProjectSetupTable(); // Also recreates Users entries

                // Synonyms
                CopyExact("Synonym");

                // Search Tables
                CopyExact("SearchStem");
                CopyExact("SearchTerm");
                CopyExact("SearchQuery");
                CopyExact("SearchParsedQuery");
                CopyExact("Search");

                // Topics
                CopyExact("Topic");

                // Rating
                CopyRatingTable();

                // User Profiles
                CopyUserProfileTable();

                // Comments
                CopyExact("Comment");

                // Security
                CopyExact("ExcludedIP");

                // Topic View
                CopyTopicView();

                // Tables copied here are only read from sources of version 4 or later. Older
                // sources instead get defaults for every ProjectSetup row now in the new database.
                if (mOldVersion >= 4)
                {
                    // Stats
                    CopyExact("BrowserStats");
                    CopyExact("OperatingSystemStats");

                    CopyExact("ProjectUsers");

                    CopyExact("ProjectEmailSetup");

                    CopyExact("ManifestSetup");
                    CopyExact("ManifestTasks");
                }
                else
                {
                    // Must run after CopyProjectSetupTable, since it reads the ProjectSetup IDs
                    // from the new database.
                    InsertDefaultTableData();
                }
            }
		}

        #region Copy Table Methods

        /// <summary>
        /// Doubles each closing bracket so a database name can sit inside [ ] in the same-server
        /// SQL; e.g. a]b becomes a]]b and is written [a]]b]. Null passes through unchanged.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name == null ? name : name.Replace("]", "]]");
        }

        /// <summary>
        /// Copies every column of every row of tableName from old to new under the same column
        /// names, keeping identity values, so the target table needs columns of those names. A
        /// table with no identity column makes the SET IDENTITY_INSERT statements fail; those
        /// errors are swallowed and the copy goes ahead.
        /// </summary>
        private void CopyExact(string tableName)
        {
            // If we fail to set identity on, we set it off
            try
            {
                NewCommand.CommandText = String.Format("SET identity_insert {0} ON", tableName);
                NewCommand.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Do nothing
            }

            // Check to see if they are on the same server
            if (IsSameServer)
            {
                // Do the work here
                CopyExactSameServer(tableName);
            }
            else
            {
                OldCommand.CommandText = String.Format("SELECT Count(1) FROM {0}", tableName);
                int count = (int)OldCommand.ExecuteScalar();
                // The row count sets the progress range, and IncProgress below adds one per
                // inserted row, so a table of 250 rows ends at 250 of 250.
                ExecContext.SetProgress(0, count);

                // Holds a format template until the column and parameter lists are known from the
                // reader's field names; it is filled once below with the table, columns and
                // parameter names.
                NewCommand.CommandText = "INSERT INTO {0} ({1}) VALUES ({2})";

                OldCommand.CommandText = String.Format("SELECT * FROM {0}", tableName);
                using (DbDataReader reader = OldCommand.ExecuteReader())
                {
                    StringBuilder columns = new StringBuilder();
                    StringBuilder args = new StringBuilder();

                    bool first = true;
                    // Builds matching lists from the reader's field names; for columns ID and Name
                    // this gives "ID, Name" and "@ID, @Name".
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (!first)
                        {
                            columns.Append(", ");
                            args.Append(", ");
                        }
                        first = false;

                        // Add the columns
                        string column = reader.GetName(i);
                        columns.Append(column);

                        string param = "@" + column;
                        args.Append(param);
                    }

                    // Formatted once, so the same INSERT text serves every row and only the
                    // parameter values change.
                    NewCommand.CommandText = String.Format(NewCommand.CommandText, tableName, columns.ToString(), args.ToString());

                    while (reader.Read())
                    {
                        // Checked before each row so an abort request can end the copy between
                        // inserts; rows already inserted are not removed by this method.
                        ExecContext.ThrowOnAborted();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string column = reader.GetName(i);
                            object value = reader.GetValue(i);

                            // Adds one parameter per column, named to match the @column
                            // placeholders built above.
                            NewWrapper.AddWithValue(NewCommand, column, value);
                        }

                        NewCommand.ExecuteNonQuery();
                        // Clearing is required because the next row adds the same parameter names
                        // again.
                        NewCommand.Parameters.Clear();

                        ExecContext.IncProgress(1);
                    }
                }
            }

            // We try to disable the identity insert field
            try
            {
                // Attempted even when the ON step failed, because SQL Server lets identity insert
                // be on for only one table per session, so leaving it on would block the next
                // table.
                NewCommand.CommandText = String.Format("SET identity_insert {0} OFF", tableName);
                NewCommand.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Copies the whole table in one statement run on the new connection, naming both databases
        /// as [db].dbo.table, so rows never pass through this process. The column list comes from
        /// opening a SELECT * reader on the old table and reading only its field names.
        /// </summary>
        private void CopyExactSameServer(string tableName)
        {
            // Since this is the case we don't want to bog down the server session with network traffic, also copy ids
            ExecContext.SetProgress(-1, -1); // -1 because we do no wish to set it to indeterminate animation

            // 3600 seconds gives the one large INSERT ... SELECT up to an hour; the earlier
            // timeout is put back once it completes.
            int oldCommandTimeout = NewCommand.CommandTimeout;
            NewCommand.CommandTimeout = 3600;

            // Example: new database Db2, table Topic, columns ID and Title, old database Db1 give
            // INSERT INTO [Db2].dbo.Topic (ID, Title) SELECT ID, Title FROM [Db1].dbo.Topic.
            string sqlTemplate = @"
INSERT INTO [{0}].dbo.{1} ({2})
SELECT     {2}
FROM         [{3}].dbo.{1}
";
            StringBuilder columns = new StringBuilder();
            // Only the schema of this reader is used; no row is read before it is closed.
            OldCommand.CommandText = String.Format("SELECT * FROM {0}", tableName);
            using (DbDataReader reader = OldCommand.ExecuteReader())
            {
                bool first = true;
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (!first)
                    {
                        columns.Append(", ");
                    }
                    first = false;

                    // Add the columns
                    string column = reader.GetName(i);
                    columns.Append(column);
                }
            }

            string oldDatabaseName = EscapeIdentifier(OldWrapper.Name);
            string newDatabaseName = EscapeIdentifier(NewWrapper.Name);

            NewCommand.CommandText = String.Format(sqlTemplate, newDatabaseName, tableName, columns.ToString(), oldDatabaseName);
            NewCommand.ExecuteNonQuery();
            NewCommand.Parameters.Clear();

            NewCommand.CommandTimeout = oldCommandTimeout;
        }

        /// <summary>
        /// Row-by-row copy of Rating limited to six named columns, so any other column in the old
        /// table is left behind. Unlike CopyExact, it streams rows even when both databases share
        /// one server, and a failing identity switch throws.
        /// </summary>
        private void CopyRatingTable()
        {
            string tableName = "Rating";

            NewCommand.CommandText = String.Format("SET identity_insert {0} ON", tableName);
            NewCommand.ExecuteNonQuery();

            OldCommand.CommandText = String.Format("SELECT Count(1) FROM {0}", tableName);
            int count = (int)OldCommand.ExecuteScalar();
            ExecContext.SetProgress(0, count);

            NewCommand.CommandText = "INSERT INTO {0} ({1}) VALUES ({2})";

            // The explicit column list sets both what is read and, through the reader's field
            // names, the insert's column list.
            OldCommand.CommandText = String.Format("SELECT ID, TopicID, Rating, Timestamp, UserGuid, Reviewed FROM {0}", tableName);
            using (DbDataReader reader = OldCommand.ExecuteReader())
            {
                StringBuilder columns = new StringBuilder();
                StringBuilder args = new StringBuilder();

                bool first = true;
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (!first)
                    {
                        columns.Append(", ");
                        args.Append(", ");
                    }
                    first = false;

                    // Add the columns
                    string column = reader.GetName(i);
                    columns.Append(column);

                    string param = "@" + column;
                    args.Append(param);
                }

                NewCommand.CommandText = String.Format(NewCommand.CommandText, tableName, columns.ToString(), args.ToString());

                while (reader.Read())
                {
                    ExecContext.ThrowOnAborted();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string column = reader.GetName(i);
                        object value = reader.GetValue(i);

                        NewWrapper.AddWithValue(NewCommand, column, value);
                    }

                    NewCommand.ExecuteNonQuery();
                    NewCommand.Parameters.Clear();

                    ExecContext.IncProgress(1);
                }
            }

            NewCommand.CommandText = String.Format("SET identity_insert {0} OFF", tableName);
            NewCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Rebuilds each profile through UserProfile rather than copying columns. Every field goes
        /// into its Items as text, the profile turns that into a DataTable, and
        /// SqlHelpers.SqlInsert writes it to the new database, which lets fields be renamed or
        /// expanded by source version.
        /// </summary>
        private void CopyUserProfileTable()
        {
            string tableName = "UserProfile";

            NewCommand.CommandText = String.Format("SET identity_insert {0} ON", tableName);
            NewCommand.ExecuteNonQuery();

            OldCommand.CommandText = String.Format("SELECT Count(1) FROM {0}", tableName);
            int count = (int)OldCommand.ExecuteScalar();
            ExecContext.SetProgress(0, count);

            OldCommand.CommandText = String.Format("SELECT * FROM {0}", tableName);
            using (DbDataReader reader = OldCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    UserProfile userProfile = new UserProfile(null);

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string fieldName = reader.GetName(i);
                        object val = reader.GetValue(i);

                        // Version 1 sources name the postal code column Zip; its value is stored
                        // under PostalCode.
                        if (fieldName == "Zip" && mOldVersion == 1)
                        {
                            fieldName = "PostalCode";
                        }
                        else if (fieldName == "Fields" && mOldVersion >= 2)
                        {
                            // From version 2 the Fields column holds XML that UserProfile.Load
                            // reads itself, so it is not added as a single item.
                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.LoadXml(val as string);
                            userProfile.Load(xmlDoc);
                            continue;
                        }
                        // Every other value is stored as its ToString text; a DBNull value becomes
                        // an empty string.
                        userProfile.Items.Add(fieldName, val.ToString());
                    }

                    // Profiles that lack any of these three notification settings get them as
                    // "False", so every inserted profile carries all three.
                    string[] notificationArray = { "CommentReplyNotification", "CommentSameTopicNotification", "CommentSameHelpSystemNotification" };
                    foreach (string notification in notificationArray)
                    {
                        if (!userProfile.Items.ContainsKey(notification))
                        {
                            userProfile.Items.Add(notification, "False");
                        }
                    }

                    DataTable table = userProfile.GetDataTable();
                    // Inserts through the new connection directly rather than NewCommand, so
                    // NewCommand's text and parameters are left untouched.
                    SqlHelpers.SqlInsert(NewWrapper.Connection, table, tableName);
                    ExecContext.IncProgress(1);
                }
            }

            // We try to disable the identity insert field
            NewCommand.CommandText = String.Format("SET identity_insert {0} OFF", tableName);
            // Runs only after every profile has been inserted.
            NewCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Copies ProjectSetup while splitting out its AdminList, ReviewerList and Notify* columns.
        /// The remaining columns are inserted as they are. Each address in the semicolon-separated
        /// admin and reviewer lists becomes a ProjectUsers row for that project, carrying the row's
        /// Notify flags.
        /// </summary>
        private void CopyProjectSetupTable()
        {
            // Have to copy this differently since we need to change the columns notify users and admins

            string tableName = "ProjectSetup";

            NewCommand.CommandText = String.Format("SET identity_insert {0} ON", tableName);
            NewCommand.ExecuteNonQuery();

            OldCommand.CommandText = String.Format("SELECT Count(1) FROM {0}", tableName);
            int count = (int)OldCommand.ExecuteScalar();
            ExecContext.SetProgress(0, count);

            NewCommand.CommandText = "INSERT INTO {0} ({1}) VALUES ({2})";

            OldCommand.CommandText = String.Format("SELECT * FROM {0}", tableName);

            StringList admins = null;
            StringList reviewers = null;
            Dictionary<string, bool> notificationCollection = null;

            // ID of the row being copied, used as ProjectSetupID for its ProjectUsers rows; -1 if
            // the ID can't be read as an integer.
            int projectSetupID = -1;

            using (DbDataReader reader = OldCommand.ExecuteReader())
            {
                StringBuilder columns = new StringBuilder();
                StringBuilder args = new StringBuilder();

                bool first = true;
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string column = reader.GetName(i);
                    // Left out of the insert lists because their values become ProjectUsers rows
                    // instead.
                    if (column == "AdminList" || column == "ReviewerList" || column.StartsWith("Notify"))
                    {
                        continue;
                    }

                    if (!first)
                    {
                        columns.Append(", ");
                        args.Append(", ");
                    }
                    first = false;

                    // Add the columns
                    columns.Append(column);

                    string param = "@" + column;
                    args.Append(param);
                }

                NewCommand.CommandText = String.Format(NewCommand.CommandText, tableName, columns.ToString(), args.ToString());

                while (reader.Read())
                {
                    ExecContext.ThrowOnAborted();

                    // New for each row, so one project's flags don't carry into the next.
                    notificationCollection = new Dictionary<string, bool>();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string column = reader.GetName(i);
                        object value = reader.GetValue(i);
                        if (column == "AdminList")
                        {
                            // Example: "one;two" splits into two entries and gives two
                            // ProjectUsers rows.
                            admins = new StringList(value.ToString(), ';');
                        }
                        else if (column == "ReviewerList")
                        {
                            reviewers = new StringList(value.ToString(), ';');
                        }
                        else if (column.StartsWith("Notify"))
                        {
                            // Read as a bool, with false as the default passed to
                            // SqlHelpers.GetSafeDBValue.
                            notificationCollection.Add(column, SqlHelpers.GetSafeDBValue(value, false));
                        }
                        else
                        {
                            if (column == "ID")
                            {
                                projectSetupID = SqlHelpers.GetValueInt(value, -1);
                            }
                            NewWrapper.AddWithValue(NewCommand, column, value);
                        }
                    }

                    // The ProjectSetup row goes in first, keeping its source ID under identity
                    // insert, and the ProjectUsers rows below reuse that same ID.
                    NewCommand.ExecuteNonQuery();
                    NewCommand.Parameters.Clear();

                    // Insert the admins and reviewers
                    using (DbCommand command = NewWrapper.CreateCommand())
                    {
                        // A separate command is used so that NewCommand keeps its formatted INSERT
                        // for the next ProjectSetup row.
                        command.CommandText = "INSERT INTO ProjectUsers (ProjectSetupID, EmailAddress, NotifySearchNoResultsEnabled, NotifyTopicRatedEnabled, NotifyCommentSubmittedEnabled, NotifyCommentStatusChangedEnabled, NotifyCshCallEnabled, NotifyManifest) VALUES (@ProjectSetupID, @EmailAddress, @NotifySearchNoResultsEnabled, @NotifyTopicRatedEnabled, @NotifyCommentSubmittedEnabled, @NotifyCommentStatusChangedEnabled, @NotifyCshCallEnabled, @NotifyManifest)";

                        // Admins and reviewers get the same flags; an address in both lists is
                        // inserted twice.
                        foreach (string admin in admins)
                        {
                            NewWrapper.AddWithValue(command, "ProjectSetupID", projectSetupID);
                            NewWrapper.AddWithValue(command, "EmailAddress", admin);
                            AddNotificationValue(NewWrapper, command, "NotifySearchNoResultsEnabled", notificationCollection);
                            AddNotificationValue(NewWrapper, command, "NotifyTopicRatedEnabled", notificationCollection);
                            AddNotificationValue(NewWrapper, command, "NotifyCommentSubmittedEnabled", notificationCollection);
                            AddNotificationValue(NewWrapper, command, "NotifyCommentStatusChangedEnabled", notificationCollection);
                            AddNotificationValue(NewWrapper, command, "NotifyCshCallEnabled", notificationCollection);
                            AddNotificationValue(NewWrapper, command, "NotifyManifest", notificationCollection);

                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }

                        foreach (string reviewer in reviewers)
                        {
                            NewWrapper.AddWithValue(command, "ProjectSetupID", projectSetupID);
                            NewWrapper.AddWithValue(command, "EmailAddress", reviewer);
                            AddNotificationValue(NewWrapper, command, "NotifySearchNoResultsEnabled", notificationCollection);
                            AddNotificationValue(NewWrapper, command, "NotifyTopicRatedEnabled", notificationCollection);
                            AddNotificationValue(NewWrapper, command, "NotifyCommentSubmittedEnabled", notificationCollection);
                            AddNotificationValue(NewWrapper, command, "NotifyCommentStatusChangedEnabled", notificationCollection);
                            AddNotificationValue(NewWrapper, command, "NotifyCshCallEnabled", notificationCollection);
                            AddNotificationValue(NewWrapper, command, "NotifyManifest", notificationCollection);

                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }
                    }

                    ExecContext.IncProgress(1);
                }
            }

            // Turned off only after every ProjectSetup row and its users are in.
            NewCommand.CommandText = String.Format("SET identity_insert {0} OFF", tableName);
            NewCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds the flag the source row held under this name, or false when that Notify column was
        /// absent; e.g. an older ProjectSetup without NotifyManifest gives false.
        /// </summary>
        private void AddNotificationValue(DatabaseWrapper wrapper, DbCommand command, string notification, Dictionary<string, bool> tableNotifications)
        {
            bool notificationValue = tableNotifications.ContainsKey(notification) ? tableNotifications[notification] : false;
            wrapper.AddWithValue(command, notification, notificationValue);
        }

        /// <summary>
        /// Copies TopicView and moves its BrowserName, BrowserVersion and OperatingSystem columns
        /// out into one BrowserStats row and one OperatingSystemStats row per view, each with the
        /// view's TopicID and Timestamp. UserAgentID is dropped.
        /// </summary>
        private void CopyTopicView()
        {
            string tableName = "TopicView";

            NewCommand.CommandText = String.Format("SET identity_insert {0} ON", tableName);
            NewCommand.ExecuteNonQuery();

            // Check to see if they are on the same server
            if (IsSameServer)
            {
                // Do the work here
                CopyTopicViewSameServer();
            }
            else
            {
                OldCommand.CommandText = String.Format("SELECT Count(1) FROM {0}", tableName);
                int count = (int)OldCommand.ExecuteScalar();
                ExecContext.SetProgress(0, count);

                NewCommand.CommandText = "INSERT INTO {0} ({1}) VALUES ({2})";

                OldCommand.CommandText = String.Format("SELECT * FROM {0}", tableName);
                using (DbDataReader reader = OldCommand.ExecuteReader())
                {
                    StringBuilder columns = new StringBuilder();
                    StringBuilder args = new StringBuilder();

                    bool first = true;

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string column = reader.GetName(i);

                        // Skip on the browser stats column for now
                        if (column == "BrowserName" ||
                            column == "BrowserVersion" ||
                            column == "OperatingSystem" ||
                            column == "UserAgentID"
                        )
                        {
                            continue;
                        }

                        if (!first)
                        {
                            columns.Append(", ");
                            args.Append(", ");
                        }
                        first = false;

                        // Add the columns
                        columns.Append(column);

                        string param = "@" + column;
                        args.Append(param);
                    }

                    NewCommand.CommandText = String.Format(NewCommand.CommandText, tableName, columns.ToString(), args.ToString());

                    // Keep this around
                    string browserName = string.Empty;
                    string browserVersion = string.Empty;
                    string operatingSystem = string.Empty;
                    // Fallbacks for the stats rows when TopicID or Timestamp can't be read: -1 and
                    // the current time.
                    int topicID = -1;
                    DateTime timeStamp = DateTime.Now;

                    while (reader.Read())
                    {
                        ExecContext.ThrowOnAborted();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string column = reader.GetName(i);
                            object value = reader.GetValue(i);

                            // Save these three for later
                            if (column == "BrowserName")
                            {
                                // "as string" turns a DBNull value into null, which is then passed
                                // to the stats insert.
                                browserName = value as string;
                            }
                            else if (column == "BrowserVersion")
                            {
                                browserVersion = value as string;
                            }
                            else if (column == "OperatingSystem")
                            {
                                operatingSystem = value as string;
                            }
                            else if (column != "UserAgentID")
                            {
                                if (column == "TopicID")
                                {
                                    topicID = SqlHelpers.GetValueInt(value, -1);
                                }
                                else if (column == "Timestamp")
                                {
                                    // The current time is the fallback passed to GetValueDateTime.
                                    timeStamp = SqlHelpers.GetValueDateTime(value, DateTime.Now);
                                }
                                NewWrapper.AddWithValue(NewCommand, column, value);
                            }
                        }

                        // The TopicView row is inserted before its two stats rows.
                        NewCommand.ExecuteNonQuery();
                        NewCommand.Parameters.Clear();

                        // Insert the two other stats tables
                        using (DbCommand statsCommand = NewWrapper.CreateCommand())
                        {
                            // No column list, so the four values fill the table's columns in their
                            // declared order.
                            statsCommand.CommandText = "INSERT INTO BrowserStats VALUES (@TopicID, @Timestamp, @BrowserName, @BrowserVersion)";
                            NewWrapper.AddWithValue(statsCommand, "TopicID", topicID);
                            NewWrapper.AddWithValue(statsCommand, "Timestamp", timeStamp);
                            NewWrapper.AddWithValue(statsCommand, "BrowserName", browserName);
                            NewWrapper.AddWithValue(statsCommand, "BrowserVersion", browserVersion);
                            statsCommand.ExecuteNonQuery();

                            // Cleared because the second insert reuses the TopicID and Timestamp
                            // names.
                            statsCommand.Parameters.Clear();

                            statsCommand.CommandText = "INSERT INTO OperatingSystemStats VALUES (@TopicID, @Timestamp, @OperatingSystem)";
                            NewWrapper.AddWithValue(statsCommand, "TopicID", topicID);
                            NewWrapper.AddWithValue(statsCommand, "Timestamp", timeStamp);
                            NewWrapper.AddWithValue(statsCommand, "OperatingSystem", operatingSystem);
                            statsCommand.ExecuteNonQuery();
                        }

                        ExecContext.IncProgress(1);
                    }
                }
            }

            NewCommand.CommandText = String.Format("SET identity_insert {0} OFF", tableName);
            NewCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Same-server form of CopyTopicView, in three statements that each read the whole old
        /// TopicView. The first copies the view columns with their IDs; the next two fill
        /// BrowserStats and OperatingSystemStats from the browser and system columns.
        /// </summary>
        private void CopyTopicViewSameServer()
        {
            // Since this is the case we don't want to bog down the server session with network traffic, also copy ids
            ExecContext.SetProgress(-1, -1); // -1 because we do no wish to set it to indeterminate animation

            int oldCommandTimeout = NewCommand.CommandTimeout;
            NewCommand.CommandTimeout = 3600;

            // Insert the topic view into the new table
            string sqlTemplate = @"
INSERT INTO [{0}].dbo.TopicView
                      (ID, TopicID, Timestamp, IPAddress, Referrer, CSHID, EventType)
SELECT     ID, TopicID, Timestamp, IPAddress, Referrer, CSHID, EventType
FROM         [{1}].dbo.TopicView
";
            string oldDatabaseName = EscapeIdentifier(OldWrapper.Name);
            string newDatabaseName = EscapeIdentifier(NewWrapper.Name);

            NewCommand.CommandText = String.Format(sqlTemplate, newDatabaseName, oldDatabaseName);
            NewCommand.ExecuteNonQuery();
            NewCommand.Parameters.Clear();

            // Insert the browser stats into the new table
            sqlTemplate = @"
INSERT INTO [{0}].dbo.BrowserStats
                      (TopicID, [Timestamp], BrowserName, BrowserVersion)
SELECT     TopicID, [Timestamp], BrowserName, BrowserVersion
FROM         [{1}].dbo.TopicView
";
            NewCommand.CommandText = String.Format(sqlTemplate, newDatabaseName, oldDatabaseName);
            NewCommand.ExecuteNonQuery();
            NewCommand.Parameters.Clear();

            // Insert the operating system table into the new table
            sqlTemplate = @"
INSERT INTO [{0}].dbo.OperatingSystemStats
                      (TopicID, [Timestamp], OperatingSystem)
SELECT     TopicID, [Timestamp], OperatingSystem
FROM         [{1}].dbo.TopicView
";
            NewCommand.CommandText = String.Format(sqlTemplate, newDatabaseName, oldDatabaseName);
            NewCommand.ExecuteNonQuery();
            NewCommand.Parameters.Clear();

            NewCommand.CommandTimeout = oldCommandTimeout;
        }

        /// <summary>
        /// Reads every ProjectSetup ID now in the new database, then inserts default email
        /// notifications and a default manifest for each through LiveHelpServerController. The IDs
        /// are collected first so the reader is closed before the inserts run on the same
        /// connection.
        /// </summary>
        private void InsertDefaultTableData()
        {
            List<int> projectSetupIDList = new List<int>();

            using (DbCommand command = NewWrapper.CreateCommand())
            {
                command.CommandText = "SELECT ID FROM ProjectSetup";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // -1 is the fallback for an unreadable ID and is passed on like any other.
                        int projectSetupID = SqlHelpers.GetValueInt(reader.GetValue(0), -1);
                        projectSetupIDList.Add(projectSetupID);
                    }
                }
            }

            // Insert the default notification data
            foreach (int projectSetupID in projectSetupIDList)
            {
                LiveHelpServerController.InsertEmailNotifications(NewWrapper, projectSetupID);
                LiveHelpServerController.InsertDefaultManifest(NewWrapper.Connection, projectSetupID);
            }
        }

        /// <summary>
        /// Reads the email text, subject and options from the first Admin row of the old database
        /// and writes them to every Admin row of the new one. Null columns take the
        /// EmailNotifications registration defaults; if the old table has no row, all three are
        /// written as empty strings.
        /// </summary>
        private void ImportAdminEmailSettings()
        {
            string emailText = String.Empty;
            string emailSubject = String.Empty;
            string emailOptions = String.Empty;
            // Cleared because OldCommand is shared, and this query takes no parameters.
            OldCommand.Parameters.Clear();
            OldCommand.CommandText = "SELECT EmailText, EmailSubject, EmailOptions FROM Admin";
            using (DbDataReader reader = OldCommand.ExecuteReader())
            {
                if (reader.Read())
                {
                    emailText = SqlHelpers.GetSafeDBValue(reader["EmailText"], EmailNotifications.smRegistrationEmail);
                    emailSubject = SqlHelpers.GetSafeDBValue(reader["EmailSubject"], EmailNotifications.smRegistrationEmailSubject);
                    emailOptions = SqlHelpers.GetSafeDBValue(reader["EmailOptions"], EmailNotifications.smRegistrationEmailOptions);
                }
            }

            using (DbCommand newCommand = NewWrapper.CreateCommand())
            {
                newCommand.CommandText = "UPDATE Admin SET EmailText = @EmailText, EmailSubject = @EmailSubject, EmailOptions = @EmailOptions";
                NewWrapper.AddWithValue(newCommand, "EmailText", emailText);
                NewWrapper.AddWithValue(newCommand, "EmailSubject", emailSubject);
                NewWrapper.AddWithValue(newCommand, "EmailOptions", emailOptions);
                newCommand.ExecuteNonQuery();
            }
        }

        #endregion

        #region Threaded Job

        /// <summary>
        /// Runs the whole import on the job thread and returns true; any exception from Import,
        /// including an abort, propagates to the caller.
        /// </summary>
        public override object DoThreadedJob(object arg)
        {
            Import();

            return true;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes both wrappers and both commands and sets them to null, so a second call does
        /// nothing and a later Import would find no connections.
        /// </summary>
        protected virtual void Clear()
        {
            if (NewWrapper != null)
            {
                NewWrapper.Dispose();
                NewWrapper = null;
            }

            if (OldWrapper != null)
            {
                OldWrapper.Dispose();
                OldWrapper = null;
            }

            if (NewCommand != null)
            {
                NewCommand.Dispose();
                NewCommand = null;
            }

            if (OldCommand != null)
            {
                OldCommand.Dispose();
                OldCommand = null;
            }
        }

        private bool mDisposed = false;

        /// <summary>
        /// Runs Clear at most once; the flag is set before the work, so a repeated Dispose returns
        /// at once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.mDisposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                mDisposed = true;
                if (disposing)
                {
                    // Dispose managed resources.
                    Clear();
                }
            }
        }

        public void Dispose()
        {
            // Dispose both managed and unmanaged resources
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
