using System;
using System.Diagnostics;
using TELTATRO.CoreKit;

namespace TELTATRO.WebServiceKit
{
	/// <summary>
	/// Installs and removes Windows services through the service manager's sc.exe.
	/// </summary>
	public static class WindowsServiceHelpers
	{
		public static void InstallWindowsService(string name, IUrl serviceUrl, bool interactive)
		{
			RunServiceControl(String.Format("create \"{0}\" binPath= \"{1}\"{2}", name, serviceUrl.ToFileSystemPath(), interactive ? " type= interact type= own" : ""));
		}

		/// <summary>
		/// Deletes the service; sc.exe needs neither its program nor its type.
		/// </summary>
		public static void UninstallWindowsService(string name, IUrl serviceUrl, bool interactive)
		{
			RunServiceControl(String.Format("delete \"{0}\"", name));
		}

		private static void RunServiceControl(string arguments)
		{
			var startInfo = new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			using (Process process = Process.Start(startInfo))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException(String.Format("sc.exe {0} failed ({1}): {2}", arguments, process.ExitCode, output.Trim()));
				}
			}
		}
	}
}
