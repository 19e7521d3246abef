/*
 * Adds an emptiness check for directories that looks at the top level only.
 */
using System.IO;

namespace cydevik.Tools.PataxWrapper.ExtensionMethods
{
	public static class DirectoryInfoExtensions
	{
		public static bool IsEmpty(this DirectoryInfo directoryInfo)
		{
			// A missing directory counts as not empty, and Exists short-circuits so the listings
			// never run on it.
			return directoryInfo.Exists
			       && directoryInfo.GetFiles("*", SearchOption.TopDirectoryOnly)
				       .Length
			       == 0
			       && directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly)
				       .Length
			       == 0;
		}
	}
}
