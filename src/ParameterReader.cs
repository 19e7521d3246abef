/*
 * Turns a base64 line into UTF-8 text. Input that is not valid base64 is logged and yields null
 * instead of throwing.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace cydevik.Tools.PataxWrapper
{
	public static class ParameterReader
	{
		public static string Base64Decode(string encodedValue)
		{
			try
			{
				var decodedBytes = Convert.FromBase64String(encodedValue);
				return Encoding.UTF8.GetString(decodedBytes);
			}
			catch(FormatException ex)
			{
				Serilog.Log.Error(ex, "failed to decode base64 string: {Value}", encodedValue);
				return null;
			}
		}
	}
}
