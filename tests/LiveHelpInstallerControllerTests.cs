/*
 * Checks the controller's logging and failure helpers through a subclass. LogLine and LogWarning
 * write formatted lines with their prefixes to the Trace listeners. RaiseException throws a
 * LiveHelpInstallerException carrying the formatted message. Dispose calls Clear only once,
 * however often it runs.
 */
using System.Diagnostics;
using System.IO;
using TELTATRO.LiveHelpInstallerKit;
using Xunit;

namespace Tests
{
	public class LiveHelpInstallerControllerTests
	{
		private class Installer : LiveHelpInstallerController
		{
			public int Cleared;

			public void Fail()
			{
				LogLine("Copied {0} rows", 3);
				LogWarning("Table {0} is empty", "Topic");
				RaiseException("Table {0} failed", "Rating");
			}

			protected override void Clear()
			{
				Cleared++;
			}
		}

		[Fact]
		public void LogsRaisesAndClearsOnce()
		{
			var log = new StringWriter();
			var listener = new TextWriterTraceListener(log);
			Trace.Listeners.Add(listener);
			var installer = new Installer();
			var e = Assert.Throws<LiveHelpInstallerException>(() => installer.Fail());
			// The listener is removed before the asserts, so later trace output stays out of this
			// log.
			Trace.Listeners.Remove(listener);
			listener.Flush();

			Assert.Equal("Table Rating failed", e.Message);
			Assert.Contains("Output: Copied 3 rows", log.ToString());
			Assert.Contains("Warnings: LiveHelp LiveHelpInstallerController: Table Topic is empty", log.ToString());
			installer.Dispose();
			installer.Dispose();
			Assert.Equal(1, installer.Cleared);
		}
	}
}
