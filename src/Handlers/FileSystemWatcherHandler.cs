/*
 * Watches one data-exchange file. After each burst of writes settles, it reads the whole file and
 * raises PatientChangeDetected once for each patient parsed from its lines. The constructor
 * creates the file if it is missing and sets up the watcher, but no change is reported until
 * StartWatcher is called.
 */
using cydevik.Tools.PataxWrapper.Dtos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ThrottleDebounce;
namespace cydevik.Tools.PataxWrapper.Handlers
{
	public class FileSystemWatcherHandler
	{
		private readonly FileSystemWatcher _watcher;

		private readonly TimeSpan _waitTimeSpan = TimeSpan.FromMilliseconds(250);

		public FileSystemWatcherHandler(string fullName)
		{

			DataExchangeFile = new FileInfo(fullName);
			if (!DataExchangeFile.Exists)
				DataExchangeFile.Create().Close();

			// Changed can fire several times for one save. The debounced action runs
			// RaiseDetectedPatientEvent once, 250 ms after the last event of such a burst.
			var debounced = Debouncer.Debounce(RaiseDetectedPatientEvent, _waitTimeSpan);


			_watcher = new FileSystemWatcher(DataExchangeFile.DirectoryName ?? throw new InvalidOperationException())
			{
				NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
				Filter = DataExchangeFile.Name
			};

			_watcher.Changed += (s, e) => debounced.Invoke();
		}

		private FileInfo DataExchangeFile { get; }

		public EventHandler<DetectedPatient> PatientChangeDetected { get; set; }


		public void StartWatcher()
		{
			_watcher.EnableRaisingEvents = true;
			Serilog.Log.Debug("started watcher");
		}

		public void RaiseDetectedPatientEvent()
		{
			var lines = new List<string>();
			// The whole file is read as Windows-1252 text before any patient is built.
			using(var reader = new StreamReader(DataExchangeFile.FullName, Encoding.GetEncoding(1252)))
			{
				string line = reader.ReadLine();
				while(line != null)
				{
					lines.Add(line);
					line = reader.ReadLine();
				}
			}

			DetectedPatient.FromPataxFileLines(lines)
				.ToList()
				.ForEach(patient => { PatientChangeDetected?.Invoke(this, patient); })
				;

		}
	}
}
