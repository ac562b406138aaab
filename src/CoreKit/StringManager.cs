using System;
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.CoreKit
{
	/// <summary>
	/// Base of the string resource classes. No translated string tables ship, so each string is its default text.
	/// </summary>
	public abstract class StringManager
	{
		protected StringManager()
		{
		}

		public static string Get(Type type, int id, string s)
		{
			return s;
		}

		public static string Get(StringList langs, Type type, int id, string s)
		{
			return s;
		}

		public static string GetSL(Type type, int id, string s)
		{
			return s;
		}
	}

	/// <summary>
	/// The non-empty, trimmed parts of a separated text.
	/// </summary>
	public class StringList : List<string>
	{
		public StringList(string text, char separator)
			: base(text.Split(separator).Select(s => s.Trim()).Where(s => s.Length > 0))
		{
		}
	}
}
