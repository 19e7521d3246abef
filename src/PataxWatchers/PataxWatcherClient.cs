/*
 * Runs as a later instance beside a host. It does not start Patax itself; it reads the arguments
 * the host saved and watches the same communication file, so patients written there also reach
 * this instance's standard output.
 */
using cydevik.Tools.PataxWrapper.Dtos;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Threading.Tasks;
using cydevik.Tools.PataxWrapper.Handlers;

namespace cydevik.Tools.PataxWrapper.PataxWatchers
{
	class PataxWatcherClient : PataxWatcher
	{
		private readonly ILogger _logger;
		private readonly PataxOperationModeManager _pataxOperationModeManager;

		public PataxWatcherClient(PataxOperationModeManager pataxOperationModeManager, ILogger logger)
		{
			_pataxOperationModeManager = pataxOperationModeManager;
			_logger = logger;
		}

		internal override PataxOperationModeManager.PataxWrapperOperationMode Mode => PataxOperationModeManager.PataxWrapperOperationMode.Client;

		public override Task Start()
		{
			var instanceArguments = _pataxOperationModeManager.GetInvocationArgumentsFromHostInstance();
			// Without saved arguments or a communication file path there is nothing to watch, so
			// Start returns without a watcher.
			if(instanceArguments is null || string.IsNullOrWhiteSpace(instanceArguments.ExpandedCommunicationFile))
			{
				_logger.Warning("[{Mode}] unable to load invocation arguments from host instance", Mode);
				return Task.CompletedTask;
			}

			_logger.Warning("[{Mode}] received invocation arguments from host instance", Mode);
			StartWatcher(instanceArguments.ExpandedCommunicationFile, Console.Out, _logger);
			return Task.CompletedTask;
		}

		public override Task Stop()
		{
			// Stop leaves Patax and the saved arguments untouched, because the host instance
			// closes and removes them.
			_logger.Debug("[{Mode}] shut down without sending terminate command.", Mode);

			return Task.CompletedTask;
		}
	}
}
