/* Stand-in for user32.dll (and kernel32 GetCurrentThreadId) under Mono: plain equivalents of the
 * window-activation calls, reporting success for any non-zero window handle. */
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

int SetForegroundWindow(intptr_t window) { return window != 0; }
int BringWindowToTop(intptr_t window) { return window != 0; }
int ShowWindow(intptr_t window, int command) { (void)command; return window != 0; }
int ShowWindowAsync(intptr_t window, int command) { (void)command; return window != 0; }
intptr_t GetForegroundWindow(void) { return 0; }
uint32_t GetWindowThreadProcessId(intptr_t window, intptr_t processId) { (void)processId; return window != 0 ? (uint32_t)syscall(SYS_gettid) : 0; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
int AttachThreadInput(uint32_t attach, uint32_t attachTo, int doAttach) { (void)doAttach; return attach != 0 && attachTo != 0; }
int AllowSetForegroundWindow(int processId) { (void)processId; return 1; }
