/*
 * Checks DatabaseImporter and DatabaseCreator.ImportData by filling an old database and comparing
 * it with a new one made by Create. A source at the same version is copied table by table
 * unchanged. An older source is built from the current schema, reshaped by smOldShape and stamped
 * with a lower version. Its moved columns must then be spread into the newer tables: the
 * ProjectSetup address lists become ProjectUsers rows, TopicView's browser and system columns fill
 * the two stats tables, and each project gains default email and manifest setups. Rows are
 * compared as the "|"-joined strings that Sql returns, so the order and every value must match.
 */
using TELTATRO.LiveHelpInstallerKit;
using TELTATRO.LiveHelpServerKit;
using Xunit;

namespace Tests
{
	public class DatabaseImporterTests : HostTest
	{
		/// <summary>
		/// A few rows in each table that every version has, with a gap in the topic IDs.
		/// </summary>
		private const string smRows = @"INSERT INTO ProjectSetup (Name) VALUES ('Help');
INSERT INTO Synonym (Term, Synonyms) VALUES ('car', 'auto');
INSERT INTO SearchStem (Stem) VALUES ('car');
INSERT INTO SearchTerm (SearchStemID, Term) VALUES (1, 'cars');
INSERT INTO SearchQuery (Query) VALUES ('cars');
INSERT INTO SearchParsedQuery (SearchQueryID, SearchTermID) VALUES (1, 1);
INSERT INTO Search (ProjectSetupID, SearchQueryID, Timestamp, ResultCount) VALUES (1, 1, '2020-01-02 03:04:05', 3);
INSERT INTO Topic (ProjectSetupID, Title, Url) VALUES (1, 'Gone', 'gone.htm');
INSERT INTO Topic (ProjectSetupID, Title, Url) VALUES (1, 'Start', 'start.htm');
DELETE FROM Topic WHERE Title = 'Gone';
INSERT INTO Rating (TopicID, Rating, Timestamp, Reviewed) VALUES (2, 4, '2020-01-02 03:04:05', 1);
INSERT INTO Comment (TopicID, Timestamp, CommentText) VALUES (2, '2020-01-02 03:04:05', 'Nice');
INSERT INTO ExcludedIP (IPAddress) VALUES ('10.0.0.1');
UPDATE Admin SET EmailText = 'Welcome', EmailSubject = 'Hello', EmailOptions = 'html';";

		/// <summary>
		/// What versions before 4 had: lists and notify flags in ProjectSetup, browser and system in TopicView, no newer tables.
		/// </summary>
		private const string smOldShape = @"ALTER TABLE ProjectSetup ADD AdminList nvarchar(255);
ALTER TABLE ProjectSetup ADD ReviewerList nvarchar(255);
ALTER TABLE ProjectSetup ADD NotifyTopicRatedEnabled bit;
ALTER TABLE ProjectSetup ADD NotifyManifest bit;
ALTER TABLE TopicView ADD BrowserName nvarchar(255);
ALTER TABLE TopicView ADD BrowserVersion nvarchar(50);
ALTER TABLE TopicView ADD OperatingSystem nvarchar(255);
ALTER TABLE TopicView ADD UserAgentID int;
ALTER TABLE Rating ADD Comment ntext;
ALTER TABLE UserProfile DROP COLUMN CommentReplyNotification;
ALTER TABLE UserProfile DROP COLUMN CommentSameTopicNotification;
ALTER TABLE UserProfile DROP COLUMN CommentSameHelpSystemNotification;
DROP TABLE ProjectUsers;
DROP TABLE ProjectEmailSetup;
DROP TABLE ManifestSetup;
DROP TABLE ManifestTasks;
DROP TABLE BrowserStats;
DROP TABLE OperatingSystemStats;";

		/// <summary>
		/// The UPDATE runs before the "Empty" project is inserted, so only project 1 gets the lists
		/// and the flag. The admin list has stray spaces and an empty entry between semicolons. The
		/// rating carries a comment that the new Rating table has no column for. The view carries
		/// browser and system data.
		/// </summary>
		private const string smOldRows = @"UPDATE ProjectSetup SET AdminList = ' a@example.com ;; b@example.com', ReviewerList = 'r@example.com', NotifyTopicRatedEnabled = 1;
INSERT INTO ProjectSetup (Name, AdminList) VALUES ('Empty', '');
INSERT INTO Rating (TopicID, Rating, Timestamp, Reviewed, Comment) VALUES (2, 1, '2020-01-02 03:04:05', 0, 'left behind');
INSERT INTO TopicView (TopicID, Timestamp, IPAddress, BrowserName, BrowserVersion, OperatingSystem, UserAgentID) VALUES (2, '2020-01-02 03:04:05', '10.0.0.2', 'Firefox', '99', 'Linux', 7);";

