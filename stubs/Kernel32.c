/* Stand-in for the one Kernel32.dll import that EcOnPc uses off Windows
 * (Logger, OM1CommCtrl): GetTickCount, milliseconds from a monotonic clock.
 * App.config maps Kernel32.dll to this libKernel32.so. */
#include <stdint.h>
#include <time.h>

uint32_t GetTickCount(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (uint32_t)(ts.tv_sec * 1000u + ts.tv_nsec / 1000000u);
}
