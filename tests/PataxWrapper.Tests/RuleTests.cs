/*
 * Checks, without starting the program, how patient lines from the communication file become
 * DetectedPatient objects and how the detection engine is picked from the connection parameters.
 */
using System;
using System.Linq;
using cydevik.Tools.PataxWrapper.Dtos;
using Xunit;

namespace cydevik.Tools.PataxWrapper.Tests
{
	/// <summary>
	/// The rules that the jobs rest on: reading patient lines, choosing the engine.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void FromPataxFileLines_DecodesPatientOpenedLines_AndDropsOthers()
		{
			// Only PatientOpened lines count: the PatientClosed and empty lines yield nothing, and
			// in the kept line ^~^ becomes a semicolon, ^#^ a comma and ^~n^ a line break.
			var patients = DetectedPatient.FromPataxFileLines(new[]
			{
				"PatientClosed=1;Alt;Eva;;;19800131;1;2;W;20240102;Weg 1;1000;Ulm;1",
				"PatientOpened=2;Meier^~^Schulz;Eva^#^Maria;;;19800131;1;2;W;20240102;Weg 1^~n^Hinterhaus;1000;Ulm;1",
				"",
			}).ToList();

			var patient = Assert.Single(patients);
			Assert.Equal("Meier;Schulz", patient.Nachname);
			Assert.Equal("Eva,Maria", patient.Vorname);
			Assert.Equal("Weg 1" + Environment.NewLine + "Hinterhaus", patient.StraßeMitHausNr);
			Assert.Equal(new DateTime(1980, 1, 31), patient.Geburtsdatum);
			Assert.Equal(new DateTime(2024, 1, 2), patient.EinlesedatumEGk);
		}

		[Fact]
		public void FromPataxLine_KeepsAnEqualsSignInTheData_AndReadsEmptyDatesAsNull()
		{
			// The data after the first equals sign is kept whole, and an empty date field is read
			// as null instead of failing.
			var patient = DetectedPatient.FromPataxLine("PatientOpened=1;Meier=Schulz;Eva;;;;1;2;W;;Weg 1;1000;Ulm;1");

			Assert.Equal("Meier=Schulz", patient.Nachname);
			Assert.Equal("1", patient.VStatus);
			Assert.Null(patient.Geburtsdatum);
			Assert.Null(patient.EinlesedatumEGk);
		}

		/// <summary>
		/// Both pp and pataxplus pick PataxPlus, and parameters that name no engine fall back to
		/// Patax.
		/// </summary>
		[Theory]
		[InlineData("-engine=pp", Program.DetectionEngine.PataxPlus)]
		[InlineData("-engine=pataxplus", Program.DetectionEngine.PataxPlus)]
		[InlineData("-engine=patronus", Program.DetectionEngine.Patronus)]
		[InlineData("-engine=patax", Program.DetectionEngine.Patax)]
		[InlineData("-user=x", Program.DetectionEngine.Patax)]
		public void GetEngineFromConnectionParameters_ChoosesTheNamedEngine_ElsePatax(string connectionParameters, Program.DetectionEngine expected)
		{
			Assert.Equal(expected, Program.GetEngineFromConnectionParameters(connectionParameters));
		}
	}
}
