/*
 * Decides whether this wrapper runs as host or client by counting other processes with its name.
 * It passes the host's start arguments to later instances through a JSON temp file, whose path is
 * kept in a user environment variable. A host saves the arguments on start and deletes them on
 * stop, and a later instance reads them back in GetOperationMode to compare Pvs values.
 */
using cydevik.Tools.PataxWrapper.Handlers;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using cydevik.Tools.PataxWrapper.Dtos;
using Serilog;
using System;

namespace cydevik.Tools.PataxWrapper.Handlers
{
	internal class PataxOperationModeManager
	{
		private readonly ILogger _logger;

		public PataxOperationModeManager(ILogger logger)
		{
			_logger = logger;
		}

		public PataxWrapperOperationMode GetOperationMode(string pvs)
		{
			var currentProcess = Process.GetCurrentProcess();
			var currentProcesses = PataxApplication.GetCurrentUserProcesses(currentProcess.ProcessName);
			int runningProcessesCount;
			try
			{
				runningProcessesCount = currentProcesses.Count(p => p.Id != currentProcess.Id);
			}
			finally
			{
				// Every returned process handle is disposed, whether or not the count succeeded.
				foreach(var process in currentProcesses)
					process.Dispose();
			}

			_logger.Verbose("Found {Count} running processes with same process name.", runningProcessesCount);
			if(runningProcessesCount == 0)
				return PataxWrapperOperationMode.Host;

			// second instance is running
			var invocationArgumentsFromHostInstance = GetInvocationArgumentsFromHostInstance();
			_logger.Verbose("PVS aus Host-Instanz: {PvsName}", invocationArgumentsFromHostInstance?.Pvs);
			// For example, if the host saved Pvs "A", a later start with "A" becomes Client. A
			// start with "B" becomes IncompatibleClient, and so does one that finds no saved file.
			return invocationArgumentsFromHostInstance != null && pvs == invocationArgumentsFromHostInstance.Pvs
				? PataxWrapperOperationMode.Client
				: PataxWrapperOperationMode.IncompatibleClient;
		}

		public WatcherInvocationArguments GetInvocationArgumentsFromHostInstance()
		{
			var envValue = EnvironmentVariables.LastStartConfigurationLocation;
			if(string.IsNullOrWhiteSpace(envValue) || !File.Exists(envValue))
			{
				_logger.Verbose("Location null or file does not exist: {Location}", envValue);
				return null;
			}

			var fileContent = File.ReadAllText(envValue);
			// JObject.Parse throws on text that is not a JSON object, so a damaged file fails here
			// instead of returning null.
			var jToken = JObject.Parse(fileContent);

			return jToken.ToObject<WatcherInvocationArguments>();
		}

		public void SaveHostInvocationArguments(WatcherInvocationArguments invocationArguments)
		{
			// GetTempFileName creates a new empty file with a unique name for each save.
			var randomTempFile = Path.GetTempFileName();
			var value = JsonConvert.SerializeObject(invocationArguments, Formatting.Indented);
			File.WriteAllText(randomTempFile, value);

			EnvironmentVariables.LastStartConfigurationLocation = randomTempFile;
			_logger.Verbose("Saved invocation arguments to temp file: {Location}", randomTempFile);
		}

		public void DeleteInvocationArguments()
		{
			var filename = EnvironmentVariables.LastStartConfigurationLocation;
			if(!string.IsNullOrWhiteSpace(filename))
				if(File.Exists(filename))
					File.Delete(filename);

			// Setting the variable to null removes it, so later reads of the location return null.
			EnvironmentVariables.LastStartConfigurationLocation = null;

			_logger.Verbose("Removed host invocation arguments");
		}

		public enum PataxWrapperOperationMode
		{
			IncompatibleClient = 0,
			Client,
			Host
		}
	}
}
