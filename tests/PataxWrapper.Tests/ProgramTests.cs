/*
 * Runs the built program end to end: each test starts it through ProgramProcess, sends actions as
 * Base64 JSON lines on stdin, writes patient lines into the communication file and reads the
 * reported patients back as JSON on stdout. The tests check that the program starts the engine
 * named in the connection parameters and hands it the start parameters. They also check that it
 * stops that engine on a terminate action or SIGTERM, and that it exits with a non-zero code on an
 * action or engine it does not handle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace cydevik.Tools.PataxWrapper.Tests
{
	/// <summary>
	/// The program's jobs, through the built program as the integration runs it.
	/// </summary>
	public class ProgramTests
	{
		/// <summary>
		/// The lines are written in code page 1252, so umlauts such as ü reach the program as
		/// single bytes and are checked to come back as the same characters on stdout.
		/// </summary>
		private static void WritePatients(string communicationFile, params string[] lines) =>
			File.WriteAllLines(communicationFile, lines, Encoding.GetEncoding(1252));

		[Fact]
		public void HostMode_StartsPatax_ReportsPatients_AndTerminates()
		{
			var communicationFile = Path.GetTempFileName();
			// The environment entry overrides the ShowTrayIcon setting, which is why the starter
			// line carries -showTrayIcon:1 even though the start action sends 0.
			using var program = new ProgramProcess(("PataxWrapper:ShowTrayIcon", "1"));

			// An undecodable line comes first; the program has to skip it and still act on the
			// start action that follows.
			program.WriteLine("not base64!");
			program.Send(ProgramProcess.StartAction("-engine=patax", communicationFile));

			var starter = program.WaitForErrorLine("pataxStarter ");
			// Each argument is matched with a leading space, so it has to appear as its own
			// argument in the logged starter command line.
			foreach (var argument in new[] { "-showTrayIcon:1", "-start", "-PVS:TestPvs", "-PVSConnectParams:-engine=patax", "-LaNrn:a;b", "-BsNrn:c", "-communicationFile:" + communicationFile })
				Assert.Contains(" " + argument, starter);

			WritePatients(communicationFile,
				"PatientOpened=1;Müller;Eva^~^Maria;Dr.;von;19800131;109500969;A123456789;W;20240102;Hauptstr. 1;12345;Köln;1",
				"PatientOpened=2;Meier;Hans;;;19751224;109500969;B987654321;M;20240103;Ring 2;54321;Bonn;3");
			var first = program.ReadPatient();
			Assert.Equal("Müller", (string)first["Nachname"]);
			// The ^~^ between the given names comes back as a semicolon.
			Assert.Equal("Eva;Maria", (string)first["Vorname"]);
			Assert.Equal(new DateTime(1980, 1, 31), (DateTime)first["Geburtsdatum"]);
			Assert.Equal("Meier", (string)program.ReadPatient()["Nachname"]);

			program.Send(new { Action = "terminate" });
			Assert.Equal(0, program.WaitForExit());
			// Terminate has to end the program with code 0 and also stop the patax process it
			// started.
			Assert.True(ProgramProcess.Eventually(() => !ProgramProcess.IsRunning("patax")), "patax is still running");
		}

		[Fact]
		public void ShutdownSignal_StopsPatax_AndEndsTheProgram()
		{
			using var program = new ProgramProcess();
			program.Send(ProgramProcess.StartAction("-engine=patax", Path.GetTempFileName()));
			Assert.True(ProgramProcess.Eventually(() => ProgramProcess.IsRunning("patax")), "patax did not start");

			// SIGTERM is sent with the kill command instead of a terminate action, as a system
			// shutdown would send it.
			Process.Start("kill", "-TERM " + program.Process.Id).WaitForExit();

			program.WaitForExit();
			Assert.True(ProgramProcess.Eventually(() => !ProgramProcess.IsRunning("patax")), "patax is still running");
		}

		[Fact]
		public void PataxPlus_DownloadsAndStartsTheClient_ReportsPatients_AndTerminates()
		{
			var dataHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			var archive = dataHome + ".zip";
			using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
				zip.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PataxPlusClient.exe"), "PataxPlusClient.exe");
			// Binding to port 0 lets the system pick a free port; the listener is stopped at once
			// so that the HTTP server can take that port.
			var freePort = new TcpListener(IPAddress.Loopback, 0);
			freePort.Start();
			var port = ((IPEndPoint)freePort.LocalEndpoint).Port;
			freePort.Stop();
			using var updateServer = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
			updateServer.Start();
			// Serves only one request, and answers it with the archive whatever path is asked for.
			updateServer.BeginGetContext(request =>
			{
				var response = updateServer.EndGetContext(request).Response;
				var content = File.ReadAllBytes(archive);
				response.OutputStream.Write(content, 0, content.Length);
				response.Close();
			}, null);
			var communicationFile = Path.GetTempFileName();
			// XDG_DATA_HOME decides where the client is unpacked, and the archive URL points the
			// download at the local server.
			using var program = new ProgramProcess(("XDG_DATA_HOME", dataHome), ("PataxWrapper:PataxPlusArchiveUrl", $"http://127.0.0.1:{port}/updates/patax-plus-client.zip"));

			program.Send(ProgramProcess.StartAction("-engine=pataxplus", communicationFile));

			// The client is looked for by this unpacked path on a process command line, since mono
			// lists it under its own process name.
			var client = Path.Combine(dataHome, "PataxPlus", "PataxPlusClient.exe");
			Assert.True(ProgramProcess.Eventually(() => ProgramProcess.IsCommandRunning(client)), "the client does not run");
			Thread.Sleep(1000); // the program starts watching just after the client
			WritePatients(communicationFile, "PatientOpened=3;Lang;Ida;;;19600101;109500969;C111222333;W;20240104;Gasse 4;80331;München;1");
			Assert.Equal("München", (string)program.ReadPatient()["Ort"]);

			program.Send(new { Action = "terminate" });
			Assert.Equal(0, program.WaitForExit());
			Assert.True(ProgramProcess.Eventually(() => !ProgramProcess.IsCommandRunning(client)), "the client is still running");
		}

		/// <summary>
		/// Either input has to end the program with a non-zero exit code: restart is not a known
		/// action, and patronus is an engine the start action does not run.
		/// </summary>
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
