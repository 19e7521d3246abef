/*
 * Turns lines of the Patax data exchange file into patient records. FromPataxFileLines keeps only
 * lines beginning with "PatientOpened=", FromPataxLine splits each one into fourteen
 * semicolon-separated fields in a fixed order, and PataxStringDecode restores escaped characters
 * in each field. The split on ';' happens before decoding, so a semicolon escaped inside the data
 * never shifts the field positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace cydevik.Tools.PataxWrapper.Dtos
{
	public class DetectedPatient
	{
		/// <summary>
		/// Holds the whole unparsed line exactly as passed to FromPataxLine.
		/// </summary>
		public string PataxLine { get; set; } = "";
		public string Zahl { get; set; } = "";
		public string Nachname { get; set; } = "";
		public string Vorname { get; set; } = "";
		public string Titel { get; set; } = "";
		public string Namenszusatz { get; set; } = "";
		public DateTime? Geburtsdatum { get; set; }
		public string IkNummer { get; set; } = "";
		public string VNr { get; set; } = "";
		public string Geschlecht { get; set; } = "";
		public DateTime? EinlesedatumEGk { get; set; }
		public string StraßeMitHausNr { get; set; } = "";
		public string Plz { get; set; } = "";
		public string Ort { get; set; } = "";
		public string VStatus { get; set; } = "";

		public static IEnumerable<DetectedPatient> FromPataxFileLines(IEnumerable<string> pataxDataExchangeFileLines)
		{
			// Because of the prefix filter, FromPataxLine never returns null here, and OfType
			// would drop nulls anyway. The sequence is lazy, so parse exceptions surface only
			// while it is being enumerated.
			return pataxDataExchangeFileLines.Where(l => l.StartsWith("PatientOpened=")).Select(FromPataxLine).OfType<DetectedPatient>();
		}

		public static DetectedPatient? FromPataxLine(string line)
		{
			// Splits at the first '=' only, so an '=' inside the data stays.
			var keyValueArr = line.Split(new[] { '=' }, 2);
			var key = keyValueArr[0];
			// Also returns null for a line with no '=' at all, because its key is then the whole
			// line.
			if (key != "PatientOpened")
				return null;

			// Fields are read by fixed index: fewer than 14 throws IndexOutOfRangeException, and
			// any fields beyond 14 are ignored.
			var metaDataSplit = keyValueArr[1].Split(';');

			// Empty dates are null; dates use yyyyMMdd, e.g. "19800131" is 31 Jan 1980.
			return new DetectedPatient()
			{
				PataxLine = line,
				Zahl = PataxStringDecode(metaDataSplit[0]),
				Nachname = PataxStringDecode(metaDataSplit[1]),
				Vorname = PataxStringDecode(metaDataSplit[2]),
				Titel = PataxStringDecode(metaDataSplit[3]),
				Namenszusatz = PataxStringDecode(metaDataSplit[4]),
				Geburtsdatum = PataxStringDecode(metaDataSplit[5]) != "" ? DateTime.ParseExact(metaDataSplit[5],"yyyyMMdd", CultureInfo.InvariantCulture) : null,
				IkNummer = PataxStringDecode(metaDataSplit[6]),
				VNr = PataxStringDecode(metaDataSplit[7]),
				Geschlecht = PataxStringDecode(metaDataSplit[8]),
				EinlesedatumEGk = PataxStringDecode(metaDataSplit[9]) != "" ? DateTime.ParseExact(metaDataSplit[9],"yyyyMMdd", CultureInfo.InvariantCulture) : null,
				StraßeMitHausNr = PataxStringDecode(metaDataSplit[10]),
				Plz = PataxStringDecode(metaDataSplit[11]),
				Ort = PataxStringDecode(metaDataSplit[12]),
				VStatus = PataxStringDecode(metaDataSplit[13])
			};
		}

		/// <summary>
		/// Reverses the Patax escaping. For example, "A^~^B" becomes "A;B", "A^#^B" becomes "A,B",
		/// and "A^~n^B" puts a line break between A and B. Text without escapes comes back
		/// unchanged.
		/// </summary>
		public static string PataxStringDecode(string encodedString)
		{
			var decodedString = encodedString.Replace("^~^", ";");
			decodedString = decodedString.Replace("^#^", ",");
			decodedString = decodedString.Replace("^~n^", Environment.NewLine);
			return decodedString;
		}
	}
}
