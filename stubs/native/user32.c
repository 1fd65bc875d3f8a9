/* Stand-in for user32.dll: a registered window message is a number in 0xC000..0xFFFF that is the
   same for the same name in every process; a posted message is accepted (there are no windows). */
#include <stdint.h>

int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 5381;
    while (*name) hash = hash * 33 + (unsigned char)*name++;
    return 0xC000 + (int)(hash % 0x4000);
}

int PostMessage(void *window, int message, void *wparam, void *lparam)
{
    return 1;
}
