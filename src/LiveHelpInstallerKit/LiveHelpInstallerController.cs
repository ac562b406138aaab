/*
 * Base for installer controllers: it formats messages and routes them to the execution context's
 * Output and Warnings logs, raises installer errors as LiveHelpInstallerException, and runs the
 * overridable Clear once on Dispose.
 */
using System;
using TELTATRO.CoreKit;
using TELTATRO.SqlKit;
using System.Data.Common;
using System.Data.SqlClient;
using TELTATRO.LiveHelpServerKit;

namespace TELTATRO.LiveHelpInstallerKit
{
	public abstract class LiveHelpInstallerController : Controller, IDisposable
	{
		#region Construction and Destruction

		protected LiveHelpInstallerController()
		{
		}

		#endregion

		protected void LogLine(string format, params object[] args)
		{
			string userMessage = format;
			// Formatting is applied only when arguments are given, so a message containing literal
			// braces and no arguments is used as it is.
			if (args != null && args.Length > 0)
			{
				userMessage = String.Format(format, args);
			}

			ExecContext.LogLine("Output", userMessage);
		}

		protected void LogWarning(string format, params object[] args)
		{
			string userMessage = format;
			if (args != null && args.Length > 0)
			{
				userMessage = String.Format(format, args);
			}
			LogEntry entry = new LogEntry();
			entry.Subsystem = "LiveHelp LiveHelpInstallerController";
			entry.Message = userMessage;

			LogWarning(entry);
		}

		protected void LogWarning(LogEntry entry)
		{
			ExecContext.Log("Warnings", entry);
		}

		/// <summary>
		/// Always throws, so callers never continue past it.
		/// </summary>
		protected void RaiseException(string format, params object[] args)
		{
			string userMessage = format;
			if (args != null && args.Length > 0)
			{
				userMessage = String.Format(format, args);
			}

			throw new LiveHelpInstallerException(userMessage);
		}

		#region IDisposable Members

		protected virtual void Clear()
		{
		}

		private bool mDisposed = false;

		private void Dispose(bool disposing)
		{
			if (!this.mDisposed)
			{
				mDisposed = true;
				if (disposing)
				{
					Clear();
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
