/* Stand-in for the Windows host's kernel32 power call, for running NightNight under Mono on Linux.
   It asks nothing of the system: it keeps the flags as the thread's execution state, returns the
   previous state as Windows does, and prints the flags it was given on stderr.
   Built by gcc into stubs/libkernel32.so and loaded with LD_PRELOAD. */
#include <stdio.h>

static unsigned int state;

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = state;
    state = flags;
    fprintf(stderr, "SetThreadExecutionState(0x%08X)\n", flags);
    return previous;
}
