/*
 * Exception type that the installer kit's failures are raised with.
 */
using System;

namespace TELTATRO.LiveHelpInstallerKit
{
	public class LiveHelpInstallerException : Exception
	{
		public LiveHelpInstallerException(string message)
			: base(message)
		{
		}
	}
}
