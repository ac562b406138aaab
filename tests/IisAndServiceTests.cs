/*
 * Covers the install steps outside the database. IsInstalled is true for the recorded database on
 * the default site, and false for a missing database or another site. GetLoginName sets up
 * PulseAppPool and picks its account by the IIS version in the registry. SetupMaintenance
 * registers the feedback service once. Uninstall removes the service, the application and the
 * registry record the install left.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpInstallerKit;
using TELTATRO.LiveHelpServerKit;
using Xunit;

namespace Tests
{
	public class IisAndServiceTests : HostTest
	{
		/// <summary>
		/// Each service created through sc.exe shows up as a file here named after it, holding its
		/// program path.
		/// </summary>
		private static readonly string smService = Path.Combine(smBase, "services", "TorbeTra Pulse Management Service");

		[Fact]
		public void IsInstalledNeedsTheDatabaseAndThePulseVirtualDirectory()
		{
			Create("Feedback");
			var conf = new FeedbackServerWebSiteConfiguration("Default Web Site", "/") { SQLServer = mServer, DatabaseName = "Feedback" };
			Assert.True(DatabaseCreator.IsInstalled(conf));
			conf.DatabaseName = "Missing";
			Assert.False(DatabaseCreator.IsInstalled(conf));
			Assert.False(DatabaseCreator.IsInstalled(new FeedbackServerWebSiteConfiguration("Other Web Site", "/") { SQLServer = mServer, DatabaseName = "Feedback" }));
		}

		[Fact]
		public void GetLoginNameAcquiresThePulseAppPoolWithTheAccountForTheIisVersion()
		{
			var creator = new DatabaseCreator();
			// On IIS 10 the login is the pool's own identity.
			Assert.Equal(@"IIS AppPool\PulseAppPool", creator.GetLoginName());
			// With the configuration's Classic mode replaced by Integrated and IIS at 7.0, the
			// login becomes NETWORK SERVICE.
			File.WriteAllText(smIisConfiguration, File.ReadAllText(smIisConfiguration).Replace("Classic", "Integrated"));
			SetIisVersion(7, 0);
			Assert.Equal(@"NT AUTHORITY\NETWORK SERVICE", creator.GetLoginName());

			// The pool still ends up Classic, .NET 4, 32-bit and running as NetworkService, so
			// GetLoginName rewrote the mode changed above.
			var pool = XDocument.Load(smIisConfiguration).Descendants("applicationPools").Elements().Single(e => (string)e.Attribute("name") == "PulseAppPool");
			Assert.Equal("Classic", (string)pool.Attribute("managedPipelineMode"));
			Assert.Equal("v4.0", (string)pool.Attribute("managedRuntimeVersion"));
			Assert.Equal("true", (string)pool.Attribute("enable32BitAppOnWin64"));
			Assert.Equal("NetworkService", (string)pool.Element("processModel").Attribute("identityType"));
		}

		[Fact]
		public void SetupMaintenanceRegistersTheServiceOnceAndUninstallRemovesIt()
		{
			new DatabaseCreator().SetupMaintenance();
			Assert.Contains(Path.Combine(smBase, "WindowsService.FeedbackServer.exe"), File.ReadAllText(smService));
			// A second registration fails, since sc.exe exits non-zero and that is thrown as
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => new DatabaseCreator().SetupMaintenance());
			DatabaseCreator.UninstallFeedbackServerService();
			Assert.False(File.Exists(smService));
			// Removing a service that is already gone does not throw.
			DatabaseCreator.UninstallFeedbackServerService();
		}

		[Fact]
		public void UninstallRemovesWhatTheInstallRecorded()
		{
			Create("Feedback").SetupMaintenance();
			// Uninstall reads the recorded site and SQL server, plus that site's database
			// settings.
			Registry.TorbeTraSharedLocalMachine.Set("PulseServerWebSite", "Default Web Site");
			Registry.TorbeTraSharedLocalMachine.Set("PulseServerSQLServer", mServer);
			new FeedbackServerWebSiteConfiguration("Default Web Site", "/") { SQLServer = mServer, DatabaseName = "Feedback" }.Save();
			new DatabaseCreator().Uninstall();

			Assert.False(File.Exists(smService));
			var applications = XDocument.Load(smIisConfiguration).Descendants("application").Select(e => (string)e.Attribute("path"));
			// Only the site's root application is left.
			Assert.Equal(new[] { "/" }, applications);
			Assert.Null(new FeedbackServerWebSiteConfiguration("Default Web Site", "/").DatabaseName);
			// Both recorded values are cleared as well as the site's database setting.
			Assert.Null(Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null));
			Assert.Null(Registry.TorbeTraSharedLocalMachine.GetString("PulseServerSQLServer", null));
			// Nothing recorded: nothing to do
			new DatabaseCreator().Uninstall();
		}
	}
}
