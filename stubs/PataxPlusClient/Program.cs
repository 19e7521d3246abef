// Stand-in for the PataxPlus client (a host program, not rebuilt): runs until it is killed.
using System.Threading;

namespace PataxPlusClient
{
	public static class Program
	{
		public static void Main() => Thread.Sleep(Timeout.Infinite);
	}
}
