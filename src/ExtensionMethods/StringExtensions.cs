/*
 * Adds substring checks that take a comparison mode, built on IndexOf.
 */
using System;

namespace cydevik.Tools.PataxWrapper.ExtensionMethods
{
	public static class StringExtensions
	{
		public static bool Contains(this string source, string toCheck, StringComparison comp)
		{
			// An empty toCheck is found at index 0, so the result is then true.
			return source.IndexOf(toCheck, comp) >= 0;
		}

		public static bool ContainsIgnoreCase(this string source, string toCheck)
		{
			return source.IndexOf(toCheck, StringComparison.InvariantCultureIgnoreCase) >= 0;
		}
	}
}
