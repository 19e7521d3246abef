/*
 * Declares an asynchronous Start and Stop pair for a detection engine.
 */
using System.Threading.Tasks;

namespace cydevik.Tools.PataxWrapper.PataxWatchers
{
	internal interface IDetectionEngine
	{
		Task Start();
		Task Stop();
	}
}