		/// <summary>
		/// Builds an old database: create it at the current schema, reshape it to the pre-4 form,
		/// fill it, then stamp the given version into Admin.
		/// </summary>
		private void CreateOld(string server, string databaseName, int version)
		{
			Create(databaseName, server);
			// The scripts run as one batch in this order, because smOldRows writes to columns that
			// smOldShape adds.
			Sql(server, databaseName, smOldShape + smRows + smOldRows + "UPDATE Admin SET Version = " + version);
		}

		private void AssertCopied(string oldServer, string oldQuery, string newTable)
		{
			// The old query picks and orders the columns to match the new table's SELECT *, so a
			// lost or misplaced column shows as a mismatch.
			Assert.Equal(Sql(oldServer, "Old", oldQuery), Sql(mServer, "New", "SELECT * FROM " + newTable));
		}

		[Fact]
		public void ImportDataCopiesTheSameVersionExactly()
		{
			Create("Old");
			// Besides the common rows, this fills each table that only newer versions have, so a
			// full copy can be checked for all of them.
			Sql(mServer, "Old", smRows + @"INSERT INTO ProjectUsers (ProjectSetupID, EmailAddress, NotifyManifest) VALUES (1, 'a@example.com', 1);
INSERT INTO ProjectEmailSetup (ProjectSetupID, EmailSubject) VALUES (1, 'Hi');
INSERT INTO ManifestSetup (ProjectSetupID, Enabled) VALUES (1, 1);
INSERT INTO ManifestTasks (ManifestSetupID, Name) VALUES (1, 'Review');
INSERT INTO BrowserStats VALUES (2, '2020-01-02 03:04:05', 'Firefox', '99');
INSERT INTO OperatingSystemStats VALUES (2, '2020-01-02 03:04:05', 'Linux');
INSERT INTO UserProfile (EmailAddress, PostalCode, CommentReplyNotification, Fields) VALUES ('ann@example.com', '12345', 1, '<Fields />');
INSERT INTO TopicView (TopicID, Timestamp, IPAddress) VALUES (2, '2020-01-02 03:04:05', '10.0.0.2');");
			var creator = Create("New");

			// ImportData reports a successful copy as true.
			Assert.True(creator.ImportData(mServer, "Old", null, null));
			foreach (string table in new[] { "ProjectSetup", "Synonym", "SearchStem", "SearchTerm", "SearchQuery", "SearchParsedQuery", "Search", "Topic", "Rating",
				"BrowserStats", "OperatingSystemStats", "UserProfile", "TopicView", "Comment", "ExcludedIP", "ManifestSetup", "ManifestTasks", "ProjectEmailSetup", "ProjectUsers" })
			{
				AssertCopied(mServer, "SELECT * FROM " + table, table);
			}
			// Admin is checked only through the three email columns that smRows set.
			Assert.Equal(new[] { "Welcome|Hello|html" }, Sql(mServer, "New", "SELECT EmailText, EmailSubject, EmailOptions FROM Admin"));
			// The rows are there already: the import fails, and the dialog says so
			Assert.False(creator.ImportData(mServer, "Old", null, null));
		}

		[Fact]
		public void ImportUpgradesVersion3FromAnotherServer()
		{
			// The old database is on a second, new server, so the copy crosses servers.
			string oldServer = NewServer();
			CreateOld(oldServer, "Old", 3);
			// The profile's extra items sit in the Fields XML, which must arrive unchanged.
			Sql(oldServer, "Old", "INSERT INTO UserProfile (EmailAddress, PostalCode, Fields) VALUES ('ann@example.com', '12345', '<Fields><FirstName>Ann</FirstName></Fields>')");
			Create("New");
			// The target server and database come before the source ones among the arguments, and
			// the importer is disposed after Import.
			using (var importer = new DatabaseImporter(null, mServer, "New", null, null, oldServer, "Old", null, null))
			{
				importer.Import();
			}

			// Tables whose shape did not change between versions are copied column for column.
			foreach (string table in new[] { "Synonym", "SearchStem", "SearchTerm", "SearchQuery", "SearchParsedQuery", "Search", "Topic", "Comment", "ExcludedIP" })
			{
				AssertCopied(oldServer, "SELECT * FROM " + table, table);
			}
			// Only the columns the current ProjectSetup keeps are compared, since the lists and
			// flags move to other tables.
			AssertCopied(oldServer, "SELECT ID, Name FROM ProjectSetup", "ProjectSetup");
			AssertCopied(oldServer, "SELECT ID, TopicID, Rating, Timestamp, UserGuid, Reviewed FROM Rating", "Rating");
			// TopicView keeps its other columns, while its browser and system columns feed
			// BrowserStats and OperatingSystemStats, one row per view.
			AssertCopied(oldServer, "SELECT ID, TopicID, Timestamp, IPAddress, Referrer, CSHID, EventType FROM TopicView", "TopicView");
			AssertCopied(oldServer, "SELECT TopicID, Timestamp, BrowserName, BrowserVersion FROM TopicView", "BrowserStats");
			AssertCopied(oldServer, "SELECT TopicID, Timestamp, OperatingSystem FROM TopicView", "OperatingSystemStats");
			Assert.Equal(new[] { "1|a@example.com|True|False|False", "1|b@example.com|True|False|False", "1|r@example.com|True|False|False" },
				Sql(mServer, "New", "SELECT ProjectSetupID, EmailAddress, NotifyTopicRatedEnabled, NotifyManifest, NotifyCshCallEnabled FROM ProjectUsers"));
			// The three notification columns are missing in the old shape and arrive as False.
			Assert.Equal(new[] { "1|ann@example.com|12345|False|False|False|<Fields><FirstName>Ann</FirstName></Fields>" },
				Sql(mServer, "New", "SELECT ID, EmailAddress, PostalCode, CommentReplyNotification, CommentSameTopicNotification, CommentSameHelpSystemNotification, Fields FROM UserProfile"));
			// Every project, including the one with an empty list, gets an email setup holding the
			// registration defaults and a disabled manifest setup.
			string defaults = "|" + EmailNotifications.smRegistrationEmailSubject + "|" + EmailNotifications.smRegistrationEmail;
			Assert.Equal(new[] { "1" + defaults, "2" + defaults }, Sql(mServer, "New", "SELECT ProjectSetupID, EmailSubject, EmailText FROM ProjectEmailSetup"));
			Assert.Equal(new[] { "1|False", "2|False" }, Sql(mServer, "New", "SELECT ProjectSetupID, Enabled FROM ManifestSetup"));
		}

		[Fact]
		public void ImportTakesTheZipOfVersion1AsPostalCodeOnTheSameServer()
		{
			// Version 1 goes further back: UserProfile has Zip in place of PostalCode and has no
			// Fields column. Here source and target share one server.
			CreateOld(mServer, "Old", 1);
			Sql(mServer, "Old", @"ALTER TABLE UserProfile DROP COLUMN PostalCode;
ALTER TABLE UserProfile DROP COLUMN Fields;
ALTER TABLE UserProfile ADD Zip nvarchar(50);
INSERT INTO UserProfile (EmailAddress, Zip) VALUES ('ann@example.com', '12345');");
			Create("New");
			using (var importer = new DatabaseImporter(null, mServer, "New", null, null, mServer, "Old", null, null))
			{
				importer.Import();
			}

			// The Zip value lands in PostalCode, and the missing Fields becomes an empty "<Fields
			// />" document.
			Assert.Equal(new[] { "ann@example.com|12345|False|<Fields />" }, Sql(mServer, "New", "SELECT EmailAddress, PostalCode, CommentReplyNotification, Fields FROM UserProfile"));
			AssertCopied(mServer, "SELECT ID, TopicID, Timestamp, IPAddress, Referrer, CSHID, EventType FROM TopicView", "TopicView");
			AssertCopied(mServer, "SELECT TopicID, Timestamp, BrowserName, BrowserVersion FROM TopicView", "BrowserStats");
		}
	}
}
