/* Stand-in for Patax's pataxStarter.exe (a host program, not rebuilt): writes its command line
   to stderr, starts patax.exe beside it with the same arguments, and exits. Writes nothing to
   stdout, which it shares with PataxWrapper. */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
	char path[PATH_MAX];
	ssize_t length = readlink("/proc/self/exe", path, sizeof path - sizeof "patax.exe");
	if (length < 0)
		return 1;
	path[length] = '\0';
	strcpy(strrchr(path, '/') + 1, "patax.exe");

	fputs("pataxStarter", stderr);
	for (int i = 1; i < argc; i++)
		fprintf(stderr, " %s", argv[i]);
	fputs("\n", stderr);

	if (fork() == 0)
	{
		argv[0] = path;
		execv(path, argv);
		return 127;
	}
	return 0;
}
