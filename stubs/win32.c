/* Stand-in for the Windows user32, kernel32 and shell32 functions that Program.cs imports, so that
   the launcher runs under Mono on Linux. There are no native windows here: FindWindow and
   GetForegroundWindow find none, GetCurrentThreadId gives the calling thread's real id, and the
   rest do nothing. The start script builds it as libuser32.so (with libshell32.so beside it) and
   preloads it, because Mono maps kernel32.dll into its own process. */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

void *FindWindow(const void *cls, const void *title) { return 0; }
void *GetForegroundWindow(void) { return 0; }
int SetForegroundWindow(void *h) { return 0; }
int ShowWindow(void *h, int cmd) { return 0; }
int IsIconic(void *h) { return 0; }
uint32_t GetWindowThreadProcessId(void *h, void *pid) { return 0; }
int AttachThreadInput(uint32_t a, uint32_t b, int attach) { return 0; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
void SHChangeNotify(int eventId, uint32_t flags, void *a, void *b) {}
