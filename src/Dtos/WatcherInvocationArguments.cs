/*
 * Carries the settings that StartPataxWithParameters turns into pataxStarter command-line
 * arguments.
 */
using System;
namespace cydevik.Tools.PataxWrapper.Dtos
{
	public class WatcherInvocationArguments
	{
		public string Pvs { get; set; } = "";
		public string PvsConnectParams { get; set; } = "";
		public string[] Lanrs { get; set; } = new string[] { };
		public string[] Bsnrs { get; set; } = new string[] { };
		public int ShowTrayIcon { get; set; }
		public string CommunicationFile { get; set; } = "";
		/// <summary>
		/// Computed on every read, so %VAR% references in CommunicationFile resolve against the
		/// current environment.
		/// </summary>
		public string ExpandedCommunicationFile
		{
			get
			{
				return Environment.ExpandEnvironmentVariables(CommunicationFile);
			}
		}
	}
}
