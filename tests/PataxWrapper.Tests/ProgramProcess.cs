using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cydevik.Tools.PataxWrapper.Tests
{
	/// <summary>
	/// The built PataxWrapper.exe under mono, with stdin, stdout and stderr redirected, as the integration starts it.
	/// </summary>
	internal sealed class ProgramProcess : IDisposable
	{
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
		// Now and then Mono's shutdown waits for a thread pool worker that has just taken work until it
		// has idled out, 5 to 60 s, before the process ends.
		private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(70);
		private readonly BlockingCollection<string> _errorLines = new BlockingCollection<string>();

		public ProgramProcess(params (string Name, string Value)[] environment)
		{
			var startInfo = new ProcessStartInfo("mono", "PataxWrapper.exe")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
			};
			foreach (var (name, value) in environment)
				startInfo.EnvironmentVariables[name] = value;
			Process = Process.Start(startInfo);
			Process.ErrorDataReceived += (_, e) => { if (e.Data != null) _errorLines.Add(e.Data); };
			Process.BeginErrorReadLine();
		}

		public Process Process { get; }

		public static object StartAction(string pvsConnectParams, string communicationFile) => new
		{
			Action = "start",
			Parameter = new { Pvs = "TestPvs", PvsConnectParams = pvsConnectParams, Lanrs = new[] { "a", "b" }, Bsnrs = new[] { "c" }, ShowTrayIcon = 0, CommunicationFile = communicationFile },
		};

		public void WriteLine(string line)
		{
			Process.StandardInput.WriteLine(line);
			Process.StandardInput.Flush();
		}

		public void Send(object action) => WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(action))));

		public JObject ReadPatient()
		{
			var line = Process.StandardOutput.ReadLineAsync();
			Assert.True(line.Wait(Timeout), "no patient on stdout");
			return JObject.Parse(line.Result.TrimStart('\uFEFF'));
		}

		public string WaitForErrorLine(string part)
		{
			while (_errorLines.TryTake(out var line, Timeout))
				if (line.Contains(part))
					return line;
			throw new TimeoutException($"no line with {part} on stderr");
		}

		public int WaitForExit()
		{
			Assert.True(Process.WaitForExit((int)ExitTimeout.TotalMilliseconds), "the program did not exit");
			return Process.ExitCode;
		}

		/// <summary>
		/// Stand-ins start and end a moment after the program acts (a killed one is listed until it is reaped).
		/// </summary>
		public static bool Eventually(Func<bool> condition)
		{
			for (var i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
			return condition();
		}

		public static bool IsRunning(string processName) => Process.GetProcessesByName(processName).Any();

		/// <summary>
		/// Mono lists managed processes as mono-sgen, so a managed stand-in is found by its command line.
		/// </summary>
		public static bool IsCommandRunning(string part) => Directory.GetDirectories("/proc").Any(process =>
		{
			try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(part); }
			catch (IOException) { return false; }
		});

		public void Dispose()
		{
			if (!Process.HasExited)
				Process.Kill();
			Process.Dispose();
		}
	}
}
