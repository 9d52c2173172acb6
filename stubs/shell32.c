/* Stand-in for Windows' shell32.dll: only SHChangeNotify, which setup.cs calls after it changes
 * the menus. There is no shell here to refresh, so it prints the event id to stderr. */
#include <stdio.h>

void SHChangeNotify(int eventId, int flags, void *item1, void *item2)
{
    fprintf(stderr, "SHChangeNotify 0x%x\n", eventId);
}
