/*
 * Writes an IIS version under HKLM and puts its own folder first on PATH, then splits the command
 * line into bare words and name=value options. It fills one DatabaseCreator from them and runs the
 * verb named by the first word against it, printing what the call returns. A verb that succeeds
 * gives exit code 0. Any exception from a verb is printed to standard error and gives 1. An
 * unknown or missing verb prints the usage and gives 2.
 */
using System;
using System.IO;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpInstallerKit;
using TELTATRO.LiveHelpServerKit;

namespace Example
{
	/// <summary>
	/// The caller that an installer would be: one verb per job of the installer library, run on the stand-ins of stubs/.
	/// </summary>
	static class Program
	{
		const string smUsage = @"Usage: Example.exe VERB ...
  create SERVER DATABASE [SITE] [user=NAME password=PASSWORD] [iis=DOMAIN\USER] [location=FOLDER]
      creates the feedback database, or sets up its security when it exists; with SITE, records the install
  import SERVER DATABASE FROMSERVER FROMDATABASE    imports an older feedback database into DATABASE
  installed SITE                                    whether the feedback server is installed on the web site
  uninstall                                         uninstalls what the install recorded
  drop SERVER [DATABASE]                            drops the database (the recorded one by default)
  uninstall-database SERVER [DATABASE]              drops the database if it exists, removes the service
  service install|uninstall                         the maintenance service
The SQL Servers are folders under SqlServers/ beside this program (localhost is one); IIS is IIS/applicationHost.config.";

		static int Main(string[] args)
		{
			// The host's part: an IIS 10.0, and the service manager's sc.exe on the PATH
			using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\InetStp"))
			{
				key.SetValue("MajorVersion", 10);
				key.SetValue("MinorVersion", 0);
			}
			// Prepending keeps the program's own folder ahead of every folder already on PATH for
			// any lookup that searches PATH.
			Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

			// Any argument holding '=' is an option and all others are positional words, which
			// keep their relative order: for "create srv db user=sa password=x" the words are
			// create, srv and db.
			var words = args.Where(a => !a.Contains("=")).ToArray();
			// The name runs up to the first '=' and the value is the rest, so "password=a=b" gives
			// the password "a=b". A repeated option name makes ToDictionary throw
			// ArgumentException, which happens outside the try below.
			var options = args.Where(a => a.Contains("=")).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
			// A missing position gives null instead of throwing, and that is how optional words
			// such as SITE and DATABASE are detected.
			Func<int, string> word = i => i < words.Length ? words[i] : null;
			Func<string, string> option = name => options.ContainsKey(name) ? options[name] : null;

			// One creator serves every verb, so for installed and service the first word after the
			// verb is a site name or install/uninstall and still lands in ServerName.
			var creator = new DatabaseCreator { ServerName = word(1), Username = option("user"), Password = option("password") };
			// DatabaseName is assigned only when a second word is present; otherwise it keeps
			// whatever the creator holds.
			if (word(2) != null)
			{
				creator.DatabaseName = word(2);
			}
			if (option("iis") != null)
			{
				creator.IisManualAuthentication = true;
				// The value is split on the backslash: "dom\web" gives domain dom and user web,
				// and a value with no backslash makes both the domain and the user the whole
				// value.
				creator.IisDomain = option("iis").Split('\\')[0];
				creator.IisUsername = option("iis").Split('\\').Last();
			}
			if (option("location") != null)
			{
				// A relative folder is made absolute against the current directory before it
				// becomes a Url.
				creator.DatabaseLocation = new Url(Path.GetFullPath(option("location")));
			}

			try
			{
				switch (word(0))
				{
					case "create":
						creator.Run();
						Console.WriteLine("Database {0} is ready on {1}; its logins: {2}", creator.DatabaseName, creator.ServerName, String.Join(", ", creator.DatabaseLogins));
						// With a SITE word the install is recorded twice: once as shared registry
						// values naming the site and the server, and once as the site's own
						// configuration holding the server and the database.
						if (word(3) != null)
						{
							Registry.TorbeTraSharedLocalMachine.Set("PulseServerWebSite", word(3));
							Registry.TorbeTraSharedLocalMachine.Set("PulseServerSQLServer", creator.ServerName);
							new FeedbackServerWebSiteConfiguration(word(3), "/") { SQLServer = creator.ServerName, DatabaseName = creator.DatabaseName }.Save();
							Console.WriteLine("Recorded the install on web site {0}", word(3));
						}
						return 0;
					case "import":
						// The last two arguments are passed as null, and whatever ImportData
						// returns is printed.
						Console.WriteLine("ImportData returned {0}", creator.ImportData(word(3), word(4), null, null));
						return 0;
					case "installed":
						Console.WriteLine("IsInstalled returned {0}", DatabaseCreator.IsInstalled(new FeedbackServerWebSiteConfiguration(word(1), "/")));
						return 0;
					case "uninstall":
						creator.Uninstall();
						Console.WriteLine("Uninstalled");
						return 0;
					case "drop":
						creator.Drop();
						Console.WriteLine("Dropped {0} on {1}", creator.DatabaseName, creator.ServerName);
						return 0;
					case "uninstall-database":
						creator.UninstallDatabase();
						Console.WriteLine("Uninstalled {0} on {1}", creator.DatabaseName, creator.ServerName);
						return 0;
					case "service":
						// Any second word other than install, including none, uninstalls the
						// service. The message appends "ed" to that word, so "service install"
						// prints "Service installed".
						if (word(1) == "install")
						{
							creator.SetupMaintenance();
						}
						else
						{
							DatabaseCreator.UninstallFeedbackServerService();
						}
						Console.WriteLine("Service {0}ed", word(1));
						return 0;
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Error: " + e.Message);
				return 1;
			}
			// Reached only when word(0) matches no case, which includes an empty command line.
			Console.WriteLine(smUsage);
			return 2;
		}
	}
}
