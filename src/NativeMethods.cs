using System.Runtime.InteropServices;

namespace cydevik.Tools.PataxWrapper
{
	/// <summary>
	/// https://stackoverflow.com/a/6485538
	/// </summary>
	internal static class NativeMethods
	{
		// Declare the SetConsoleCtrlHandler function
		// as external and receiving a delegate.
		[DllImport("Kernel32")]
		internal static extern bool SetConsoleCtrlHandler(CtrlTypeEventHandler handler, bool add);

		// An enumerated type for the control messages
		// sent to the handler routine.
		internal enum CtrlType
		{
			/// <summary>
			/// These numbers match the Win32 console control codes and must not be renumbered.
			/// </summary>
			CTRL_C_EVENT = 0,
			CTRL_BREAK_EVENT = 1,
			CTRL_CLOSE_EVENT = 2,
			CTRL_LOGOFF_EVENT = 5,
			CTRL_SHUTDOWN_EVENT = 6
		}

		// A delegate type to be used as the handler routine
		// for SetConsoleCtrlHandler.
		internal delegate bool CtrlTypeEventHandler(CtrlType sig);
	}
}
