/* Stand-in for Patax's patax.exe (a host program, not rebuilt): runs until it is killed. */
#include <unistd.h>

int main(void)
{
	for (;;)
		pause();
}
