/*
 * Edits IIS's applicationHost.config as XML. Each call loads the file afresh, finds nodes by XPath
 * under system.applicationHost and changes them. The delete methods save only when they found
 * their node, while AcquireAppPool always saves. The IIS version comes from two DWORD values under
 * the InetStp key.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.WebServiceKit
{
	/// <summary>
	/// IIS work on its applicationHost.config (path from the IisConfigurationFile setting, relative to the program) and its version (registry InetStp).
	/// </summary>
	public static class IisHelpers
	{
		public enum AppPoolMode
		{
			Integrated,
			Classic,
		}

		/// <summary>
		/// Indexed by the integer value of an AppPoolIdentityType property: 0 gives LocalSystem and
		/// 4 gives ApplicationPoolIdentity.
		/// </summary>
		private static readonly string[] smIdentityTypes = { "LocalSystem", "LocalService", "NetworkService", "SpecificUser", "ApplicationPoolIdentity" };

		private static string ConfigurationFile
		{
			get
			{
				string setting = ConfigurationManager.AppSettings["IisConfigurationFile"];
				// A relative setting such as IIS/applicationHost.config resolves against the
				// program's folder, and an absolute one is used as it is. Without the setting, the
				// file under the system folder's inetsrv\config is used.
				return setting != null
					? Url.StartupPath.AddFile(setting).ToFileSystemPath()
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\applicationHost.config");
			}
		}

		public static bool DoesVirtualDirectoryExist(string webSite, string name, string parent)
		{
			return FindVirtualDirectory(Load(), webSite, name, parent) != null;
		}

		/// <summary>
		/// Deletes a virtual directory: the application /name of the site, or the virtual directory /name of the application /parent.
		/// </summary>
		public static void DeleteVirtualDirectory(string webSite, string name, string parent)
		{
			XmlDocument document = Load();
			XmlNode node = FindVirtualDirectory(document, webSite, name, parent);
			if (node != null)
			{
				// Removing the found element also drops everything nested inside it.
				node.ParentNode.RemoveChild(node);
				document.Save(ConfigurationFile);
			}
		}

		public static void DeleteAppPool(string name)
		{
			XmlDocument document = Load();
			XmlNode pool = document.SelectSingleNode(AppPoolPath(name));
			if (pool != null)
			{
				pool.ParentNode.RemoveChild(pool);
				document.Save(ConfigurationFile);
			}
		}

		/// <summary>
		/// Creates the application pool, or updates it, with its pipeline mode and properties (named as in IIS 6's metabase).
		/// </summary>
		public static void AcquireAppPool(string name, AppPoolMode mode, List<Tuple<string, object>> properties)
		{
			XmlDocument document = Load();
			var pool = (XmlElement)document.SelectSingleNode(AppPoolPath(name));
			if (pool == null)
			{
				// A new pool is appended as an add element that carries only its name. An existing
				// pool keeps its other attributes, and only those named in properties change.
				pool = (XmlElement)document.SelectSingleNode("/configuration/system.applicationHost/applicationPools").AppendChild(document.CreateElement("add"));
				pool.SetAttribute("name", name);
			}
			// The enum name, Integrated or Classic, is written as the pipeline mode.
			pool.SetAttribute("managedPipelineMode", mode.ToString());
			foreach (var property in properties)
			{
				if (property.Item1 == "AppPoolIdentityType")
				{
					// The identity goes on a processModel child, which is created when missing.
					// Item2 is unboxed as an int and used as an index into smIdentityTypes.
					XmlElement processModel = (XmlElement)pool.SelectSingleNode("processModel") ?? (XmlElement)pool.AppendChild(document.CreateElement("processModel"));
					processModel.SetAttribute("identityType", smIdentityTypes[(int)property.Item2]);
				}
				else
				{
					// Other properties become pool attributes with the first letter lower-cased
					// and bools written as true/false: ("AutoStart", true) sets autoStart="true".
					string value = property.Item2 is bool ? property.Item2.ToString().ToLowerInvariant() : property.Item2.ToString();
					pool.SetAttribute(Char.ToLowerInvariant(property.Item1[0]) + property.Item1.Substring(1), value);
				}
			}
			document.Save(ConfigurationFile);
		}

		public static Version GetIISVersion()
		{
			using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
			{
				// Both values are unboxed as int, so they must be DWORDs. A missing key leaves key
				// null, and a missing value makes the cast throw.
				return new Version((int)key.GetValue("MajorVersion"), (int)key.GetValue("MinorVersion"));
			}
		}

		#region Helpers

		private static XmlDocument Load()
		{
			var document = new XmlDocument();
			document.Load(ConfigurationFile);
			return document;
		}

		private static string AppPoolPath(string name)
		{
			return String.Format("/configuration/system.applicationHost/applicationPools/add[@name='{0}']", name);
		}

		private static XmlNode FindVirtualDirectory(XmlDocument document, string webSite, string name, string parent)
		{
			string site = String.Format("/configuration/system.applicationHost/sites/site[@name='{0}']", webSite);
			// With no parent, name is an application of the site: site S and name help give
			// .../site[@name='S']/application[@path='/help']. With parent app, name is the virtual
			// directory /help inside the application /app.
			return document.SelectSingleNode(parent == null
				? String.Format("{0}/application[@path='/{1}']", site, name)
				: String.Format("{0}/application[@path='/{1}']/virtualDirectory[@path='/{2}']", site, parent, name));
		}

		#endregion
	}
}
