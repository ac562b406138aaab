/*
 * Passes localized string lookups to StringManager keyed by this class's type, with an id and
 * fallback text; being abstract with a protected constructor, it is never instantiated directly.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.LiveHelpInstallerKit
{
	internal abstract class StringResources : StringManager
	{
		public static string Get(int id, string s)
		{
			return StringManager.Get (typeof (StringResources), id, s);
		}
		public static string Get(StringList langs, int id, string s)
		{
			return StringManager.Get (langs, typeof (StringResources), id, s);
		}
		public static string GetSL(int id, string s)
		{
			return StringManager.GetSL (typeof (StringResources), id, s);
		}

		protected StringResources()
		{
		}
	}
}
