/*
 * Exercises DatabaseCreator against the new server each test gets from HostTest. A fresh Run
 * builds the data file, every table, version 5 and the login's roles. A second Run on an existing
 * database keeps its rows and adds the IIS logins. GetLoginName picks the IIS account only under
 * manual authentication. Drop, DropIfExists and UninstallDatabase remove either the named database
 * or the one recorded in the registry.
 */
using System;
using System.Data.Common;
using System.IO;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpInstallerKit;
using TELTATRO.LiveHelpServerKit;
using Xunit;

namespace Tests
{
	public class DatabaseCreatorTests : HostTest
	{
		/// <summary>
		/// Every table a new database must hold; the test selects from each one, so a missing table
		/// fails the query itself rather than an assertion.
		/// </summary>
		private static readonly string[] smTables = { "Admin", "ProjectSetup", "ProjectUsers", "ProjectEmailSetup", "ManifestSetup", "ManifestTasks",
			"Synonym", "SearchStem", "SearchTerm", "SearchQuery", "SearchParsedQuery", "Search", "Topic", "Rating", "BrowserStats",
			"OperatingSystemStats", "UserProfile", "TopicView", "Comment", "ExcludedIP" };

		/// <summary>
		/// A login counts as set up when both the server and the database list it and its roles are
		/// exactly reader and writer, compared in name order.
		/// </summary>
		private void AssertSecurity(string databaseName, string login)
		{
			Assert.Contains(login, Sql(mServer, "master", "SELECT name FROM sys.server_principals"));
			Assert.Contains(login, Sql(mServer, databaseName, "SELECT name FROM sys.database_principals"));
			Assert.Equal(new[] { "db_datareader", "db_datawriter" }, Sql(mServer, "master", String.Format(
				"SELECT role FROM sys.database_role_members WHERE db = '{0}' AND member = '{1}' ORDER BY role", databaseName, login)));
		}

		[Fact]
		public void RunCreatesTheSchemaTheVersionAndTheSecurity()
		{
			// The data files go to a folder named after this test's server, so each test gets a
			// folder of its own.
			string location = Path.Combine(smBase, "Data" + mServer);
			Directory.CreateDirectory(location);
			var creator = new DatabaseCreator { ServerName = mServer, DatabaseName = "Feedback", Username = "pulse", DatabaseLocation = new Url(location) };
			creator.Run();

			Assert.True(File.Exists(Path.Combine(location, "Feedback.mdf")));
			foreach (string table in smTables)
			{
				Sql(mServer, "Feedback", "SELECT COUNT(*) FROM " + table);
			}
			// The new schema is stamped as version 5 in Admin's single row.
			Assert.Equal(new[] { "5" }, Sql(mServer, "Feedback", "SELECT Version FROM Admin"));
			// With SQL authentication alone, the named user is the only login.
			Assert.Equal(new[] { "pulse" }, creator.DatabaseLogins);
			AssertSecurity("Feedback", "pulse");
		}

		[Fact]
		public void RunOnAnExistingDatabaseOnlySetsUpTheSecurity()
		{
			var creator = Create("Feedback");
			// A row added before the second Run shows that Run leaves existing data in place.
			Sql(mServer, "Feedback", "INSERT INTO Topic (Title) VALUES ('kept')");
			creator.IisManualAuthentication = true;
			creator.IisDomain = "CORP";
			creator.IisUsername = "web";
			creator.Run();

			Assert.Equal(new[] { "kept" }, Sql(mServer, "Feedback", "SELECT Title FROM Topic"));
			Assert.Equal(new[] { "5" }, Sql(mServer, "Feedback", "SELECT Version FROM Admin"));
			// Under manual IIS authentication, the domain's machine account (the computer name
			// followed by $) is granted access as well as the IIS user.
			string machineLogin = @"CORP\" + Environment.MachineName + "$";
			// Logins build up across both Runs: first the SQL user from Create, then the IIS user,
			// then the machine account.
			Assert.Equal(new[] { "pulse", @"CORP\web", machineLogin }, creator.DatabaseLogins);
			AssertSecurity("Feedback", @"CORP\web");
			AssertSecurity("Feedback", machineLogin);
		}

		[Fact]
		public void GetLoginNameTakesIisManualAuthenticationBeforeTheSqlUser()
		{
			var creator = new DatabaseCreator { Username = "pulse", IisDomain = "CORP", IisUsername = "web" };
			Assert.Equal("pulse", creator.GetLoginName());
			creator.IisManualAuthentication = true;
			Assert.Equal(@"CORP\web", creator.GetLoginName());
		}

		[Fact]
		public void DropsTheNamedOrTheRecordedDatabase()
		{
			Create("Feedback");
			Create("Recorded");
			// The install record names a web site, and that site's configuration names the
			// database "Recorded"; a creator given only a server takes its database from there.
			Registry.TorbeTraSharedLocalMachine.Set("PulseServerWebSite", "Default Web Site");
			new FeedbackServerWebSiteConfiguration("Default Web Site", "/") { SQLServer = mServer, DatabaseName = "Recorded" }.Save();

			var creator = new DatabaseCreator { ServerName = mServer, DatabaseName = "Feedback" };
			creator.Drop();
			// A second Drop of the same database fails with a DbException, while DropIfExists on
			// it does not throw.
			Assert.ThrowsAny<DbException>(() => creator.Drop());
			creator.DropIfExists();
			var recorded = new DatabaseCreator { ServerName = mServer };
			Assert.Equal("Recorded", recorded.DatabaseName);
			recorded.UninstallDatabase();

			// After both removals the server lists no databases, and only master.mdf is left in
			// its folder.
			Assert.Empty(Sql(mServer, "master", "SELECT name FROM sys.databases"));
			Assert.Equal(new[] { "master.mdf" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(smBase, "SqlServers", mServer)), Path.GetFileName));
			// Run against a server that does not exist fails with a DbException.
			Assert.ThrowsAny<DbException>(() => new DatabaseCreator { ServerName = "NoSuchServer", DatabaseName = "Feedback" }.Run());
		}
	}
}
