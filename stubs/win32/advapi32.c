/* Stand-in for advapi32.dll on Linux: the service manager, the process token and SetFileSecurity.
   Services are files in the folder STANDIN_SCM_DIR names: <name>.service holds the configuration,
   <name>.pid the running service's pid and its supervisor's, <name>.log what it prints.
   StartService runs the registered executable under a detached supervisor that reaps everything
   it started; stopping signals the service's process group. SetFileSecurity keeps the descriptor
   in the xattr user.ntsd. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <signal.h>
#include <sys/prctl.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <sys/xattr.h>
#include "win32.h"

typedef struct { unsigned type, start; char account[256], display[256], path[4096]; } Config;

static void service_file(const Handle *h, const char *suffix, char *out) { snprintf(out, 4400, "%s/%s.%s", getenv("STANDIN_SCM_DIR"), h->name, suffix); }

static int read_config(const Handle *h, Config *c) {
  char path[4400], line[4400]; service_file(h, "service", path);
  FILE *f = fopen(path, "r"); if (!f) return 0;
  memset(c, 0, sizeof *c);
  while (fgets(line, sizeof line, f)) {
    line[strcspn(line, "\n")] = 0;
    char *value = strchr(line, '='); if (!value) continue; *value++ = 0;
    if (!strcmp(line, "type")) c->type = (unsigned)atoi(value);
    else if (!strcmp(line, "start")) c->start = (unsigned)atoi(value);
    else if (!strcmp(line, "account")) snprintf(c->account, sizeof c->account, "%s", value);
    else if (!strcmp(line, "display")) snprintf(c->display, sizeof c->display, "%s", value);
    else if (!strcmp(line, "path")) snprintf(c->path, sizeof c->path, "%s", value);
  }
  fclose(f); return 1;
}

static int write_config(const Handle *h, const Config *c) {
  char path[4400]; service_file(h, "service", path);
  FILE *f = fopen(path, "w"); if (!f) return fail(5);
  fprintf(f, "type=%u\nstart=%u\naccount=%s\ndisplay=%s\npath=%s\n", c->type, c->start, c->account, c->display, c->path);
  fclose(f); return 1;
}

static void copy_narrow(char *out, size_t size, const WCHAR *w) { char *s = narrow(w); snprintf(out, size, "%s", s); free(s); }

/* 1 stopped, 3 stop pending (the service is gone, its supervisor still reaps), 4 running. */
static unsigned service_state(const Handle *h, int *pid) {
  char path[4400]; service_file(h, "pid", path);
  FILE *f = fopen(path, "r"); int service = 0, supervisor = 0; char state = 'Z';
  if (f) { if (fscanf(f, "%d %d", &service, &supervisor) != 2) service = 0; fclose(f); }
  *pid = 0;
  if (!service || !proc_stat(supervisor, &state, NULL, NULL) || state == 'Z') return 1;
  if (!proc_stat(service, &state, NULL, NULL)) return 3;
  *pid = service; return 4;
}

void *OpenSCManagerW(const WCHAR *machine, const WCHAR *database, unsigned access) {
  const char *dir = getenv("STANDIN_SCM_DIR");
  if (!dir || (mkdir(dir, 0755) != 0 && errno != EEXIST)) { errno = 5; return NULL; }
  return new_handle(KIND_MANAGER);
}

void *OpenServiceW(Handle *manager, const WCHAR *name, unsigned access) {
  Handle *h = new_handle(KIND_SERVICE); Config c;
  copy_narrow(h->name, sizeof h->name, name);
  if (!strchr(h->name, '/') && read_config(h, &c)) return h;
  free(h); errno = 1060; return NULL;
}

void *CreateServiceW(Handle *manager, const WCHAR *name, const WCHAR *display, unsigned access, unsigned type, unsigned start, unsigned errorControl,
                     const WCHAR *binaryPath, const WCHAR *group, unsigned *tag, const WCHAR *dependencies, const WCHAR *account, const WCHAR *password) {
  Handle *h = new_handle(KIND_SERVICE); Config c = {type, start};
  copy_narrow(h->name, sizeof h->name, name);
  int code = strchr(h->name, '/') ? 123 : read_config(h, &c) ? 1073 : 0;
  if (code) { free(h); errno = code; return NULL; }
  copy_narrow(c.display, sizeof c.display, display ? display : name);
  copy_narrow(c.path, sizeof c.path, binaryPath);
  if (account) copy_narrow(c.account, sizeof c.account, account); else strcpy(c.account, "LocalSystem");
  if (!write_config(h, &c)) { free(h); return NULL; }
  return h;
}

