/*
 * Reads and writes string values of one HKLM subkey, opening the key anew on every call so that
 * nothing stays open between calls. Also holds a Windows version test and a List helper that skips
 * duplicates.
 */
using System;
using System.Collections.Generic;

namespace TELTATRO.CoreKit
{
	/// <summary>
	/// String values of a key under HKEY_LOCAL_MACHINE.
	/// </summary>
	public class Registry
	{
		public static readonly Registry TorbeTraSharedLocalMachine = new Registry(@"SOFTWARE\TorbeTra\Shared");

		private readonly string mKeyName;

		public Registry(string keyName)
		{
			mKeyName = keyName;
		}

		public string GetString(string name, string defaultValue)
		{
			using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(mKeyName))
			{
				// A missing key or value gives defaultValue. A value that is not a string, such as
				// a DWORD, gives null through the "as string" cast.
				return key == null ? defaultValue : key.GetValue(name, defaultValue) as string;
			}
		}

		/// <summary>
		/// Sets a value; null removes it.
		/// </summary>
		public void Set(string name, string value)
		{
			// CreateSubKey makes the key path when it is absent. Removal opens the key writable
			// and does nothing when the key or the value is missing, because DeleteValue with
			// false does not throw.
			if (value != null)
			{
				using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(mKeyName))
				{
					key.SetValue(name, value);
				}
				return;
			}
			using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(mKeyName, true))
			{
				if (key != null)
				{
					key.DeleteValue(name, false);
				}
			}
		}
	}

	public static class GlobalVariables
	{
		public static bool IsWindowsServer2003OrUp
		{
			// Only NT-platform versions from 5.2 up give true.
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(5, 2); }
		}
	}

	public static class ListExtensions
	{
		public static void AddUnique<T>(this List<T> list, T item)
		{
			// Contains uses T's default equality, so each add is a linear scan of the list.
			if (!list.Contains(item))
			{
				list.Add(item);
			}
		}
	}
}
