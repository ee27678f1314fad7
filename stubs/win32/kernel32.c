/* Stand-in for Windows' kernel32.dll, used only here (Linux, Mono). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

/* The kernel's thread id, the one user32's GetMessage and PostThreadMessage match on. */
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* The callers only ask for the program's own module (name null). */
void *GetModuleHandleW(const uint16_t *name) { return dlopen(NULL, RTLD_LAZY); }