int CloseServiceHandle(Handle *h) { if (!h) return fail(6); free(h); return 1; }

int DeleteService(Handle *h) {
  char path[4400]; service_file(h, "service", path);
  return unlink(path) == 0 ? 1 : fail(1060);
}

int QueryServiceStatusEx(Handle *h, int level, unsigned *status, unsigned size, unsigned *needed) {
  *needed = 36;
  if (size < 36) return fail(122);
  int pid; memset(status, 0, 36);
  status[0] = 0x10; status[1] = service_state(h, &pid); status[2] = 1; status[7] = (unsigned)pid;
  return 1;
}

typedef struct { unsigned type, start, errorControl; WCHAR *path, *group; unsigned tag; WCHAR *dependencies, *account, *display; } ServiceConfig;

int QueryServiceConfigW(Handle *h, ServiceConfig *out, unsigned size, unsigned *needed) {
  Config c; if (!read_config(h, &c)) return fail(1060);
  *needed = (unsigned)(sizeof(ServiceConfig) + 2 * (widen(c.path, NULL) + widen(c.account, NULL) + widen(c.display, NULL) + 6));
  if (!out || size < *needed) return fail(122);
  WCHAR *p = (WCHAR *)(out + 1);
  out->type = c.type; out->start = c.start; out->errorControl = 1; out->tag = 0;
  out->path = p; p += widen(c.path, p) + 1;
  out->account = p; p += widen(c.account, p) + 1;
  out->display = p; p += widen(c.display, p) + 1;
  out->group = p; *p++ = 0;
  out->dependencies = p; p[0] = p[1] = 0;
  return 1;
}

int ChangeServiceConfigW(Handle *h, unsigned type, unsigned start, unsigned errorControl, const WCHAR *binaryPath, const WCHAR *group, unsigned *tag,
                         const WCHAR *dependencies, const WCHAR *account, const WCHAR *password, const WCHAR *display) {
  Config c; if (!read_config(h, &c)) return fail(1060);
  if (type != 0xFFFFFFFF) c.type = type;
  if (start != 0xFFFFFFFF) c.start = start;
  if (binaryPath) copy_narrow(c.path, sizeof c.path, binaryPath);
  if (account) copy_narrow(c.account, sizeof c.account, account);
  if (display) copy_narrow(c.display, sizeof c.display, display);
  return write_config(h, &c);
}

int ControlService(Handle *h, unsigned control, unsigned *status) {
  int pid;
  if (control != 1) return fail(1052);
  if (service_state(h, &pid) != 4) return fail(1062);
  kill(-getpgid(pid), SIGTERM);
  memset(status, 0, 28); status[0] = 0x10; status[1] = 3;
  return 1;
}

static void itoa_append(char *out, long value) {
  char digits[24]; int n = 0;
  do digits[n++] = (char)('0' + value % 10); while (value /= 10);
  out += strlen(out);
  while (n) *out++ = digits[--n];
  *out = 0;
}

