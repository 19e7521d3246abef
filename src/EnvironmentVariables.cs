/*
 * Reads and writes the wrapper's settings as environment variables: a tray-icon override, another
 * download address for the client archive, and the path of the file that holds the host instance's
 * start arguments. Values set here go to the user scope, so later processes of the same user can
 * read them.
 */
using System;
using System.IO;


namespace cydevik.Tools.PataxWrapper
{
	internal static class EnvironmentVariables
	{
		private const string LastConfLocationEnvName = "PataxWrapper:LastUsedConfigurationLocation";
		private const string ShowTrayIconOverrideName = "PataxWrapper:ShowTrayIcon";
		private const string PataxPlusArchiveUrlName = "PataxWrapper:PataxPlusArchiveUrl";


		/// <summary>
		///    Option to override Visibility of system tray in Windows.
		/// </summary>
		public static int? ShowPataxTrayIcon
		{
			get
			{
				// The user-scope value wins, and the process-scope value is the fallback.
				var nullableValue = Environment.GetEnvironmentVariable(ShowTrayIconOverrideName, EnvironmentVariableTarget.User)
					?? Environment.GetEnvironmentVariable(ShowTrayIconOverrideName);
				if (string.IsNullOrWhiteSpace(nullableValue))
					return default(int?);

				// The value is parsed as a short, so "1" gives 1, while "70000" or "yes" gives
				// null, the same as an unset value.
				if (short.TryParse(nullableValue, out var result))
					return result;
				return default(int?);
			}
			set => Environment.SetEnvironmentVariable(ShowTrayIconOverrideName,
				value.ToString(),
				EnvironmentVariableTarget.User);
		}

		/// <summary>
		///    Option to download the PataxPlus client from another address than the vendor's.
		/// </summary>
		public static string PataxPlusArchiveUrl
		{
			get
			{
				var value = Environment.GetEnvironmentVariable(PataxPlusArchiveUrlName);
				return string.IsNullOrWhiteSpace(value) ? null : value;
			}
		}

		public static string LastStartConfigurationLocation
		{
			get
			{
				var envValue = Environment.GetEnvironmentVariable(LastConfLocationEnvName, EnvironmentVariableTarget.User);
				// A path is returned only while its file exists, so a path to a deleted file reads
				// as null.
				return !string.IsNullOrWhiteSpace(envValue) && File.Exists(envValue) ? envValue : null;
			}
			set => Environment.SetEnvironmentVariable(LastConfLocationEnvName, value, EnvironmentVariableTarget.User);
		}
	}
}
