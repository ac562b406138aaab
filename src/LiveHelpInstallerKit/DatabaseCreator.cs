/*
 * Installs, secures and removes the feedback server's SQL Server database and its Windows service,
 * and checks whether an installation is present. Run creates the database from an embedded SQL
 * script when it is missing, writes a version row, then grants logins and roles; on an existing
 * database it only grants access. DoThreadedJob lets a progress dialog run Run on a background
 * thread, and ImportData runs a DatabaseImporter the same way. ServerName, Username, Password, the
 * IIS settings and DatabaseName must be set before Run, because SetupAllSecurity, GetLoginName and
 * SetVersion all read them. Every login granted is recorded in DatabaseLogins.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.SqlKit;
using TELTATRO.WebServiceKit;

namespace TELTATRO.LiveHelpInstallerKit
{
	public class DatabaseCreator : Controller
	{
		public DatabaseCreator()
		{
		}
		/// <summary>
		/// Written to the Admin table's Version column by SetVersion and embedded in
		/// DatabaseNamePrefix.
		/// </summary>
		static readonly int smDatabaseVersion = 5;
		/// <summary>
		/// Returns false if connecting to the configured database throws for any reason, or if the
		/// Pulse virtual directory is absent; only both passing yields true.
		/// </summary>
		static public bool IsInstalled(FeedbackServerWebSiteConfiguration conf)
		{
			try
			{
				// database created?
				using (var s = new DatabaseWrapper(conf.SQLServer, conf.DatabaseName))
					s.Connect();
			}
			catch
			{
				return false;	// SQL Server connection failure or database not found
			}

			if (!IisHelpers.DoesVirtualDirectoryExist(conf.WebSite, "Pulse", null))
				return false;	// missing virtual directory

			return true;
		}
		public string DatabaseName
		{
			get
			{
				// Loaded lazily from the site named in the registry and then cached; if the
				// configuration yields null, the lookup repeats on the next read. The setter
				// overrides it.
				if (mDatabaseName == null)
				{
					var siteName = Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null);
					var setupInformation = new FeedbackServerWebSiteConfiguration(siteName, "/");
					mDatabaseName = setupInformation.DatabaseName;
				}
				return mDatabaseName;
			}
			set { mDatabaseName = value; }
		}
		private string mDatabaseName;
		public static string DatabaseNamePrefix
		{
			// With version 5 this yields "TorbeTraPulse_V5_FeedbackData".
			get { return "TorbeTraPulse_V" + smDatabaseVersion + "_FeedbackData"; }
		}
		public string ServerName { get; set; }
		public IUrl DatabaseLocation { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public bool IisManualAuthentication { get; set; }
		public string IisDomain { get; set; }
		public string IisUsername { get; set; }
		public string IisPassword { get; set; }
		public List<string> DatabaseLogins
		{
			get { return mDatabaseLogins; }
		}
		/// <summary>
		/// Filled by SetupSecurity as logins are granted.
		/// </summary>
		List<string> mDatabaseLogins = new List<string>();

		public bool ImportData(string fromServer, string fromDatabaseName, string fromUsername, string fromPassword)
		{
			// The site name comes from the FeedbackServerWebSite registry value, while
			// DatabaseName reads PulseServerWebSite.
			var siteName = Registry.TorbeTraSharedLocalMachine.GetString("FeedbackServerWebSite", null);

			using (var controller = new DatabaseImporter(siteName, ServerName, DatabaseName, Username, Password, fromServer, fromDatabaseName, fromUsername, fromPassword))
			{
				using (var dialog = new ThreadProgressDialog())
				{
					dialog.AssureLocalizedStrings();
					dialog.Text = StringResources.Get(3, "Importing Feedback Server Data...");
					dialog.Controller = controller;
					dialog.EnableWhileBackgroundThreadRunningTimer = false;
					DialogResult result = dialog.Run(null);

					// Any outcome other than OK, such as a cancel or a failure reported by the
					// dialog, gives false.
					if (result != DialogResult.OK)
						return false;
				}
			}

			return true;
		}

		public void Run()
		{
			using (var wrapper = new ServerRawSqlWrapper(ServerName))
			{
				// A non-empty Username switches to SQL authentication; otherwise the wrapper keeps
				// its default security mode.
				if (!string.IsNullOrEmpty(Username))
				{
					wrapper.IntegratedSecurity = false;
					wrapper.Username = Username;
					wrapper.Password = Password;
				}

				try
				{
					wrapper.Connect();

					ExecContext.ThrowOnAborted();

					// An existing database only gets its permissions refreshed; returning here
					// skips creation and SetVersion, so no second Admin row is inserted.
					if (wrapper.CheckDatabaseExists(DatabaseName))
					{
						SetupAllSecurity(wrapper);
						return;
					}

					// Create the database
					wrapper.CreateDatabase(DatabaseName, DatabaseLocation);

					ExecContext.ThrowOnAborted();

					// Create database contents
					IUrl scriptUrl = new Url("resources:SqlScripts/FeedbackServerDatabase.sql");
					wrapper.ExecuteSqlNonQuery(scriptUrl, DatabaseName);
				}
				catch (SqlException e)
				{
					var dbLocation = DatabaseLocation != null ? DatabaseLocation.ToFileSystemPath() : string.Empty;
					var msg = GetMessageForSqlServerException(e, ServerName, dbLocation);
					throw new Exception(msg, e);
				}

				ExecContext.ThrowOnAborted();
				// The schema script must have run first, since SetVersion inserts into the Admin
				// table it creates.
				SetVersion();
				SetupAllSecurity(wrapper);

				ExecContext.ThrowOnAborted();
			}
		}

		public static string GetMessageForSqlServerException(SqlException ex, string serverName, string databaseLocation)
		{
			string msg = null;

			// Maps the SQL error number to a message; unmatched numbers fall back to the
			// exception's own text. For 15247 or 18456 the result is the original message, two
			// line breaks, then the permission advice.
			if (ex.Number == -1)
				msg = string.Format(StringResources.Get(4, "'{0}' was not accessible. The SQL Server service might not be started or the SQL Server is not configured to allow remote connections."), serverName);
			else if (ex.Number == 53)
				msg = string.Format(StringResources.Get(5, "'{0}' could not be found on the network."), serverName);
			else if (ex.Number == 262)
				msg = string.Format("Please consult with your database administrator to set up permission for your account, '{0}\\{1}'. Your account needs to be able to create databases on the SQL Server.", Environment.UserDomainName, Environment.UserName);
			else if (ex.Number == 15247 || ex.Number == 18456)
			{
				// Login failed
				string perm = string.Format(StringResources.Get(8, "Please consult with your database administrator to set up permission for your account, '{0}\\{1}'. Your account needs to be able to connect to the SQL Server and create databases."), Environment.UserDomainName, Environment.UserName);
				msg = string.Format("{0}{1}{1}{2}", ex.Message, Environment.NewLine, perm);
			}
			else if (ex.Number == 5123 || ex.Number == 1802)
				msg = string.Format(StringResources.Get(9, "Access was denied when trying to create the database at the specified location:{0}{0}{1}"), Environment.NewLine, databaseLocation);
			else
				msg = ex.Message;
			return msg;
		}

		public void Uninstall()
		{
			string siteName		= Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null);
			string dbServer		= Registry.TorbeTraSharedLocalMachine.GetString("PulseServerSQLServer", null);

			// Without a recorded SQL server the service removal is skipped; the database itself is
			// not dropped here.
			if (!string.IsNullOrEmpty(dbServer))
			{
				// uninstall database and service
				ServerName = dbServer;
				try
				{
					UninstallFeedbackServerService();
				}
				catch (Exception e)
				{
					ExecContext.LogException(StringResources.Get(7, "Could not uninstall database: {0}"), e.Message);
				}
			}

			if (!string.IsNullOrEmpty(siteName))
			{
				// delete virtual directories
				IisHelpers.DeleteVirtualDirectory(siteName, "Feedback", "Pulse");
				IisHelpers.DeleteVirtualDirectory(siteName, "Pulse", null);
			}

			if (GlobalVariables.IsWindowsServer2003OrUp)
				IisHelpers.DeleteAppPool("PulseAppPool");

			// Built even when siteName is null; its settings are cleared and saved before the
			// registry values are reset.
			var svrSetup = new FeedbackServerWebSiteConfiguration(siteName, "/");
			svrSetup.Clear();
			svrSetup.Save();

			Registry.TorbeTraSharedLocalMachine.Set("PulseServerWebSite", null);
			Registry.TorbeTraSharedLocalMachine.Set("PulseServerSQLServer", null);
		}

		public void UninstallDatabase()
		{
			// Drops the database before removing the service.
			DropIfExists();
			UninstallFeedbackServerService();
		}

		public static void UninstallFeedbackServerService()
		{
			try
			{
				// Swallows every exception, including one from building the service path, so
				// uninstall keeps going.
				UninstallFeedbackServerService(GetServiceUrl());
			}
			catch
			{
			}
		}

		public static void UninstallFeedbackServerService(IUrl serviceUrl)
		{
			WindowsServiceHelpers.UninstallWindowsService("TorbeTra Pulse Management Service", serviceUrl, false);
		}

		public void Drop()
		{
			using (var wrapper = new ServerRawSqlWrapper(ServerName))
			{
				wrapper.Connect();
				wrapper.DropDatabase(DatabaseName);
			}
		}
		public void DropIfExists()
		{
			using (var wrapper = new ServerRawSqlWrapper(ServerName))
			{
				wrapper.Connect();
				wrapper.DropDatabaseIfExists(DatabaseName);
			}
		}
		void SetVersion()
		{
			using (var wrapper = new DatabaseWrapper(this.ExecContext, ServerName, DatabaseName, Username, Password))
			{
				wrapper.Connect();
				using (var cmd = wrapper.CreateCommand())
				{
					cmd.CommandText = "INSERT INTO [Admin] (Version, CreationTimestamp, EnableServerPassword) VALUES (@Version, @CreationTimestamp, @EnableServerPassword)";
					// Uses the same version constant as the database name prefix, and the local
					// creation time.
					wrapper.AddWithValue(cmd, "Version", smDatabaseVersion);
					wrapper.AddWithValue(cmd, "CreationTimestamp", DateTime.Now);
					wrapper.AddWithValue(cmd, "EnableServerPassword", false);
					cmd.ExecuteNonQuery();
				}
			}
		}
		void SetupAllSecurity(ServerRawSqlWrapper wrapper)
		{
			// Always grants the login from GetLoginName; with manual IIS authentication and no
			// database location, the machine account is granted too, for example IisDomain CORP
			// and machine WEB01 give CORP\WEB01$.
			SetupSecurity(wrapper);

			if (IisManualAuthentication)
			{
				var dbLocation = DatabaseLocation != null ? DatabaseLocation.ToFileSystemPath() : string.Empty;
				if (string.IsNullOrEmpty(dbLocation))
				{
					// We need to give permission for a security principal for the local machine - to let us access this from ASP.NET..
					var machineAccount = IisDomain + @"\" + Environment.MachineName + @"$";
					SetupSecurity(wrapper, machineAccount);
				}
			}
		}
		void SetupSecurity(ServerRawSqlWrapper wrapper)
		{
			SetupSecurity(wrapper, GetLoginName());
		}

		void SetupSecurity(ServerRawSqlWrapper wrapper, string name)
		{
			// Recorded before any grant, so a name stays listed even if a later step throws.
			mDatabaseLogins.AddUnique(name);
				
			// Give login permission to the server
			wrapper.AcquireLogin(name);

			// Give user permission to this database
			try
			{
				wrapper.AcquireUser(DatabaseName, name);

				// Give user db_datareader access
				wrapper.AddUserToRole(DatabaseName, name, "db_datareader");
				// Give user db_datawriter access
				wrapper.AddUserToRole(DatabaseName, name, "db_datawriter");
			}
			catch (SqlException e)
			{
				// Error 15063 is ignored; if AcquireUser raises it, the two role grants are
				// skipped.
				if (e.Number != 15063)
				{
					throw;
				}
			}
		}

		public string GetLoginName()
		{
			string loginName = null;

			// Precedence: manual IIS account, then the SQL username, then the app pool identity;
			// for example IisDomain CORP and IisUsername svc give CORP\svc.
			if (IisManualAuthentication)
				loginName = IisDomain + @"\" + IisUsername;
			else if (!string.IsNullOrEmpty(Username))
				loginName = Username;
			else
			{
				var appPoolProperties = new List<Tuple<string, object>> { new Tuple<string, object>("Enable32BitAppOnWin64", true),
																		  new Tuple<string, object>("ManagedRuntimeVersion", "v4.0"),
																		  new Tuple<string, object>("AppPoolIdentityType", 2),
				};

				// Calling this has the side effect of acquiring the PulseAppPool pool with the
				// listed properties before the login name is chosen.
				IisHelpers.AcquireAppPool("PulseAppPool", IisHelpers.AppPoolMode.Classic, appPoolProperties);

				if (IisHelpers.GetIISVersion() < new Version(7, 5))
				{
					// Below IIS 7.5 the Network Service SID is translated to its local account
					// name rather than using a fixed string.
					var id = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkServiceSid, null);
					var account = id.Translate(typeof(System.Security.Principal.NTAccount));
					loginName = account.ToString();
				}
				else
				{
					loginName = "IIS AppPool\\PulseAppPool";
				}
			}
			return loginName;
		}

		public void SetupMaintenance()
		{
			WindowsServiceHelpers.InstallWindowsService("TorbeTra Pulse Management Service", GetServiceUrl(), false);
		}

		public override object DoThreadedJob(object arg)
		{
			Run();
			// Always returns true; failures surface as exceptions thrown by Run.
			return true;
		}

		static IUrl GetServiceUrl()
		{
			// The service executable is expected beside the application's startup path.
			return Url.StartupPath.AddFile("WindowsService.FeedbackServer.exe");
		}
	}
}