/* Everything after fork() is async-signal-safe: the caller is a multithreaded runtime. */
int StartServiceW(Handle *h, unsigned argc, const WCHAR **argv) {
  Config c; int pid, channel[2];
  if (!read_config(h, &c)) return fail(1060);
  if (c.start == 4) return fail(1058);
  if (service_state(h, &pid) != 1) return fail(1056);
  char exe[4096], pidFile[4400], logFile[4400], record[64] = "";
  size_t n = strlen(c.path);
  if (n >= 2 && c.path[0] == '"' && c.path[n - 1] == '"') snprintf(exe, sizeof exe, "%.*s", (int)n - 2, c.path + 1);
  else snprintf(exe, sizeof exe, "%s", c.path);
  if (access(exe, X_OK) != 0) return fail(2);
  service_file(h, "pid", pidFile); service_file(h, "log", logFile);
  char *arguments[] = { exe, NULL };
  if (pipe(channel) != 0) return fail(8);
  pid_t first = fork();
  if (first < 0) return fail(8);
  if (first == 0) {
    if (fork() != 0) _exit(0);
    /* The supervisor: its own session, the reaper of all it starts, deaf to the stop signal. */
    setsid(); prctl(PR_SET_CHILD_SUBREAPER, 1);
    struct sigaction ignore = {0}; ignore.sa_handler = SIG_IGN; sigaction(SIGTERM, &ignore, NULL);
    sigset_t all; sigemptyset(&all); sigprocmask(SIG_SETMASK, &all, NULL);
    int null = open("/dev/null", O_RDWR), log = open(logFile, O_WRONLY | O_CREAT | O_APPEND, 0644);
    dup2(null, 0); dup2(log, 1); dup2(log, 2);
    for (int fd = 3; fd < 4096; fd++) if (fd != channel[1]) close(fd);
    pid_t service = fork();
    if (service == 0) {
      close(channel[1]);
      struct sigaction standard = {0}; standard.sa_handler = SIG_DFL; sigaction(SIGTERM, &standard, NULL);
      execv(exe, arguments); _exit(127);
    }
    itoa_append(record, service); strcat(record, " "); itoa_append(record, getpid()); strcat(record, "\n");
    int file = open(pidFile, O_WRONLY | O_CREAT | O_TRUNC, 0644);
    write(file, record, strlen(record)); close(file);
    write(channel[1], "1", 1); close(channel[1]);
    while (waitpid(-1, NULL, 0) > 0 || errno == EINTR) {}
    unlink(pidFile);
    _exit(0);
  }
  close(channel[1]);
  char ready; ssize_t got;
  waitpid(first, NULL, 0);
  do got = read(channel[0], &ready, 1); while (got < 0 && errno == EINTR);
  close(channel[0]);
  return got == 1 ? 1 : fail(1053);
}

int OpenProcessToken(Handle *process, unsigned access, Handle **token) {
  char path[64]; struct stat info; snprintf(path, sizeof path, "/proc/%d", process->pid);
  if (stat(path, &info) != 0 || !proc_alive(process->pid, process->start)) return fail(5);
  *token = new_handle(KIND_TOKEN); (*token)->uid = info.st_uid;
  return 1;
}

/* TOKEN_USER: a pointer to the SID and its attributes, then the SID. Root is LocalSystem (S-1-5-18);
   any other uid is S-1-22-1-<uid>. */
int GetTokenInformation(Handle *token, int infoClass, void *info, unsigned size, unsigned *returned) {
  if (infoClass != 1) return fail(87);
  int sub = token->uid == 0 ? 1 : 2;
  *returned = (unsigned)(2 * sizeof(void *) + 8 + 4 * sub);
  if (!info || size < *returned) return fail(122);
  unsigned char *sid = (unsigned char *)info + 2 * sizeof(void *);
  memset(info, 0, *returned);
  *(void **)info = sid;
  sid[0] = 1; sid[1] = (unsigned char)sub; sid[7] = token->uid == 0 ? 5 : 22;
  uint32_t values[2] = { token->uid == 0 ? 18 : 1, token->uid };
  memcpy(sid + 8, values, 4 * sub);
  return 1;
}

static size_t descriptor_length(const unsigned char *sd) {
  uint32_t offsets[4]; memcpy(offsets, sd + 4, 16);
  size_t length = 20;
  for (int i = 0; i < 4; i++) {
    if (!offsets[i]) continue;
    size_t part = i < 2 ? 8 + 4 * sd[offsets[i] + 1] : (size_t)(sd[offsets[i] + 2] | sd[offsets[i] + 3] << 8);
    if (offsets[i] + part > length) length = offsets[i] + part;
  }
  return length;
}

int SetFileSecurityW(const WCHAR *path, unsigned information, const unsigned char *descriptor) {
  char *file = narrow(path);
  int result = setxattr(file, "user.ntsd", descriptor, descriptor_length(descriptor), 0);
  int code = errno; free(file);
  return result == 0 ? 1 : fail(code == ENOENT ? 2 : code == EACCES || code == EPERM ? 5 : 31);
}
