/* Stand-in for Windows' console control API (Kernel32's SetConsoleCtrlHandler), built into
   libKernel32.so, which Mono's DllImport("Kernel32") loads from the program's folder.
   SIGINT calls the handler with CTRL_C_EVENT, SIGHUP with CTRL_CLOSE_EVENT and SIGTERM with
   CTRL_SHUTDOWN_EVENT, never inside the signal handler: as on Windows, on a new thread for each
   event (a thread that has called into Mono and lives on would hold up Mono's exit). As on
   Windows, the process ends after the handler returns, unless it was Ctrl+C and the handler
   returned true. On a terminal, Mono's console driver takes SIGINT over once Console.In is
   first read: the dispatch thread takes it back. */
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <unistd.h>

enum { CTRL_C_EVENT = 0, CTRL_CLOSE_EVENT = 2, CTRL_SHUTDOWN_EVENT = 6 };

typedef int (*ctrl_handler)(int ctrl_type);

static const int handled_signals[] = { SIGINT, SIGHUP, SIGTERM };
static ctrl_handler handler;
static int signal_pipe[2] = { -1, -1 };

static void on_signal(int signal_number)
{
	unsigned char byte = (unsigned char)signal_number;
	(void)!write(signal_pipe[1], &byte, 1);
}

static void take_signals(void)
{
	struct sigaction action = { .sa_handler = on_signal, .sa_flags = SA_RESTART }, current;
	sigemptyset(&action.sa_mask);
	for (size_t i = 0; i < sizeof handled_signals / sizeof handled_signals[0]; i++)
		if (sigaction(handled_signals[i], NULL, &current) == 0 && current.sa_handler != on_signal)
			sigaction(handled_signals[i], &action, NULL);
}

static void *run_handler(void *ctrl_type)
{
	return (void *)(intptr_t)(handler != NULL && handler((int)(intptr_t)ctrl_type));
}

static void *dispatch_signals(void *unused)
{
	struct pollfd pending = { .fd = signal_pipe[0], .events = POLLIN };
	unsigned char signal_number;
	for (;;)
	{
		if (poll(&pending, 1, 100) <= 0 || read(signal_pipe[0], &signal_number, 1) != 1)
		{
			take_signals();
			continue;
		}
		int ctrl_type = signal_number == SIGINT ? CTRL_C_EVENT : signal_number == SIGHUP ? CTRL_CLOSE_EVENT : CTRL_SHUTDOWN_EVENT;
		pthread_t handler_thread;
		void *handled = NULL;
		if (pthread_create(&handler_thread, NULL, run_handler, (void *)(intptr_t)ctrl_type) == 0)
			pthread_join(handler_thread, &handled);
		if (ctrl_type != CTRL_C_EVENT || !handled)
		{
			signal(signal_number, SIG_DFL);
			raise(signal_number);
		}
	}
	return unused;
}

/* The program only adds its handler: add is not read. */
int SetConsoleCtrlHandler(ctrl_handler new_handler, int add)
{
	(void)add;
	if (signal_pipe[0] < 0)
	{
		pthread_t thread;
		if (pipe(signal_pipe) != 0 || pthread_create(&thread, NULL, dispatch_signals, NULL) != 0)
			return 0;
		take_signals();
	}
	handler = new_handler;
	return 1;
}
