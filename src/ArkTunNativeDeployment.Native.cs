/*
 * Supplies the fixed folder layout and the native Windows plumbing behind deployment.
 * ArkTunNativePaths builds every folder from the ProgramFiles and ProgramData environment
 * variables. The deployment half checks for administrator rights, serialises deployments through a
 * global named mutex, validates paths and SIDs, and queries, starts, stops, creates, deletes and
 * validates services through P/Invoke. WithService opens the service manager and a service handle,
 * runs a callback, and closes both handles in finally. The service helpers here go through it,
 * except ServiceInstalled and RegisterService, which open the manager themselves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

[assembly: InternalsVisibleTo("ArkTunNativeDeployment.Tests")]

public static class ArkTunNativePaths {
  /// <summary>
  /// This returns null when the variable is unset or empty. For example, with ProgramFiles set to
  /// C:\Program Files, CodeDir is C:\Program Files\ArkTun\Service and FlatCodeDir is its parent.
  /// </summary>
  private static string Under(string variable, params string[] parts) {
    string root = Environment.GetEnvironmentVariable(variable);
    if (string.IsNullOrEmpty(root)) return null;
    string[] all = new string[parts.Length + 1];
    all[0] = root;
    parts.CopyTo(all, 1);
    return Path.Combine(all);
  }
  public static string CodeDir { get { return Under("ProgramFiles", "ArkTun", "Service"); } }
  public static string FlatCodeDir { get { return Under("ProgramFiles", "ArkTun"); } }
  public static string FlatBootstrapDir { get { return Under("ProgramFiles", "ArkTun", "Bootstrap"); } }
  public static string WorkDir { get { return Under("ProgramData", "ArkTun"); } }
  public static string LegacyCodeDir { get { return Under("ProgramFiles", "Arknet", "Tun"); } }
  public static string LegacyBootstrapDir { get { return Under("ProgramFiles", "Arknet", "Bootstrap"); } }
  public static string LegacyWorkDir { get { return Under("ProgramData", "Arknet", "Tun"); } }
}

public static partial class ArkTunNativeDeployment {
  internal const string ServiceName = "ArkTun", ServiceExe = "ArkTun.exe", LegacyServiceName = "ArknetTun", LegacyServiceExe = "ArknetTun.exe";
  /// <summary>
  /// Deploy hashes, publishes and deletes only these two names.
  /// </summary>
  internal static readonly string[] Allowed = { ServiceExe, "wintun.dll" };
  /// <summary>
  /// Each new lease increments this count, and only the first Dispose of a lease decrements it.
  /// </summary>
  private static int deploymentLeaseDepth;

  internal static bool AllowedName(string name) { return Array.IndexOf(Allowed, name) >= 0; }
  internal static string Full(string path) { return Path.GetFullPath(path); }
  /// <summary>
  /// Both paths are made full, stripped of trailing separators and compared ignoring case, so
  /// "C:\X\" matches "c:\x". A null on either side is never equal.
  /// </summary>
  internal static bool SamePath(string left, string right) { return left != null && right != null && string.Equals(Full(left).TrimEnd(Path.DirectorySeparatorChar), Full(right).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
  internal static object ResultValue(Dictionary<string, object> result, string key) { object value; return result != null && result.TryGetValue(key, out value) ? value : null; }
  /// <summary>
  /// This reads the thread's last Win32 error, so it must be called immediately after the failing
  /// native call.
  /// </summary>
  internal static Win32Exception NativeError() { return new Win32Exception(Marshal.GetLastWin32Error()); }

  private static void RequireAdministrator() {
    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
      if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("TUN_ADMINISTRATOR_REQUIRED");
  }

  private sealed class DeploymentLease : IDisposable {
    private Mutex mutex;
    internal DeploymentLease(Mutex mutex) { this.mutex = mutex; deploymentLeaseDepth++; }
    /// <summary>
    /// Setting mutex to null makes a second Dispose do nothing. Ownership is released before the
    /// handle is disposed.
    /// </summary>
    public void Dispose() { if (mutex == null) return; deploymentLeaseDepth--; mutex.ReleaseMutex(); mutex.Dispose(); mutex = null; }
  }

  private static IDisposable AcquireDeploymentLock(int timeoutMs) {
    // The Global\ prefix makes the mutex shared across all sessions, and it is created without
    // initial ownership.
    var mutex = new Mutex(false, @"Global\ArkTunDeployment");
    // On timeout the handle is disposed and null is returned, which Install reports as
    // TUN_DEPLOYMENT_BUSY.
    try { if (!mutex.WaitOne(timeoutMs)) { mutex.Dispose(); return null; } }
    catch (AbandonedMutexException) { }
    return new DeploymentLease(mutex);
  }

  private static void FixedPaths(string workDir, string codeDir) {
    // When an environment variable is unset, the expected path is null, so SamePath is false and
    // the path is rejected.
    if (!SamePath(workDir, ArkTunNativePaths.WorkDir) || !SamePath(codeDir, ArkTunNativePaths.CodeDir)) throw new IOException("TUN_UNTRUSTED_PATH");
  }

  private static void ValidateSid(string sid) {
    // Any parse failure becomes ArgumentException("TUN_INVALID_SID").
    try { new SecurityIdentifier(sid); }
    catch (Exception) { throw new ArgumentException("TUN_INVALID_SID"); }
  }

  private static string StateFilePath(string path, string codeDir) {
    string full = Full(path);
    // The file must sit directly in codeDir\state. For example, state\a.json is accepted, but
    // state\sub\a.json is rejected.
    if (!SamePath(Path.GetDirectoryName(full), Path.Combine(Full(codeDir), "state"))) throw new IOException("TUN_UNTRUSTED_PATH");
    return full;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct ControlledServiceStatus { internal uint Type, State, ControlsAccepted, Win32ExitCode, ServiceExitCode, CheckPoint, WaitHint, ProcessId, Flags; }

  [StructLayout(LayoutKind.Sequential)]
  private struct ControlledProcessBasic { internal IntPtr ExitStatus, PebBaseAddress, AffinityMask, BasePriority, ProcessId, ParentId; }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct ServiceConfig { internal uint Type, Start, ErrorControl; internal string BinaryPath, LoadOrderGroup; internal uint TagId; internal string Dependencies, Account, DisplayName; }

  [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern IntPtr OpenSCManager(string machine, string database, uint access);
  [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
  [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern IntPtr CreateService(IntPtr manager, string name, string displayName, uint access, uint type, uint start, uint errorControl, string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies, string account, string password);
  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool CloseServiceHandle(IntPtr handle);
  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool DeleteService(IntPtr service);
  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool QueryServiceStatusEx(IntPtr service, int level, out ControlledServiceStatus status, uint size, out uint needed);
  [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool QueryServiceConfig(IntPtr service, IntPtr config, uint size, out uint needed);
  [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint errorControl, string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies, string account, string password, string displayName);
  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool ControlService(IntPtr service, uint control, [Out] uint[] status);
  [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool StartService(IntPtr service, uint argumentCount, IntPtr arguments);
  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, uint size, out uint returned);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
  [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
  [DllImport("ntdll.dll")]
  private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, out ControlledProcessBasic info, uint size, out uint returned);
  [DllImport("ntdll.dll")]
  private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, IntPtr info, uint size, out uint returned);

  private static T WithService<T>(string serviceName, uint access, Func<IntPtr, T> action) {
    // 0x0001 is SC_MANAGER_CONNECT.
    IntPtr manager = OpenSCManager(null, null, 0x0001);
    if (manager == IntPtr.Zero) throw NativeError();
    try {
      IntPtr service = OpenService(manager, serviceName, access);
      // A missing service also throws here, as a Win32Exception.
      if (service == IntPtr.Zero) throw NativeError();
      try { return action(service); } finally { CloseServiceHandle(service); }
    } finally { CloseServiceHandle(manager); }
  }

  internal static bool ServiceInstalled(string serviceName) {
    IntPtr manager = OpenSCManager(null, null, 0x0001);
    if (manager == IntPtr.Zero) throw NativeError();
    try {
      // 0x0004 is SERVICE_QUERY_STATUS. Any failure other than a missing service, such as access
      // denied, throws.
      IntPtr service = OpenService(manager, serviceName, 0x0004);
      if (service != IntPtr.Zero) { CloseServiceHandle(service); return true; }
      // ERROR_SERVICE_DOES_NOT_EXIST is the only failure that means absent.
      if (Marshal.GetLastWin32Error() == 1060) return false;
      throw NativeError();
    } finally { CloseServiceHandle(manager); }
  }

  private static uint ServiceState(IntPtr service) {
    ControlledServiceStatus status;
    uint need;
    if (!QueryServiceStatusEx(service, 0, out status, (uint)Marshal.SizeOf(typeof(ControlledServiceStatus)), out need)) throw NativeError();
    return status.State;
  }

  /// <summary>
  /// Only SERVICE_STOPPED (1) counts as stopped, so a stop-pending service is still treated as
  /// running.
  /// </summary>
  internal static bool ServiceIsStoppedOrAbsent(string serviceName) { return !ServiceInstalled(serviceName) || WithService(serviceName, 0x0004, ServiceState) == 0x00000001; }

  /// <summary>
  /// The state is polled every 100 ms, and the timeout message is thrown once more than 30 seconds
  /// pass without reaching the target state.
  /// </summary>
  private static void WaitServiceState(IntPtr service, uint state, string timeoutMessage) {
    Stopwatch timer = Stopwatch.StartNew();
    while (ServiceState(service) != state) {
      if (timer.ElapsedMilliseconds > 30000) throw new IOException(timeoutMessage);
      Thread.Sleep(100);
    }
  }

  private static void StopService() { StopService(ServiceName); }

  internal static void StopService(string serviceName) {
    // An absent service is a no-op.
    if (!ServiceInstalled(serviceName)) return;
    // 0x0024 combines SERVICE_STOP and SERVICE_QUERY_STATUS.
    WithService(serviceName, 0x0024, service => {
      // ERROR_SERVICE_NOT_ACTIVE: it stopped between the status query and the control.
      if (ServiceState(service) != 0x00000001 && !ControlService(service, 0x00000001, new uint[7]) && Marshal.GetLastWin32Error() != 1062) throw NativeError();
      WaitServiceState(service, 0x00000001, "TUN_SERVICE_STOP_TIMEOUT");
      return 0;
    });
  }

  internal static void StartRegisteredService(string serviceName) {
    // 0x0014 combines SERVICE_START and SERVICE_QUERY_STATUS. Unlike StopService, a missing
    // service throws.
    WithService(serviceName, 0x0014, service => {
      // ERROR_SERVICE_ALREADY_RUNNING leaves nothing to start.
      if (!StartService(service, 0, IntPtr.Zero) && Marshal.GetLastWin32Error() != 1056) throw NativeError();
      // The call returns only once the service reports SERVICE_RUNNING (4).
      WaitServiceState(service, 0x00000004, "TUN_SERVICE_START_TIMEOUT");
      return 0;
    });
  }

  private static void StartVerifiedService() {
    // The registration must point at the code folder with trusted settings before the service is
    // started.
    AssertServiceRegistration(ArkTunNativePaths.CodeDir);
    StartRegisteredService(ServiceName);
  }

  private static void RemoveService(string serviceName) {
    // 0x00010000 is DELETE access.
    WithService(serviceName, 0x00010000, service => { if (!DeleteService(service)) throw NativeError(); return 0; });
  }

  /// <summary>
  /// The path is quoted and made full. Registration and the trust check both use this exact string,
  /// so they compare equal.
  /// </summary>
  private static string QuotedServicePath(string codeDir, string executable) { return "\"" + Path.Combine(Full(codeDir), executable) + "\""; }

  private static void RegisterService(string codeDir) {
    // An existing service is never changed here, only checked against codeDir.
    if (ServiceInstalled(ServiceName)) { AssertServiceRegistration(codeDir); return; }
    // While the legacy service is still installed the new one starts manually; CompleteLegacyMigration promotes it.
    uint start = ServiceInstalled(LegacyServiceName) ? 3u : 2u;
    // 0x0003 combines connect and create-service access.
    IntPtr manager = OpenSCManager(null, null, 0x0003);
    if (manager == IntPtr.Zero) throw NativeError();
    try {
      // The service is created as its own process (0x10) with normal error control and a null
      // account, which means LocalSystem, the account the trust check requires.
      IntPtr service = CreateService(manager, ServiceName, ServiceName, 0x000F01FF, 0x10, start, 1, QuotedServicePath(codeDir, ServiceExe), null, IntPtr.Zero, null, null, null);
      if (service == IntPtr.Zero) throw NativeError();
      CloseServiceHandle(service);
    } finally { CloseServiceHandle(manager); }
  }

  private static uint ReadTrustedServiceConfiguration(IntPtr service, string codeDir, string exe, out string displayName) {
    uint needed;
    // The first call only learns the buffer size, and a size of 0 or more than 64 KiB is refused.
    QueryServiceConfig(service, IntPtr.Zero, 0, out needed);
    if (needed == 0 || needed > 65536) throw NativeError();
    IntPtr buffer = Marshal.AllocHGlobal((int)needed);
    try {
      if (!QueryServiceConfig(service, buffer, needed, out needed)) throw NativeError();
      var config = (ServiceConfig)Marshal.PtrToStructure(buffer, typeof(ServiceConfig));
      // The binary path must match the quoted code-folder path exactly apart from case, the
      // service must run in its own process, and the account must be LocalSystem.
      if (!string.Equals(config.BinaryPath, QuotedServicePath(codeDir, exe), StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
      if (config.Type != 0x10 || !string.Equals(config.Account, "LocalSystem", StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_SERVICE_ACCOUNT");
      displayName = config.DisplayName;
      return config.Start;
    } finally { Marshal.FreeHGlobal(buffer); }
  }

  private static uint ReadTrustedServiceRegistration(string codeDir, string serviceName, string exe, out string displayName) {
    string display = null;
    // A lambda cannot assign an out parameter, so the display name passes through a captured
    // local.
    uint start = WithService(serviceName, 0x0001, service => ReadTrustedServiceConfiguration(service, codeDir, exe, out display));
    displayName = display;
    return start;
  }

  internal static uint AssertServiceRegistration(string codeDir) { return AssertServiceRegistration(codeDir, ServiceName, ServiceExe); }

  internal static uint AssertServiceRegistration(string codeDir, string serviceName, string exe) {
    string displayName;
    uint start = ReadTrustedServiceRegistration(codeDir, serviceName, exe, out displayName);
    // Only automatic (2), demand (3) and disabled (4) start types are accepted, and boot (0) and
    // system (1) are rejected.
    if (start < 2 || start > 4) throw new IOException("TUN_UNTRUSTED_SERVICE_START");
    return start;
  }
}
