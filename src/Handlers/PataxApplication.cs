/*
 * Starts and stops the external pataxStarter.exe and processes named "patax", limited to the
 * current Windows session. StartPataxWithParameters waits for any pataxStarter still running in
 * this session to exit, locates the executable below the running assembly, and launches it with
 * arguments built from WatcherInvocationArguments. ClosePatax logs the running starters and kills
 * every "patax" process in the session. GetCurrentUserProcesses supplies the session-filtered
 * lists, and callers own and dispose the Process objects it returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using cydevik.Tools.PataxWrapper.Dtos;
using cydevik.Tools.PataxWrapper.ExtensionMethods;
using Serilog;

namespace cydevik.Tools.PataxWrapper.Handlers
{
	public static class PataxApplication
	{
		/// <summary>
		/// A non-null override replaces ShowTrayIcon in the arguments. The caller owns the returned
		/// Process and must dispose it.
		/// </summary>
		public static Process StartPataxWithParameters(WatcherInvocationArguments watcherInvocationArguments, int? showTrayIconOverride = null)
		{
			var pataxStarters = GetPataxStarterProcesses();

			try
			{
				var timeOutCounter = 0;
				// Polls every 100 ms for at most 50 rounds, about five seconds, disposing each old
				// snapshot before taking a fresh one.
				while (pataxStarters.Length > 0 && timeOutCounter < 50)
				{
					System.Threading.Thread.Sleep(100);
					foreach (var pataxStarter in pataxStarters)
						pataxStarter.Dispose();
					pataxStarters = GetPataxStarterProcesses();
					timeOutCounter++;
				}

				// Throws rather than launching another starter while one is still running in this
				// session.
				if (pataxStarters.Length > 0)
					throw new Exception("pataxStarter taking too long to close on StartPataxWithParameters");

				var fullname = GetPataxFullName();

				Log.Verbose("Invoke pataxStarter.exe at location {FullName}", fullname);

				// Lists are joined with ';' and quoted: for example, Lanrs {"1","2"} gives
				// -LaNrn:"1;2". The communication file path has its environment variables expanded
				// first.
				var process = new Process
				{
					StartInfo =
					{
						UseShellExecute = false,
						FileName = fullname,
						Arguments = $"-showTrayIcon:{showTrayIconOverride ?? watcherInvocationArguments.ShowTrayIcon} -start -PVS:{watcherInvocationArguments.Pvs} -PVSConnectParams:{watcherInvocationArguments.PvsConnectParams} -LaNrn:\"{string.Join(";", watcherInvocationArguments.Lanrs)}\" -BsNrn:\"{string.Join(";", watcherInvocationArguments.Bsnrs)}\" -communicationFile:\"{watcherInvocationArguments.ExpandedCommunicationFile}\"",
					},
				};
				process.Start();

				return process;
			}
			finally
			{
				// Disposes whatever the last snapshot held, which is empty unless the wait timed
				// out.
				foreach (var process in pataxStarters)
					process.Dispose();
			}
		}

		/// <summary>
		/// Tries PataxExe\pataxStarter.exe next to the executing assembly first, then searches
		/// every directory below it.
		/// </summary>
		internal static string GetPataxFullName()
		{
			// Get the pataxStarter from the directory of the currently executing assembly

			var executingAssembly = Assembly.GetExecutingAssembly();
			var executingAssemblyFile = new FileInfo(executingAssembly.Location);

			var parentDirectory = executingAssemblyFile.Directory ?? throw new DirectoryNotFoundException("unable to find directory of executing assembly");

			var defaultPath = Path.Combine(parentDirectory.FullName, "PataxExe", "pataxStarter.exe");
			if (File.Exists(defaultPath))
				return defaultPath;

			// fallback for debug environments
			var matchesForAvailablePataxStarter = Directory.GetFiles(parentDirectory.FullName, "pataxStarter.exe", SearchOption.AllDirectories).OrderBy(path => path.Count(c => Path.DirectorySeparatorChar == c)).ThenBy(path => path.Length).ToArray();

			// Matches are sorted by separator count and then by length, so the shallowest hit
			// wins. For example, dir\x\pataxStarter.exe beats dir\x\y\pataxStarter.exe.
			if (matchesForAvailablePataxStarter.Any())
				return matchesForAvailablePataxStarter.First();

			throw new FileNotFoundException("unable to find pataxStarter.exe below " + parentDirectory.FullName, "pataxStarter.exe");
		}

		private static Process[] GetPataxStarterProcesses() => GetCurrentUserProcesses("pataxStarter");
		/// <summary>
		/// Keeps processes whose SessionId equals this process's. All others, and those whose
		/// SessionId can't be read, are disposed at once.
		/// </summary>
		public static Process[] GetCurrentUserProcesses(string processName)
		{
			var currentSessionId = Process.GetCurrentProcess().SessionId;
			var allMatchingProcesses = Process.GetProcessesByName(processName);
			var matchingProcessesForCurrentUser = new List<Process>(allMatchingProcesses.Length);

			foreach (var process in allMatchingProcesses)
			{
				var isInCurrentSession = false;
				try
				{
					isInCurrentSession = process.SessionId == currentSessionId;
				}
				catch // process might be exited already
				{
					isInCurrentSession = false;
				}
				if (isInCurrentSession)
					matchingProcessesForCurrentUser.Add(process);
				else
					process.Dispose();
			}

			return matchingProcessesForCurrentUser.ToArray();
		}

		/// <summary>
		/// Starter instances are only logged and their handles disposed; only processes named
		/// "patax" are killed.
		/// </summary>
		public static void ClosePatax()
		{
			var pataxStarters = GetPataxStarterProcesses();

			List<Process> nativeInstancesInCurrentSession;

			try
			{
				Log.Debug("number of running pataxStarter instances: {Count}", pataxStarters.Length);
				Log.Debug("pataxStarter instances: {@Processes}", pataxStarters.Select(p => $"{p.Id} (SessionId: {p.SessionId})"));
			}
			finally
			{
				foreach (var process in pataxStarters)
					process.Dispose();
			}

			nativeInstancesInCurrentSession = GetCurrentUserProcesses("patax").ToList();
			var instanceDescriptions = nativeInstancesInCurrentSession.Select(p => $"{p.Id} (p.SessionId: {p.SessionId})").ToArray();
			Log.Debug("plan to kill these instances {@instances}", instanceDescriptions);

			foreach (var process in nativeInstancesInCurrentSession)
			{
				try
				{
					process.Kill();
				}
				catch (InvalidOperationException ex)
				{
					Log.Debug(ex, "process {Pid} already exited before Kill()", process.Id);
				}
				finally
				{
					process.Dispose();
				}
			}
		}
	}
}
