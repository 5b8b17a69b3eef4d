/*
 * Stand-in for Windows' kernel32.dll under Mono, built by PriroTix.csproj when not building on
 * Windows and mapped by the dllmap in PriroTix.exe.config beside it. It holds only
 * AttachConsole, which Program calls before each line it prints.
 *
 * A Linux process inherits the terminal it was started from, so there is nothing to attach:
 * the call reports whether standard output is open to write to.
 */
#include <fcntl.h>

int AttachConsole(int pid)
{
    (void)pid;
    return fcntl(1, F_GETFD) != -1;
}
