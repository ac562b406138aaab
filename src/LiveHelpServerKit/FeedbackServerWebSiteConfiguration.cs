using TELTATRO.CoreKit;

namespace TELTATRO.LiveHelpServerKit
{
	/// <summary>
	/// The feedback server's settings for a web site and path, kept in the registry under the shared TorbeTra key.
	/// </summary>
	public class FeedbackServerWebSiteConfiguration
	{
		private readonly Registry mRegistry;

		public FeedbackServerWebSiteConfiguration(string webSite, string path)
		{
			WebSite = webSite;
			mRegistry = new Registry(@"SOFTWARE\TorbeTra\Shared\FeedbackServerWebSites\" + (webSite + path).Replace('/', '\\').TrimEnd('\\'));
			SQLServer = mRegistry.GetString("SQLServer", null);
			DatabaseName = mRegistry.GetString("DatabaseName", null);
		}

		public string WebSite { get; private set; }
		public string SQLServer { get; set; }
		public string DatabaseName { get; set; }

		public void Clear()
		{
			SQLServer = null;
			DatabaseName = null;
		}

		public void Save()
		{
			mRegistry.Set("SQLServer", SQLServer);
			mRegistry.Set("DatabaseName", DatabaseName);
		}
	}
}
