using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace cydevik.Tools.PataxWrapper.Tests
{
	/// <summary>
	/// The program's jobs, through the built program as the integration runs it.
	/// </summary>
	public class ProgramTests
	{
		private static void WritePatients(string communicationFile, params string[] lines) =>
			File.WriteAllLines(communicationFile, lines, Encoding.GetEncoding(1252));

		[Fact]
		public void HostMode_StartsPatax_ReportsPatients_AndTerminates()
		{
			var communicationFile = Path.GetTempFileName();
			using var program = new ProgramProcess(("PataxWrapper:ShowTrayIcon", "1"));

			program.WriteLine("not base64!");
			program.Send(ProgramProcess.StartAction("-engine=patax", communicationFile));

			var starter = program.WaitForErrorLine("pataxStarter ");
			foreach (var argument in new[] { "-showTrayIcon:1", "-start", "-PVS:TestPvs", "-PVSConnectParams:-engine=patax", "-LaNrn:a;b", "-BsNrn:c", "-communicationFile:" + communicationFile })
				Assert.Contains(" " + argument, starter);

			WritePatients(communicationFile,
				"PatientOpened=1;Müller;Eva^~^Maria;Dr.;von;19800131;109500969;A123456789;W;20240102;Hauptstr. 1;12345;Köln;1",
				"PatientOpened=2;Meier;Hans;;;19751224;109500969;B987654321;M;20240103;Ring 2;54321;Bonn;3");
			var first = program.ReadPatient();
			Assert.Equal("Müller", (string)first["Nachname"]);
			Assert.Equal("Eva;Maria", (string)first["Vorname"]);
			Assert.Equal(new DateTime(1980, 1, 31), (DateTime)first["Geburtsdatum"]);
			Assert.Equal("Meier", (string)program.ReadPatient()["Nachname"]);

			program.Send(new { Action = "terminate" });
			Assert.Equal(0, program.WaitForExit());
			Assert.True(ProgramProcess.Eventually(() => !ProgramProcess.IsRunning("patax")), "patax is still running");
		}

		[Fact]
		public void ShutdownSignal_StopsPatax_AndEndsTheProgram()
		{
			using var program = new ProgramProcess();
			program.Send(ProgramProcess.StartAction("-engine=patax", Path.GetTempFileName()));
			Assert.True(ProgramProcess.Eventually(() => ProgramProcess.IsRunning("patax")), "patax did not start");

			Process.Start("kill", "-TERM " + program.Process.Id).WaitForExit();

			program.WaitForExit();
			Assert.True(ProgramProcess.Eventually(() => !ProgramProcess.IsRunning("patax")), "patax is still running");
		}

		[Theory]
		[InlineData("{\"Action\":\"restart\"}")]
		[InlineData("{\"Action\":\"start\",\"Parameter\":{\"PvsConnectParams\":\"-engine=patronus\"}}")]
		public void UnknownActionOrUnsupportedEngine_EndsTheProgramWithAnError(string action)
		{
			using var program = new ProgramProcess();

			program.Send(JObject.Parse(action));

			Assert.NotEqual(0, program.WaitForExit());
		}
	}
}
