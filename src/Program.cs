/*
 * Reads commands from standard input until told to stop. Each line is base64 of a JSON object
 * whose Action is "terminate" or "start". A start picks a detection engine from the connection
 * parameters, stops any earlier engine and starts the new one. The loop runs on a pool thread
 * while Main waits on an event, which is set when the loop ends, when it fails, or on a console
 * control event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Text;
using cydevik.Tools.PataxWrapper.Dtos;
using cydevik.Tools.PataxWrapper.PataxWatchers;
using Newtonsoft;
using Serilog;
using Serilog.Settings.AppSettings;
using cydevik.Tools.PataxWrapper.Handlers;

namespace cydevik.Tools.PataxWrapper
{
	public static class Program
	{
		private const StringComparison OrdinalIgnoreCase = StringComparison.OrdinalIgnoreCase;
		// kept for the program's life: the native side calls it on Ctrl+C, close, logoff and shutdown
		private static NativeMethods.CtrlTypeEventHandler _ctrlTypeEventHandler;

		static void Main()
		{
			var mre = new ManualResetEvent(false);
			ThreadPool.QueueUserWorkItem(_ =>
			{
				RunUntilTerminate(mre);
			}, null);
			// Main blocks here until the event is set, by RunUntilTerminate's finally block or by
			// the console control handler, and then the process can exit.
			mre.WaitOne();
		}

		private static void RunUntilTerminate(EventWaitHandle mre)
		{
			string msg;

			var logger = new LoggerConfiguration().ReadFrom.AppSettings().CreateLogger();
			Log.Logger = logger;
			Log.Debug("started pataxwrapper");

			try
			{
				var terminate = false;
				var encoding = Encoding.UTF8;
				Console.InputEncoding = encoding;
				Console.OutputEncoding = encoding;
				IDetectionEngine patax = null;
				// The handler stops the current engine and then releases Main. Returning true
				// marks the control event as handled.
				_ctrlTypeEventHandler = ctrlType =>
				{
					Log.Information("received console control event {CtrlType}: stop and exit", ctrlType);
					patax?.Stop();
					mre.Set();
					return true;
				};
				NativeMethods.SetConsoleCtrlHandler(_ctrlTypeEventHandler, true);
				Log.Debug("wait for data on std in. use {ConsoleEncoding} for std in/out encoding. IsInputRedirected={IsRedirected}", encoding.EncodingName, Console.IsInputRedirected);

				// The loop ends on "terminate" or at the end of standard input, where ReadLine
				// returns null.
				while(!terminate && (msg = Console.In.ReadLine()) is not null)
				{
					Log.Debug("got data from std in (length={Length})", msg.Length);
					// A line that is not valid base64 is skipped. Invalid JSON, a missing Action
					// or an unknown action throws and ends the loop.
					var decoded = ParameterReader.Base64Decode(msg);
					if(decoded is null)
					{
						Log.Error("unable to decode base64 stdin payload. Do nothing but await next input.");
						continue;
					}
					Log.Debug("decoded base64 stdin payload (length={Length})", decoded.Length);
					
					var action = JObject
						.Parse(decoded)
						.GetValue("Action", StringComparison.OrdinalIgnoreCase)?
						.ToString()
						?? throw new Exception("unable to read json config");
					Log.Debug("json contains action: {ActionName}", action);

					switch(action)
					{
						case "terminate":
							terminate = true;
							// stop watcher
							patax?.Stop();
							break;
						case "start":
							var value = JObject
								.Parse(decoded)
								.GetValue("Parameter", StringComparison.OrdinalIgnoreCase);
							var args = value?.ToObject<WatcherInvocationArguments>() ?? throw new Exception($"unable to read parameters on action {action}");

							var engine = GetEngineFromConnectionParameters(args.PvsConnectParams);
							Log.Debug("received startup action for engine {EngineName}", engine);
							// stop the engine of an earlier start before this one replaces it
							patax?.Stop();

							switch (engine)
							{
								case DetectionEngine.Patax:
									var pataxOperationModeManager = new PataxOperationModeManager(logger);
									var pataxWrapperOperationMode = pataxOperationModeManager.GetOperationMode(args.Pvs);

									// A later instance with a different Pvs from the host's cannot
									// run, so this start ends the loop with an error.
									if (pataxWrapperOperationMode == PataxOperationModeManager.PataxWrapperOperationMode.IncompatibleClient)
										throw new Exception("unable to run application in client mode");

									patax = pataxWrapperOperationMode == PataxOperationModeManager.PataxWrapperOperationMode.Client
										? new PataxWatcherClient(pataxOperationModeManager, logger)
										: new PataxWatcherHost(args, logger, pataxOperationModeManager);
									break;

								case DetectionEngine.PataxPlus:
									patax = new PataxPlus.PataxPlusWatcher(args, logger);
									break;

								default:
									// Patronus is recognized by GetEngineFromConnectionParameters
									// but has no engine here, so it ends in this exception.
									throw new Exception($"not supported detection engine: {engine}");
							}

							// Each engine's Start does its work synchronously and returns a
							// completed task.
							patax.Start();

							break;

						default:
							throw new Exception("unknown action");
					}

				}

				Log.Information("pataxwrapper stopped");
			}
			catch(Exception e)
			{
				Log.Error(e, "pataxwrapper stopped");
				// mre.Set() below lets Main return before the exception ends the process: keep the failure in the exit code.
				Environment.ExitCode = 1;
				throw;
			}
			finally
			{
				// release process
				mre.Set();
			}
		}
		public enum DetectionEngine
		{
			Patax = 0,
			PataxPlus = 1,
			Patronus = 2
		}

		internal static DetectionEngine GetEngineFromConnectionParameters(string connectionParameters)
		{
			var detectionStrings = new Dictionary<DetectionEngine, string[]>
			{
				{DetectionEngine.Patronus, new[] { "-engine=patronus" } },
				{DetectionEngine.PataxPlus, new[] { "-engine=pp", "-engine=pataxplus" } },
				{DetectionEngine.Patax, new[] { "-engine=patax" } },
			};
			// Matching is a case-sensitive substring test. "-engine=pp" gives PataxPlus, while
			// "-engine=PP" matches nothing and falls back to Patax. "-engine=pataxplus" also
			// contains "-engine=patax", so both entries match, and First takes the one enumerated
			// first, PataxPlus as listed.
			var engineResult = detectionStrings
				.Where(engine => engine.Value.Any(engineValue => connectionParameters.Contains(engineValue)))
				.ToArray();
			return engineResult.Any() ? engineResult.First().Key : DetectionEngine.Patax;
		}
	}
}
