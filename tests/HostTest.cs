using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpInstallerKit;
using TELTATRO.SqlKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The host's part of each test: a new SQL Server (stand-in), a fresh IIS (stand-in) at version 10.0,
	/// the service manager's sc.exe (stand-in) on the PATH and no recorded install.
	/// </summary>
	public abstract class HostTest
	{
		protected static readonly string smBase = AppDomain.CurrentDomain.BaseDirectory;
		protected static readonly string smIisConfiguration = Path.Combine(smBase, "IIS", "applicationHost.config");
		/// <summary>
		/// A fresh server name for each test instance, so tests never share databases.
		/// </summary>
		protected readonly string mServer = NewServer();

		static HostTest()
		{
			// Puts the base directory first on PATH, once per process, so the programs in the test
			// output are found before the system ones.
			Environment.SetEnvironmentVariable("PATH", smBase + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		}

		/// <summary>
		/// Resets state on disk and in the registry that every test shares. This sharing is why the
		/// assembly turns off parallel runs.
		/// </summary>
		protected HostTest()
		{
			Directory.CreateDirectory(Path.Combine(smBase, "IIS"));
			File.Copy(Path.Combine(smBase, "applicationHost.stub.config"), smIisConfiguration, true);
			SetIisVersion(10, 0);
			if (Directory.Exists(Path.Combine(smBase, "services")))
			{
				Directory.Delete(Path.Combine(smBase, "services"), true);
			}
			Registry.TorbeTraSharedLocalMachine.Set("PulseServerWebSite", null);
			Registry.TorbeTraSharedLocalMachine.Set("PulseServerSQLServer", null);
		}

		protected static string NewServer()
		{
			// The "N" format gives 32 hex digits with no hyphens, which is usable both as a folder
			// name and as a server name.
			string name = "Server" + Guid.NewGuid().ToString("N");
			Directory.CreateDirectory(Path.Combine(smBase, "SqlServers", name));
			return name;
		}

		protected static void SetIisVersion(int major, int minor)
		{
			// Writes the machine's real registry, so the tests need write access to the
			// local-machine hive.
			using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\InetStp"))
			{
				key.SetValue("MajorVersion", major);
				key.SetValue("MinorVersion", minor);
			}
		}

		/// <summary>
		/// Creates a feedback database, with the SQL user "pulse" as its login.
		/// </summary>
		protected DatabaseCreator Create(string databaseName, string server = null)
		{
			var creator = new DatabaseCreator { ServerName = server ?? mServer, DatabaseName = databaseName, Username = "pulse" };
			creator.Run();
			return creator;
		}

		/// <summary>
		/// Runs T-SQL on a database; the rows of all its results, their values joined by "|".
		/// </summary>
		protected static List<string> Sql(string server, string databaseName, string sql)
		{
			var rows = new List<string>();
			using (var wrapper = new DatabaseWrapper(server, databaseName))
			{
				wrapper.Connect();
				using (DbCommand command = wrapper.CreateCommand())
				{
					command.CommandText = sql;
					using (DbDataReader reader = command.ExecuteReader())
					{
						// Walks every result set, so a batch of several statements returns all its
						// rows in order.
						do
						{
							while (reader.Read())
							{
								// The invariant culture keeps numbers and dates the same on every
								// machine. Booleans print as True or False, and DBNull prints as
								// an empty string.
								rows.Add(String.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
							}
						}
						while (reader.NextResult());
					}
				}
			}
			return rows;
		}
	}
}
