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

/* user32 (SolviNix MusteriEkraniBekci hands focus back after starting the browser). No window manager here: there is
   no foreground window until one is set, and the only window known is the one last set to the foreground. */
static intptr_t fg; static uint32_t fg_tid;
intptr_t GetForegroundWindow(void) { return fg; }
int SetForegroundWindow(intptr_t h) { if (!h) return 0; fg = h; fg_tid = GetCurrentThreadId(); return 1; }
int IsWindow(intptr_t h) { return h != 0 && h == fg; }
uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid) { if (!h || h != fg) return 0; if (pid) *pid = (uint32_t)getpid(); return fg_tid; }
int AttachThreadInput(uint32_t a, uint32_t b, int on) { return a != 0 && b != 0; }
