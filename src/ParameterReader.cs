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
				var decodedFileContent = Convert.FromBase64String(encodedValue);
				return Encoding.UTF8.GetString(decodedFileContent);
			}
			catch(FormatException handleE)
			{
				Serilog.Log.Error(handleE, "failed to decode base64 string: {Value}", encodedValue);
				return null;
			}
		}
	}
}
