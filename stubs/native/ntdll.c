/* Stand-in for ntdll.dll: the timer resolution, in 100 ns units (1 ms here). */
#include <stdint.h>

int NtQueryTimerResolution(uint32_t *minimum, uint32_t *maximum, uint32_t *current)
{
    *minimum = 156250;
    *maximum = 10000;
    *current = 10000;
    return 0;
}
