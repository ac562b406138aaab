/*
 * Holds a plain file path behind IUrl and turns a "resources:" prefix into a path under the
 * Resources folder beside the program. AddFile joins names with Path.Combine.
 */
using System;
using System.IO;

namespace TELTATRO.CoreKit
{
	public interface IUrl
	{
		IUrl AddFile(string name);
		string ToFileSystemPath();
	}

	/// <summary>
	/// A file system location; "resources:" names a file under Resources beside the program.
	/// </summary>
	public class Url : IUrl
	{
		private const string smResourcesScheme = "resources:";
		private readonly string mPath;

		public Url(string url)
		{
			// "resources:help.sql" becomes <base directory>\Resources\help.sql; any other string
			// is kept unchanged, whether it is relative or not.
			mPath = url.StartsWith(smResourcesScheme)
				? Path.Combine(StartupPath.ToFileSystemPath(), "Resources", url.Substring(smResourcesScheme.Length))
				: url;
		}

		public static IUrl StartupPath
		{
			get { return new Url(AppDomain.CurrentDomain.BaseDirectory); }
		}

		public IUrl AddFile(string name)
		{
			// Path.Combine returns name alone when name is rooted.
			return new Url(Path.Combine(mPath, name));
		}

		public string ToFileSystemPath()
		{
			return mPath;
		}
	}
}
