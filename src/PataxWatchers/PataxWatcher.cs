/*
 * Base class of the classic Patax engines. Each subclass supplies its Mode, Start and Stop, and
 * they share StartWatcher. StartWatcher watches a data-exchange file and writes each detected
 * patient to the given writer as one JSON line, tagging log entries with the mode.
 */
using cydevik.Tools.PataxWrapper.Dtos;
using Newtonsoft.Json;
using Serilog;
using System.IO;
using System.Threading.Tasks;
using cydevik.Tools.PataxWrapper.Handlers;

namespace cydevik.Tools.PataxWrapper.PataxWatchers
{
	abstract class PataxWatcher : IDetectionEngine
	{
		internal abstract PataxOperationModeManager.PataxWrapperOperationMode Mode { get; }

		public abstract Task Start();

		public abstract Task Stop();

		protected void StartWatcher(string fullName, TextWriter target, ILogger logger)
		{
			logger.Debug("[{Mode}]start watching of file {FullName}", Mode, fullName);
			var fileSystemWatcherHandler = new FileSystemWatcherHandler(fullName);
			fileSystemWatcherHandler.PatientChangeDetected += (sender, patient) =>
			{
				logger.Information("[{Mode}] Patient erkannt: {PataxLine}", Mode, patient.PataxLine);
				target.WriteLine(JsonConvert.SerializeObject(patient));
			};
			fileSystemWatcherHandler.StartWatcher();
		}
	}
}
