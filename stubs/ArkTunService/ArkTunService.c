/* Stand-in for the ArkTun tunnel service (built as ArkTun.exe, copied as ArknetTun.exe for the
   legacy one). Started by the service manager it starts itself again as its host, a child, which
   answers the installer's idle proof on the Unix socket that Mono's NamedPipeClientStream opens for
   the pipe ArknetTunInstallIdle-v1-<host pid>: one nonce line in, one JSON line out. The protocol
   and the work folder come from trusted-files.json beside the executable, idleness from the
   session markers in that folder. */
#include <signal.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <sys/wait.h>
#include "../win32/win32.h"

static char socketPath[sizeof(((struct sockaddr_un *)0)->sun_path)];

static void leave(int signal) { unlink(socketPath); _exit(0); }

/* The protocol and the unescaped workDir of the manifest beside this executable. */
static int read_manifest(int *protocol, char *workDir, size_t size) {
  char exe[4096], text[65536]; ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 32);
  if (n < 0) return 0;
  exe[n] = 0; strcpy(strrchr(exe, '/') + 1, "trusted-files.json");
  FILE *f = fopen(exe, "r"); if (!f) return 0;
  n = (ssize_t)fread(text, 1, sizeof text - 1, f); fclose(f); text[n] = 0;
  char *p = strstr(text, "\"protocol\":"), *w = strstr(text, "\"workDir\":\"");
  if (!p || !w) return 0;
  *protocol = atoi(p + 11);
  size_t out = 0;
  for (w += 11; *w && *w != '"' && out + 1 < size; w++) {
    if (*w != '\\') { workDir[out++] = *w; continue; }
    w++;
    if (*w == 'u') { unsigned c; if (sscanf(w + 1, "%4x", &c) != 1) return 0; workDir[out++] = (char)c; w += 4; }
    else workDir[out++] = *w;
  }
  workDir[out] = 0;
  return 1;
}

static const char *idle_reason(const char *workDir) {
  static const char *markers[][2] = { {"host.protect", "protectMarker"}, {"arknet.running", "runningMarker"}, {"host.owner.pid", "ownerPresent"}, {"host.command", "pendingCommand"} };
  char path[4200]; struct stat info;
  for (int i = 0; i < 4; i++) {
    snprintf(path, sizeof path, "%s/%s", workDir, markers[i][0]);
    if (lstat(path, &info) == 0) return markers[i][1];
  }
  return "idle";
}

static void answer(int client, unsigned long long start) {
  char nonce[129]; size_t n = 0; char c;
  while (n < sizeof nonce - 1 && read(client, &c, 1) == 1 && c != '\n') nonce[n++] = c;
  nonce[n] = 0;
  if (n == 0 || strspn(nonce, "0123456789abcdef") != n) return;
  int protocol = 0; char workDir[4096];
  if (!read_manifest(&protocol, workDir, sizeof workDir)) return;
  const char *reason = idle_reason(workDir);
  char reply[1024];
  int length = snprintf(reply, sizeof reply, "{\"schema\":1,\"nonce\":\"%s\",\"hostPid\":%d,\"processStartedUtcTicks\":%lld,\"protocol\":%d,"
    "\"capability\":\"deployment-lock-v1\",\"installIdleProof\":1,\"allMutationsDeploymentLocked\":true,\"idle\":%s,\"reason\":\"%s\"}\n",
    nonce, getpid(), proc_filetime(start) + 504911232000000000LL, protocol, strcmp(reason, "idle") ? "false" : "true", reason);
  write(client, reply, (size_t)length);
}

static int host(void) {
  unsigned long long start;
  if (!proc_stat(getpid(), NULL, NULL, &start)) return 1;
  const char *tmp = getenv("TMPDIR");
  snprintf(socketPath, sizeof socketPath, "%s/CoreFxPipe_ArknetTunInstallIdle-v1-%d", tmp && *tmp ? tmp : "/tmp", getpid());
  signal(SIGTERM, leave);
  struct sockaddr_un address = { AF_UNIX };
  memcpy(address.sun_path, socketPath, sizeof socketPath);
  int server = socket(AF_UNIX, SOCK_STREAM, 0);
  unlink(socketPath);
  if (server < 0 || bind(server, (struct sockaddr *)&address, sizeof address) != 0 || listen(server, 4) != 0) { perror("host"); return 1; }
  for (;;) {
    int client = accept(server, NULL, NULL);
    if (client < 0) continue;
    answer(client, start);
    close(client);
  }
}

int main(void) {
  pid_t child = fork();
  if (child == 0) return host();
  while (waitpid(child, NULL, 0) < 0 && errno == EINTR) {}
  return 0;
}
