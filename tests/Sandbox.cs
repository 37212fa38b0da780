/*
 * Gives each test its own directory tree under the temp folder, points the ProgramFiles,
 * ProgramData and STANDIN_SCM_DIR environment variables into it, and fills a payload folder with
 * the service binary and a wintun.dll. Helpers install from that payload, build an older-style
 * deployment with a hand-written manifest and service record, and read service records and pid
 * files back from the Scm folder. The environment variables are process-wide, so test
 * parallelization is turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own ProgramFiles, ProgramData and service database, and a payload folder
// holding the stand-in service as ArkTun.exe and a wintun.dll.
public abstract class Sandbox : IDisposable {
  protected const string Sid = "S-1-5-21-1000-2000-3000-1001";
  protected readonly string Root, Payload, Scm;
  protected static readonly string ServiceBinary = FindServiceBinary();

  protected Sandbox() {
    // A new GUID per test keeps each root distinct, so state from one test does not reach another.
    Root = Path.Combine(Path.GetTempPath(), "arktun-test-" + Guid.NewGuid().ToString("N"));
    Payload = Path.Combine(Root, "payload");
    Scm = Path.Combine(Root, "scm");
    Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Root, "pf"));
    Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "pd"));
    Environment.SetEnvironmentVariable("STANDIN_SCM_DIR", Scm);
    Directory.CreateDirectory(Payload);
    File.Copy(ServiceBinary, Path.Combine(Payload, "ArkTun.exe"));
    File.WriteAllText(Path.Combine(Payload, "wintun.dll"), "wintun 1");
  }

  private static string FindServiceBinary() {
    // Walks up from the test output folder through each parent; GetDirectoryName returns null past
    // the filesystem root, which ends the loop.
    for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir)) {
      string candidate = Path.Combine(dir, "stubs", "ArkTunService", "ArkTun.exe");
      if (File.Exists(candidate)) return candidate;
    }
    // Thrown from the static initializer, so no test in a derived class can run until the binary
    // is built.
    throw new FileNotFoundException("build the stand-in service first (build.sh)");
  }

  protected static string CodeDir { get { return ArkTunNativePaths.CodeDir; } }
  protected static string WorkDir { get { return ArkTunNativePaths.WorkDir; } }

  protected string Install(int protocol = 31) { return ArkTunNativeDeployment.Install(Payload, WorkDir, CodeDir, Sid, protocol); }

  /// <summary>
  /// Returns null instead of throwing when no record exists, so tests can assert that a service is
  /// absent.
  /// </summary>
  protected string ServiceConfig(string name) { string path = Path.Combine(Scm, name + ".service"); return File.Exists(path) ? File.ReadAllText(path) : null; }

  protected string ServicePid(string name) { string path = Path.Combine(Scm, name + ".pid"); return File.Exists(path) ? File.ReadAllText(path) : null; }

  protected static bool Running(string name) { return !ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(name); }

  /// <summary>A deployment an older installer left: code files, a manifest and a registered service.</summary>
  protected void Deployed(string name, string codeDir, string exe, string workDir, int protocol, int start, string display, bool run) {
    Directory.CreateDirectory(codeDir);
    File.Copy(ServiceBinary, Path.Combine(codeDir, exe));
    File.WriteAllText(Path.Combine(codeDir, "wintun.dll"), "wintun 0");
    var files = new Dictionary<string, string>();
    // Only names that AllowedName accepts get a hash in the manifest.
    foreach (string file in new[] { exe, "wintun.dll" }) if (ArkTunNativeDeployment.AllowedName(file)) files[file] = ArkTunNativeSecurity.Hash(Path.Combine(codeDir, file));
    ArkTunNativeSecurity.MarkVerifiedManifest(codeDir, workDir, Sid, protocol, files, new Dictionary<string, object> { { "changedFiles", new string[0] } });
    Directory.CreateDirectory(Scm);
    File.WriteAllText(Path.Combine(Scm, name + ".service"), "type=16\nstart=" + start + "\naccount=LocalSystem\ndisplay=" + display + "\npath=\"" + Path.Combine(codeDir, exe) + "\"\n");
    // Starting only makes sense once the record above has been written.
    if (run) ArkTunNativeDeployment.StartRegisteredService(name);
  }

  [DllImport("libc")]
  protected static extern int symlink(string target, string link);
  [DllImport("libc")]
  private static extern long getxattr(string path, string name, byte[] value, long size);

  protected static byte[] Descriptor(string path) {
    byte[] value = new byte[4096];
    // Reads at most 4096 bytes of the user.ntsd extended attribute; a negative length means it
    // could not be read, which gives null.
    long length = getxattr(path, "user.ntsd", value, value.Length);
    if (length < 0) return null;
    Array.Resize(ref value, (int)length);
    return value;
  }

  public void Dispose() {
    if (Directory.Exists(Scm))
      foreach (string file in Directory.GetFiles(Scm, "*.service")) ArkTunNativeDeployment.StopService(Path.GetFileNameWithoutExtension(file));
    Directory.Delete(Root, true);
  }
}
