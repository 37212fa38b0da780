/* Stand-in for kernel32.dll on Linux: the process and named-pipe calls the deployment makes,
   answered from /proc and from the pipe's Unix socket. */
#define _GNU_SOURCE
#include <sys/socket.h>
#include <time.h>
#include "win32.h"

void *OpenProcess(unsigned access, int inherit, int pid) {
  unsigned long long start;
  if (!proc_stat(pid, NULL, NULL, &start)) { errno = 87; return NULL; }
  Handle *h = new_handle(KIND_PROCESS); h->pid = pid; h->start = start;
  return h;
}

int QueryFullProcessImageNameW(Handle *h, unsigned flags, WCHAR *name, unsigned *size) {
  char link[64], path[4096]; snprintf(link, sizeof link, "/proc/%d/exe", h->pid);
  ssize_t n = readlink(link, path, sizeof path - 1);
  if (n < 0 || !proc_alive(h->pid, h->start)) return fail(5);
  path[n] = 0;
  size_t length = widen(path, NULL);
  if (length + 1 > *size) return fail(122);
  widen(path, name); *size = (unsigned)length;
  return 1;
}

int GetProcessTimes(Handle *h, long long *creation, long long *exit, long long *kernel, long long *user) {
  if (!proc_alive(h->pid, h->start)) return fail(5);
  *creation = proc_filetime(h->start); *exit = *kernel = *user = 0;
  return 1;
}

int CloseHandle(Handle *h) { if (!h) return fail(6); free(h); return 1; }

/* A process handle is signalled once its pid is gone, so that nothing lists it afterwards. */
unsigned WaitForSingleObject(Handle *h, unsigned ms) {
  struct timespec begin, now; clock_gettime(CLOCK_MONOTONIC, &begin);
  for (;;) {
    if (!proc_alive(h->pid, h->start)) return 0;
    clock_gettime(CLOCK_MONOTONIC, &now);
    if ((now.tv_sec - begin.tv_sec) * 1000 + (now.tv_nsec - begin.tv_nsec) / 1000000 >= (long long)ms) return 0x102;
    usleep(10000);
  }
}

/* The pipe's handle is the connected socket; its peer is the server. */
int GetNamedPipeServerProcessId(intptr_t pipe, unsigned *pid) {
  struct ucred peer; socklen_t length = sizeof peer;
  if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &length) != 0) return fail(6);
  *pid = (unsigned)peer.pid;
  return 1;
}
