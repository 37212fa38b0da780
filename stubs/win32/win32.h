/* Stand-in for the Windows host: what the advapi32, kernel32 and ntdll stand-ins share. Handles are
   small structs; a process is read from /proc; a failure sets errno to the Win32 error code, which
   Mono hands back as the last Win32 error. Linux only. */
#ifndef STANDIN_WIN32_H
#define STANDIN_WIN32_H
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
enum { KIND_PROCESS = 0x51, KIND_TOKEN, KIND_MANAGER, KIND_SERVICE };
typedef struct { int kind, pid; unsigned long long start; unsigned uid; char name[256]; } Handle;

static inline Handle *new_handle(int kind) { Handle *h = calloc(1, sizeof(Handle)); h->kind = kind; return h; }
static inline int fail(int code) { errno = code; return 0; }

/* UTF-16 (BMP) to a malloc'd UTF-8 string and back. */
static inline char *narrow(const WCHAR *w) {
  if (!w) return NULL;
  size_t n = 0; while (w[n]) n++;
  char *s = malloc(3 * n + 1), *p = s;
  for (size_t i = 0; i < n; i++) {
    if (w[i] < 0x80) *p++ = (char)w[i];
    else if (w[i] < 0x800) { *p++ = 0xC0 | (w[i] >> 6); *p++ = 0x80 | (w[i] & 0x3F); }
    else { *p++ = 0xE0 | (w[i] >> 12); *p++ = 0x80 | ((w[i] >> 6) & 0x3F); *p++ = 0x80 | (w[i] & 0x3F); }
  }
  *p = 0; return s;
}
static inline size_t widen(const char *s, WCHAR *out) {
  size_t n = 0; const unsigned char *p = (const unsigned char *)s;
  while (*p) {
    unsigned c = *p++;
    if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
    else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p++; }
    if (out) out[n] = (WCHAR)c;
    n++;
  }
  if (out) out[n] = 0;
  return n;
}

/* State, parent and start time (clock ticks since boot) from /proc/<pid>/stat. */
static inline int proc_stat(int pid, char *state, int *ppid, unsigned long long *start) {
  char path[64], buf[1024]; snprintf(path, sizeof path, "/proc/%d/stat", pid);
  FILE *f = fopen(path, "r"); if (!f) return 0;
  size_t n = fread(buf, 1, sizeof buf - 1, f); fclose(f); buf[n] = 0;
  char *p = strrchr(buf, ')'); if (!p) return 0;
  char st; int parent; unsigned long long ticks;
  if (sscanf(p + 2, "%c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %*d %*d %llu", &st, &parent, &ticks) != 3) return 0;
  if (state) *state = st;
  if (ppid) *ppid = parent;
  if (start) *start = ticks;
  return 1;
}
/* The same process instance is still there (a zombie too: the pid is not gone yet). */
static inline int proc_alive(int pid, unsigned long long start) { unsigned long long now; return proc_stat(pid, NULL, NULL, &now) && now == start; }
/* A start time in clock ticks since boot as a FILETIME (100 ns since 1601). */
static inline long long proc_filetime(unsigned long long start) {
  FILE *f = fopen("/proc/stat", "r"); char line[256]; long long boot = 0;
  while (f && fgets(line, sizeof line, f)) if (sscanf(line, "btime %lld", &boot) == 1) break;
  if (f) fclose(f);
  long hz = sysconf(_SC_CLK_TCK);
  return (boot * 10000000LL) + (long long)(start * 10000000ULL / hz) + 116444736000000000LL;
}
#endif
