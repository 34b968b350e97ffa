/* Stand-in for the Windows host DLLs (kernel32, user32) that the programs P/Invoke.
   Under Mono each program's App.config maps kernel32.dll / user32.dll here with <dllmap>.
   There is no Win32 console or window manager on Linux: the calls answer as a plain process would. */
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

/* STD_OUTPUT_HANDLE and friends: a valid, non-null handle (the fd number plus one). */
intptr_t GetStdHandle(int n) { return n == -10 ? 1 : n == -11 ? 2 : 3; }
int AttachConsole(int pid) { return 0; }
int AllocConsole(void) { return 1; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
