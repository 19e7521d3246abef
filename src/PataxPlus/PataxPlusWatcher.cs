/*
 * Runs the PataxPlus client as the detection engine. Start makes sure the client is unpacked under
 * the local application data folder, and downloads and extracts the archive when that folder is
 * missing or empty. It then launches the one client executable found there and watches the
 * communication file, writing each detected patient to standard output as one JSON line. Stop
 * kills the launched client.
 */
using ThrottleDebounce;
using cydevik.Tools.PataxWrapper.Dtos;
using cydevik.Tools.PataxWrapper.ExtensionMethods;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace cydevik.Tools.PataxWrapper.PataxPlus
{
	public class PataxPlusWatcher : PataxWatchers.IDetectionEngine
	{
		const string RemoteArchiveUrl = "https://get.vendor-updates.example/updates/pataxplus/patax-plus-client.zip";

		private Process _pataxPlusClientProcess;
		private readonly WatcherInvocationArguments _arguments;
		private readonly ILogger _logger;

		// PataxPlusClient ist die "neue_" Version, patax-plus-client die vorherige mit Guids als Verzeichnisnamen.
		private readonly string[] _possibleAppNames = new[]
		{
			"PataxPlusClient.exe",
			"patax-plus-client.exe"
		};

		public PataxPlusWatcher(WatcherInvocationArguments arguments, Serilog.Core.Logger logger)
		{
			_arguments = arguments;
			_logger = logger;
		}


		public Task Start()
		{
			var ppDirectory = new DirectoryInfo(GetExpectedPataxPlusDirectory());
			if (!ppDirectory.Exists || ppDirectory.IsEmpty())
			{
				ppDirectory.Create();
				// A non-blank PataxPlusArchiveUrl environment variable replaces the built-in
				// archive address.
				DownloadAndExtract(EnvironmentVariables.PataxPlusArchiveUrl ?? RemoteArchiveUrl, ppDirectory.FullName, _logger);
			}

			// Searches all subdirectories for both executable names. Distinct drops a path found
			// twice, and Single then throws unless exactly one client executable is present.
			var allFiles = _possibleAppNames
				.SelectMany(appName => Directory.GetFiles(ppDirectory.FullName, appName, SearchOption.AllDirectories))
				.Distinct()
				.ToArray();

			_logger.Debug("discovered patax plus clients: {ListOfFiles}", allFiles);
			_pataxPlusClientProcess = Process.Start(allFiles.Single());
			StartWatcher(_arguments.ExpandedCommunicationFile, Console.Out, _logger);

			return Task.CompletedTask;
		}

		public Task Stop()
		{
			// -1 is logged when no client was launched.
			_logger.Debug("kill patax client process: {PID}", _pataxPlusClientProcess?.Id ?? -1);
			_pataxPlusClientProcess?.Kill();
			return Task.CompletedTask;
		}

		private static void DownloadAndExtract(string remoteArchiveUrl, string targetDirectory, ILogger logger)
		{
			logger.Information("Downloading PataxPlusClient from {Url} to {TargetDirectory}", remoteArchiveUrl, targetDirectory);
			// The archive is downloaded to a temp file first, because ZipFile.OpenRead needs a
			// path. The finally block removes this file on both success and failure.
			var tmpFile = Path.GetTempFileName();
			logger.Debug("Save download file to Tmp: {Location}", tmpFile);

			using(var web = new WebClient())
			{
				try
				{
					web.DownloadFile(remoteArchiveUrl, tmpFile);

					using(var archive = ZipFile.OpenRead(tmpFile))
					{
						logger.Debug("start extraction");
						// ExtractToDirectory throws if a target file already exists. Extraction
						// only happens here into a folder that was just created or reported empty.
						archive.ExtractToDirectory(targetDirectory);
						logger.Debug("finish extraction");
					}
				}
				catch
				{
					// a partly extracted client would keep the next start from downloading it again
					Directory.Delete(targetDirectory, true);
					throw;
				}
				finally
				{
					File.Delete(tmpFile);
					logger.Debug("Deleted tmp file");
				}
			}
		}
		private static void StartWatcher(string fullName, TextWriter target, ILogger logger)
		{
			logger.Debug("start watcher for file {FileName}", fullName);
			var fileSystemWatcherHandler = new Handlers.FileSystemWatcherHandler(fullName);
			fileSystemWatcherHandler.PatientChangeDetected += (_, patient) =>
			{
				logger.Information("[PataxPlus] Patient erkannt: {PataxLine}", patient.PataxLine);
				target.WriteLine(JsonConvert.SerializeObject(patient));
			};
			fileSystemWatcherHandler.StartWatcher();
		}

		private static string GetExpectedPataxPlusDirectory()
		{
			var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			return Path.Combine(appData, "PataxPlus");
		}


	}
}
