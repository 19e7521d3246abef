/*
 * Runs as the first instance. Start closes any running Patax, saves its own start arguments for
 * later client instances, starts watching the communication file and then launches Patax with
 * those arguments and the tray-icon override. Stop closes Patax again and removes the saved
 * arguments.
 */
using cydevik.Tools.PataxWrapper.Dtos;
using System.Threading.Tasks;
using cydevik.Tools.PataxWrapper.Handlers;
using Serilog;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace cydevik.Tools.PataxWrapper.PataxWatchers
{
	class PataxWatcherHost : PataxWatcher
	{
		private readonly WatcherInvocationArguments _invocationArguments;
		private readonly ILogger _logger;
		private readonly PataxOperationModeManager _pataxOperationModeManager;

		public PataxWatcherHost(WatcherInvocationArguments invocationArguments, ILogger logger, PataxOperationModeManager pataxOperationModeManager)
		{
			_invocationArguments = invocationArguments;
			_logger = logger;
			_pataxOperationModeManager = pataxOperationModeManager;
		}

		internal override PataxOperationModeManager.PataxWrapperOperationMode Mode => PataxOperationModeManager.PataxWrapperOperationMode.Host;

		public override Task Start()
		{
			_logger.Debug("[{Mode}] send patax shutdown signal at app start", Mode);
			PataxApplication.ClosePatax();
			_logger.Debug("[{Mode}] safe startup parameters {@Parameters}", Mode, _invocationArguments);

			_pataxOperationModeManager.SaveHostInvocationArguments(_invocationArguments);

			// The watcher is already running when Patax starts, so writes Patax makes right after
			// launch are caught.
			StartWatcher(_invocationArguments.ExpandedCommunicationFile, Console.Out, _logger);

			_logger.Information("PataxWatcher running in host mode - start patax.exe");
			PataxApplication.StartPataxWithParameters(_invocationArguments, EnvironmentVariables.ShowPataxTrayIcon);

			return Task.CompletedTask;
		}

		public override Task Stop()
		{
			_logger.Debug("[{Mode}] terminating application and child processes", Mode);
			PataxApplication.ClosePatax();
			// After this, later instances find no saved host arguments.
			_pataxOperationModeManager.DeleteInvocationArguments();
			return Task.CompletedTask;
		}
	}
}
