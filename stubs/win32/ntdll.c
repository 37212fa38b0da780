/* Stand-in for ntdll.dll on Linux: NtQueryInformationProcess for the basic information (class 0)
   and the command line (class 60), read from /proc. */
#include "win32.h"

typedef struct { intptr_t exitStatus, peb, affinity, priority, pid, parent; } BasicInformation;
typedef struct { uint16_t length, maximum; WCHAR *buffer; } UnicodeString;

int NtQueryInformationProcess(Handle *h, int infoClass, void *info, unsigned size, unsigned *returned) {
  int parent;
  if (!h || !proc_alive(h->pid, h->start) || !proc_stat(h->pid, NULL, &parent, NULL)) return (int)0xC0000008;
  if (infoClass == 0) {
    *returned = sizeof(BasicInformation);
    if (size < sizeof(BasicInformation)) return (int)0xC0000004;
    BasicInformation basic = {0}; basic.pid = h->pid; basic.parent = parent;
    memcpy(info, &basic, sizeof basic);
    return 0;
  }
  if (infoClass != 60) return (int)0xC0000003;
  char path[64], line[32768]; snprintf(path, sizeof path, "/proc/%d/cmdline", h->pid);
  FILE *f = fopen(path, "r"); if (!f) return (int)0xC0000022;
  size_t n = fread(line, 1, sizeof line - 1, f); fclose(f);
  for (size_t i = 0; i + 1 < n; i++) if (!line[i]) line[i] = ' ';
  line[n] = 0;
  size_t chars = widen(line, NULL);
  *returned = (unsigned)(sizeof(UnicodeString) + 2 * (chars + 1));
  if (size < *returned) return (int)0xC0000004;
  UnicodeString *text = info; text->buffer = (WCHAR *)(text + 1);
  widen(line, text->buffer); text->length = (uint16_t)(2 * chars); text->maximum = text->length + 2;
  return 0;
}
