/*
 * Installs or updates the ArkTun service from a payload folder while holding a machine-wide
 * deployment lock. Install hashes the allowed payload files and recovers any interrupted legacy
 * migration. It then prepares a legacy-service replacement or a flat-layout relocation, or runs a
 * controlled upgrade of a running service. Next it proves the installation idle through an ordered
 * chain of probe checks. Finally it hands a verify, stop, publish, register, verify and start
 * sequence to Deploy through an IInstallOperations. Idle stages go into an
 * InstallationIdleDiagnostic, while shell and owned-process observations are added to static lists
 * that are each guarded by a lock on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
  /// <summary>
  /// Each value names why an idle check failed, and IdleMarkerReasons maps every marker file to one
  /// of them.
  /// </summary>
  internal enum InstallationIdleReason { probeFailed, idle, serviceRunning, hostRunning, pendingCommand, activeCore, ownerPresent, protectMarker, runningMarker }
  internal enum LegacyMigrationRecovery { Restore, Retire, Uncertain }

  /// <summary>
  /// These are the three questions that InstallationIdle, ClearOrphanedCommandUnderDeploymentLock
  /// and LegacyArtifactsIdle ask, so NativeInstallationIdleProbe or another implementation can
  /// answer them.
  /// </summary>
  internal interface IInstallationIdleProbe {
    bool ServiceStoppedOrAbsent();
    /// <summary>
    /// Callers pass a process name: ServiceName, LegacyServiceName or "powershell".
    /// </summary>
    bool HostCandidatesAbsent(string processName);
    bool MarkerExists(string workDir, string name);
  }

  internal interface IControlledInstallUpgradeOperations {
    Dictionary<string, object> VerifyDeployment();
    void AssertRegistration();
    void BindIdentity(int installedProtocol);
    string IdleProof();
    void RecheckBeforeStop();
    void Stop();
    void AssertStopped();
  }

  /// <summary>
  /// Install calls Prepare before the idle checks, Restore when anything later throws, and Retire
  /// only after Deploy succeeds.
  /// </summary>
  internal interface ILegacyServiceReplacement { void Prepare(); void Restore(); void Retire(); }

  /// <summary>
  /// Every side effect Deploy performs goes through this interface, so the order of steps in Deploy
  /// stays the same for whatever implementation is passed in.
  /// </summary>
  internal interface IInstallOperations {
    Dictionary<string, object> Verify(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected);
    void RecordVerified(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, Dictionary<string, object> verifiedResult);
    void Stop();
    void BeginDeployment(string codeDir);
    void Start();
    void PublishFile(string source, string destination);
    void DeleteFile(string codeDir, string path);
    void CodeRootAcl(string path);
    void RuntimeAcl(string path, string sid);
    void StateAcl(string path, string sid);
    void DeleteTransient(string root, string path);
    void Register(string codeDir);
  }

  internal sealed class DeploymentTimings {
    private readonly Dictionary<string, long> durations = new Dictionary<string, long>();
    /// <summary>
    /// The duration is stored in finally, so a step that throws still gets its time, and running
    /// the same name again overwrites the earlier entry.
    /// </summary>
    internal void Run(string name, Action action) { Stopwatch timer = Stopwatch.StartNew(); try { action(); } finally { durations[name] = timer.ElapsedMilliseconds; } }
  }

  /// <summary>
  /// Install's catch matches on this message to write the diagnostic. Details holds
  /// diagnostic.Details() as it stood when the exception was thrown. Because the type derives from
  /// IOException, handlers for IOException also catch it.
  /// </summary>
  internal sealed class InstallPreparationDeferredException : IOException {
    internal readonly Dictionary<string, object> Details;
    internal InstallPreparationDeferredException(Dictionary<string, object> details) : base("TUN_INSTALL_PREPARATION_BUSY") { Details = details; }
  }

  /// <summary>
  /// Found records whether host.command existed, and Cleared records whether it was deleted, so
  /// Cleared is only ever true together with Found.
  /// </summary>
  internal sealed class OrphanedCommandDiagnostic {
    internal bool Found, Cleared;
    internal Dictionary<string, object> Details() { return new Dictionary<string, object> { { "found", Found }, { "cleared", Cleared } }; }
  }

  /// <summary>
  /// These lists are static for the whole process and are appended to under a lock on the list
  /// itself; readers take snapshots through ToArray.
  /// </summary>
  private static readonly List<Dictionary<string, object>> ownedAuxiliaries = new List<Dictionary<string, object>>();
  private static readonly List<Dictionary<string, object>> shellInspections = new List<Dictionary<string, object>>();

  private sealed class OwnedAuxiliaryDiagnostic {
    /// <summary>
    /// The copy is taken inside the lock, so callers can enumerate it without holding the lock or
    /// racing new additions.
    /// </summary>
    internal object[] Details() { lock (ownedAuxiliaries) return ownedAuxiliaries.ToArray(); }
  }

  internal sealed partial class InstallationIdleDiagnostic {
    private bool observed;
    private string marker;
    /// <summary>
    /// Install gives Preflight a fresh diagnostic immediately before the relocation or controlled
    /// upgrade runs, so it describes only that run.
    /// </summary>
    internal ControlledInstallUpgradeDiagnostic ControlledUpgrade, Preflight;
    internal OrphanedCommandDiagnostic OrphanedCommand;
    private readonly OwnedAuxiliaryDiagnostic auxiliaryDiagnostic = new OwnedAuxiliaryDiagnostic();
  }

  /// <summary>
  /// This array runs parallel to IdleMarkerReasons: marker i fails with reason i and is checked at
  /// stage i + 3. For example, host.protect at index 3 gives protectMarker at Stages[6], so Stages
  /// needs at least nine entries.
  /// </summary>
  private static readonly string[] IdleMarkers = { "host.lock", "host.pid", "host.owner.pid", "host.protect", "arknet.running", "host.command" };
  private static readonly InstallationIdleReason[] IdleMarkerReasons = { InstallationIdleReason.activeCore, InstallationIdleReason.activeCore, InstallationIdleReason.ownerPresent, InstallationIdleReason.protectMarker, InstallationIdleReason.runningMarker, InstallationIdleReason.pendingCommand };

  /// <summary>
  /// The checks run in a fixed order: the service is stopped, no host runs under either service
  /// name, no PowerShell process runs, and then each marker file is absent. The first failing Check
  /// ends the run with false, and Complete is reached only when every stage passes.
  /// </summary>
  internal static bool InstallationIdle(string workDir, IInstallationIdleProbe probe, InstallationIdleDiagnostic diagnostic = null) {
    // A throwaway diagnostic lets callers such as AssertMigrationWorkspaceIdle skip supplying one.
    if (diagnostic == null) diagnostic = new InstallationIdleDiagnostic();
    string[] stages = InstallationIdleDiagnostic.Stages;
    // Because || short-circuits, no later probe runs once an earlier stage fails.
    if (!diagnostic.Check(stages[0], InstallationIdleReason.serviceRunning, null, probe.ServiceStoppedOrAbsent) ||
        !diagnostic.Check(stages[1], InstallationIdleReason.hostRunning, null, () => probe.HostCandidatesAbsent(ServiceName) && probe.HostCandidatesAbsent(LegacyServiceName)) ||
        !diagnostic.Check(stages[2], InstallationIdleReason.pendingCommand, null, () => InstallationShellCandidatesExcluded(probe))) return false;
    for (int i = 0; i < IdleMarkers.Length; i++) {
      string name = IdleMarkers[i];
      // name is a fresh local on each iteration, so each lambda probes its own marker rather than
      // the last one.
      if (!diagnostic.Check(stages[i + 3], IdleMarkerReasons[i], name, () => !probe.MarkerExists(workDir, name))) return false;
    }
    diagnostic.Complete();
    return true;
  }

  private static int CurrentProcessId() { using (Process current = Process.GetCurrentProcess()) return current.Id; }

  /// <summary>
  /// A process that this process started for reading only. A service process is the service
  /// manager's child, never the installer's, so it never passes.
  /// </summary>
  private static bool IsOwnedReadOnlyAuxiliary(int processId, string parentStage) {
    return QueryProcess(processId, false, handle => {
      ControlledProcessBasic basic;
      uint returned;
      // Information class 0 is ProcessBasicInformation, and a nonzero NTSTATUS means the query
      // failed. Only a process whose parent is this process is recorded and accepted.
      if (NtQueryInformationProcess(handle, 0, out basic, (uint)Marshal.SizeOf(typeof(ControlledProcessBasic)), out returned) != 0 || basic.ParentId.ToInt64() != CurrentProcessId()) return false;
      lock (ownedAuxiliaries) ownedAuxiliaries.Add(new Dictionary<string, object> { { "pid", processId }, { "parentStage", parentStage } });
      return true;
    });
  }

  /// <summary>
  /// Runs the query on a limited-information handle of the process, or answers unavailable when
  /// the process cannot be opened.
  /// </summary>
  private static T QueryProcess<T>(int processId, T unavailable, Func<IntPtr, T> query) {
    // 0x00001000 is PROCESS_QUERY_LIMITED_INFORMATION. When the handle opens, it is closed in
    // finally even if the query throws.
    IntPtr handle = OpenProcess(0x00001000, false, processId);
    if (handle == IntPtr.Zero) return unavailable;
    try { return query(handle); } finally { CloseHandle(handle); }
  }

  internal sealed class ShellInspection {
    internal int Candidates, Failures;
    /// <summary>
    /// An unreadable command line counts against continuing just as a matching one does.
    /// </summary>
    internal bool SafeToContinue { get { return Candidates == 0 && Failures == 0; } }
  }

  private sealed class NativeInstallationShellInspector {
    /// <summary>
    /// Every PowerShell process but this one whose command line names a deployment folder is a
    /// candidate; one whose command line cannot be read is a failure.
    /// </summary>
    internal ShellInspection Inspect() {
      var result = new ShellInspection();
      var roots = new List<string>();
      // Under returns null when its environment variable is unset, and such roots are skipped
      // rather than matched.
      foreach (string root in new[] { ArkTunNativePaths.CodeDir, ArkTunNativePaths.WorkDir, ArkTunNativePaths.FlatCodeDir, ArkTunNativePaths.LegacyCodeDir, ArkTunNativePaths.LegacyWorkDir }) if (root != null) roots.Add(root);
      int currentId = CurrentProcessId();
      foreach (string name in new[] { "powershell", "pwsh" }) {
        foreach (Process process in Process.GetProcessesByName(name)) using (process) {
          if (process.Id == currentId) continue;
          string commandLine = CommandLine(process.Id);
          if (commandLine == null) result.Failures++;
          else if (roots.Exists(root => commandLine.IndexOf(root, StringComparison.OrdinalIgnoreCase) >= 0)) result.Candidates++;
        }
      }
      return result;
    }

    private static string CommandLine(int processId) {
      return QueryProcess(processId, null, handle => {
        uint size;
        // ProcessCommandLineInformation (60): a UNICODE_STRING followed by its characters.
        NtQueryInformationProcess(handle, 60, IntPtr.Zero, 0, out size);
        // A size of 0 or more than 64 KiB returns null, which Inspect counts as a failure.
        if (size == 0 || size > 65536) return null;
        IntPtr buffer = Marshal.AllocHGlobal((int)size);
        try {
          if (NtQueryInformationProcess(handle, 60, buffer, size, out size) != 0) return null;
          // The UNICODE_STRING starts with its byte length as a ushort and holds its character
          // pointer at offset IntPtr.Size. The string is copied before the buffer it points into
          // is freed. For example, a Length of 40 gives 20 characters.
          return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, IntPtr.Size), (ushort)Marshal.ReadInt16(buffer) / 2);
        } finally { Marshal.FreeHGlobal(buffer); }
      });
    }
  }

  private static ShellInspection ObserveInstallationShells(NativeInstallationShellInspector inspector, string parentStage) {
    ShellInspection result = inspector.Inspect();
    // Every inspection is logged with the stage that asked for it, whatever its result.
    lock (shellInspections) shellInspections.Add(new Dictionary<string, object> { { "parentStage", parentStage }, { "candidates", result.Candidates }, { "failures", result.Failures }, { "safeToContinue", result.SafeToContinue } });
    return result;
  }

  internal static object[] ShellInspectionHistory() { lock (shellInspections) return shellInspections.ToArray(); }

  /// <summary>
  /// This check asks the probe only about processes named "powershell".
  /// </summary>
  private static bool InstallationShellCandidatesExcluded(IInstallationIdleProbe probe) { return probe.HostCandidatesAbsent("powershell"); }

  private static void ClearOrphanedCommandUnderDeploymentLock(string workDir, IInstallationIdleProbe probe, OrphanedCommandDiagnostic diagnostic) {
    // Found is set before the other conditions are tested, so the diagnostic reports a marker even
    // when it is left in place.
    diagnostic.Found = probe.MarkerExists(workDir, "host.command");
    // A command is orphaned only when no service or host is left to carry it out.
    if (!diagnostic.Found || !probe.ServiceStoppedOrAbsent() || !probe.HostCandidatesAbsent(ServiceName) || !probe.HostCandidatesAbsent(LegacyServiceName)) return;
    // Install calls this method while holding the deployment lock, and the deletion happens only
    // when no service or host is left to carry out the command.
    ArkTunRuntimeIO.Delete(workDir, Path.Combine(workDir, "host.command"));
    diagnostic.Cleared = true;
  }

  private static void AssertMigrationWorkspaceIdle(string workDir, bool clearOrphanedCommand) {
    var probe = new NativeInstallationIdleProbe();
    if (clearOrphanedCommand) ClearOrphanedCommandUnderDeploymentLock(workDir, probe, new OrphanedCommandDiagnostic());
    // This uses a fresh probe and a default diagnostic, so a failure surfaces only as
    // TUN_MIGRATION_WORKSPACE_BUSY with no stage details.
    if (!InstallationIdle(workDir, probe)) throw new IOException("TUN_MIGRATION_WORKSPACE_BUSY");
  }

  private static void Publish(string source, string destination) {
    // The payload is first copied to destination.new, and Deploy deletes stale .new files before
    // publishing.
    string staged = destination + ".new";
    File.Copy(source, staged, true);
    // When the destination exists, File.Replace swaps the staged copy in without a backup.
    // Otherwise the staged file is moved into place.
    if (File.Exists(destination)) File.Replace(staged, destination, null);
    else File.Move(staged, destination);
  }

  private static void DeleteCodeFile(string codeDir, string path) { ArkTunRuntimeIO.Delete(codeDir, path); }

  private sealed partial class FlatMigrationCheckpoint {
    internal FlatMigrationCheckpoint(uint startType, int targetProtocol, string originalUserSid, string targetUserSid, bool wasRunning, bool startNew) {
      StartType = startType; TargetProtocol = targetProtocol; OriginalUserSid = originalUserSid; TargetUserSid = targetUserSid; WasRunning = wasRunning; StartNew = startNew;
    }
    /// <summary>
    /// The checkpoint is written as schema 1 JSON, and HasPendingFlatMigration treats any non-null
    /// read as pending.
    /// </summary>
    internal void Write(string codeDir) { ArkTunNativeSecurity.WriteFlatMigration(codeDir, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "schema", 1 }, { "startType", StartType }, { "targetProtocol", TargetProtocol }, { "originalUserSid", OriginalUserSid }, { "targetUserSid", TargetUserSid }, { "wasRunning", WasRunning }, { "startNew", StartNew } })); }
  }

  private static bool HasPendingFlatMigration(string codeDir) { return ArkTunNativeSecurity.ReadFlatMigration(codeDir) != null; }

  /// <summary>
  /// Moves an ArkTun service registered at the flat layout's folder to the code folder, as
  /// NativeLegacyServiceReplacement does for the legacy service: a running one is proven idle and
  /// stopped through the controlled upgrade, whose pre-stop hook writes the checkpoint.
  /// </summary>
  private sealed class NativeFlatServiceRelocation {
    private readonly string workDir, codeDir, userSid;
    private readonly int protocol;
    private readonly Dictionary<string, string> expected;
    /// <summary>
    /// Prepare captures this value and Register reuses it, so Register depends on Prepare having
    /// run first.
    /// </summary>
    private uint startType;
    internal NativeFlatServiceRelocation(string workDir, string codeDir, string userSid, int protocol, Dictionary<string, string> expected) { this.workDir = workDir; this.codeDir = codeDir; this.userSid = userSid; this.protocol = protocol; this.expected = expected; }
    internal void Prepare(ControlledInstallUpgradeDiagnostic diagnostic) {
      string flatCodeDir = ArkTunNativePaths.FlatCodeDir;
      // This throws unless ArkTun is registered at the flat folder with trusted settings. It
      // returns the start type, which is between 2 and 4.
      startType = AssertServiceRegistration(flatCodeDir);
      string originalUserSid = ArkTunNativeSecurity.ReadTrustedManifestUserSid(flatCodeDir, null);
      bool wasRunning = !ServiceIsStoppedOrAbsent(ServiceName);
      // StartNew is true when the service was running or set to start automatically (start type
      // 2).
      var checkpoint = new FlatMigrationCheckpoint(startType, protocol, originalUserSid, userSid, wasRunning, wasRunning || startType == 2);
      // When the service is not running there is nothing to stop, so the checkpoint is written at
      // once.
      if (!wasRunning) { checkpoint.Write(codeDir); return; }
      // A running flat service goes through a controlled upgrade under its original user SID, with
      // checkpoint.Write passed as the last delegate. Any non-null result ends the relocation with
      // ControlledUpgradeDeferredException.
      using (var operations = new NativeControlledInstallUpgradeOperations(workDir, flatCodeDir, originalUserSid, protocol, expected, null, null, () => checkpoint.Write(codeDir)))
        if (ControlledInstallUpgrade(operations, protocol, diagnostic) != null) throw new ControlledUpgradeDeferredException("serviceChanged");
    }
    /// <summary>
    /// This throws while the service is not stopped or while any process named ArkTun remains.
    /// </summary>
    internal void AssertStopped() { if (!ServiceIsStoppedOrAbsent(ServiceName) || !new NativeInstallationIdleProbe().HostCandidatesAbsent(ServiceName)) throw new IOException("TUN_FLAT_MIGRATION_BUSY"); }
    internal void Register(string codeDir) { ConfigureService(ServiceName, startType, null, ArkTunNativePaths.FlatCodeDir, startType, codeDir); }
  }

  private static bool FlatNativeCandidatesAbsent(string codeDir, string bootstrapDir) {
    foreach (Process process in Process.GetProcessesByName(ServiceName)) using (process) {
      // A process whose image cannot be read counts as a candidate.
      string image = ImagePath(process.Id);
      // Processes named ArkTun that run from other folders are ignored. SamePath ignores case and
      // trailing separators.
      if (image == null || SamePath(Path.GetDirectoryName(image), codeDir) || SamePath(Path.GetDirectoryName(image), bootstrapDir)) return false;
    }
    return true;
  }

  private static string ImagePath(int processId) {
    return QueryProcess(processId, null, handle => {
      // The buffer holds 32768 characters. size carries the capacity in and the written length
      // out, and flag 0 asks for the Win32 path form.
      var image = new StringBuilder(32768);
      uint size = (uint)image.Capacity;
      return QueryFullProcessImageName(handle, 0, image, ref size) ? image.ToString() : null;
    });
  }

  private static void RemoveRetiredProgramFiles(string codeDir, string bootstrapDir, string executable) {
    // One Removal object serves every step below.
    var removal = new ArkUninstallProductData.Removal(15000, 60000);
    // The steps run in order: the code files in codeDir, the sibling codeDir-Staging tree, the
    // bootstrap tree, and finally codeDir itself if it is empty. For example, for C:\Program
    // Files\Arknet\Tun the staging tree is C:\Program Files\Arknet\Tun-Staging.
    if (Directory.Exists(codeDir)) DeleteTunCodeFiles(codeDir, executable, removal.DeleteFile);
    removal.DeleteTree(codeDir + "-Staging");
    if (bootstrapDir != null) removal.DeleteTree(bootstrapDir);
    removal.DeleteEmptyDirectory(codeDir);
  }

  private static void RemoveRetiredFlatProgramFiles(string codeDir, string bootstrapDir) { RemoveRetiredProgramFiles(codeDir, bootstrapDir, ServiceExe); }
  private static void RemoveLegacyProgramFiles(string codeDir, string bootstrapDir) { RemoveRetiredProgramFiles(codeDir, bootstrapDir, LegacyServiceExe); }

  /// <summary>
  /// The legacy workspace is idle when the legacy service is gone, no legacy host or shell is left
  /// and no session marker remains in it. The current service may run meanwhile.
  /// </summary>
  private static bool LegacyArtifactsIdle(string workDir, IInstallationIdleProbe probe) {
    return !ServiceInstalled(LegacyServiceName) && probe.HostCandidatesAbsent(LegacyServiceName) && InstallationShellCandidatesExcluded(probe) &&
      (workDir == null || !Directory.Exists(workDir) || Array.TrueForAll(IdleMarkers, name => !probe.MarkerExists(workDir, name)));
  }

  private static void TryRemoveLegacyArtifact(string name, Action<ArkUninstallProductData.Removal> remove) {
    // Any exception is reported on standard error as deferred and then swallowed, so a failed
    // cleanup never fails the caller.
    try { remove(new ArkUninstallProductData.Removal(15000, 60000)); }
    catch (Exception) { Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:" + name); }
  }

  private static void RemoveLegacyWorkspace(string currentWorkDir, string legacyWorkDir, IInstallationIdleProbe probe, ArkUninstallProductData.Removal removal) {
    // The workspace is the parent of the legacy work folder; for example,
    // C:\ProgramData\Arknet\Tun gives C:\ProgramData\Arknet.
    string workspace = Path.GetDirectoryName(Full(legacyWorkDir));
    // A separator is appended on both sides so that a sibling such as C:\ProgramData\Arknet2 does
    // not count as inside C:\ProgramData\Arknet. Removal is refused when the current work folder
    // lies inside the workspace.
    if (currentWorkDir != null && (Full(currentWorkDir) + Path.DirectorySeparatorChar).StartsWith(workspace + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_PATH");
    if (!LegacyArtifactsIdle(legacyWorkDir, probe)) throw new IOException("TUN_MIGRATION_WORKSPACE_BUSY");
    removal.DeleteTree(workspace);
  }

  internal static bool VerifiedForReuse(Dictionary<string, object> result, int protocol) {
    string[] changed = ResultValue(result, "changedFiles") as string[];
    string[] reasons = ResultValue(result, "mismatchReasons") as string[];
    // Every condition must hold, and a missing key yields null, which fails. The values are
    // compared with Equals on objects, so a protocol stored as a long fails to match the int. A
    // result with action "update" or any changed file also fails.
    return Equals(ResultValue(result, "schema"), 1) && Equals(ResultValue(result, "expectedProtocol"), protocol) && Equals(ResultValue(result, "actualProtocol"), protocol) &&
      Equals(ResultValue(result, "action"), "reuse") && Equals(ResultValue(result, "trusted"), true) && Equals(ResultValue(result, "deploymentTrusted"), true) &&
      changed != null && changed.Length == 0 && reasons != null && reasons.Length == 0;
  }

  /// <summary>
  /// Installs or updates the service from the payload in sourceDir and returns the action taken:
  /// reuse, update or install. A deferral prints the ARK_TUN_INSTALL_IDLE diagnostic line and
  /// fails with TUN_INSTALL_PREPARATION_BUSY; a prepared legacy replacement is restored on any
  /// failure.
  /// </summary>
  public static string Install(string sourceDir, string workDir, string codeDir, string userSid, int protocol) {
    // The administrator check runs before the lock is taken, so a caller without rights never
    // contends for the lock.
    RequireAdministrator();
    // Everything below runs with the global mutex held until this using block disposes it.
    using (IDisposable lockHandle = AcquireDeploymentLock(15000)) {
      if (lockHandle == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
      // Both folders must be the fixed defaults, so sourceDir is the only folder the caller
      // chooses.
      FixedPaths(workDir, codeDir);
      ValidateSid(userSid);
      var expected = new Dictionary<string, string>();
      // A name whose Hash returns null is left out of expected, and Deploy then deletes that file
      // from the code folder.
      foreach (string name in Allowed) { string hash = ArkTunNativeSecurity.Hash(Path.Combine(sourceDir, name)); if (hash != null) expected[name] = hash; }
      // Any interrupted legacy migration is recovered before new preparation starts.
      RecoverInterruptedLegacyMigration(workDir, codeDir, userSid, protocol);
      var diagnostic = new InstallationIdleDiagnostic();
      ILegacyServiceReplacement legacy = null;
      NativeFlatServiceRelocation relocation = null;
      string action;
      try {
        // The legacy service is prepared first, so the catch below can restore it if anything
        // later fails.
        if (ServiceInstalled(LegacyServiceName)) {
          legacy = new NativeLegacyServiceReplacement(workDir, codeDir, userSid, protocol, new DeploymentTimings(), diagnostic);
          legacy.Prepare();
        }
        // A service registered at the flat folder is relocated. Otherwise, a running service goes
        // through a controlled upgrade, and a non-null result returns "reuse" at once. That early
        // return bypasses the catch and the retire and cleanup steps after the try block.
        if (ServiceInstalled(ServiceName) && RegisteredAt(ArkTunNativePaths.FlatCodeDir)) {
          relocation = new NativeFlatServiceRelocation(workDir, codeDir, userSid, protocol, expected);
          relocation.Prepare(diagnostic.Preflight = new ControlledInstallUpgradeDiagnostic());
        } else if (!ServiceIsStoppedOrAbsent(ServiceName)) {
          using (var operations = new NativeControlledInstallUpgradeOperations(workDir, codeDir, userSid, protocol, expected))
            if (ControlledInstallUpgrade(operations, protocol, diagnostic.Preflight = new ControlledInstallUpgradeDiagnostic()) != null) return "reuse";
        }
        var probe = new NativeInstallationIdleProbe();
        // A leftover host.command whose host and service are gone is cleared first, so it does not
        // fail the pendingCommand stage.
        ClearOrphanedCommandUnderDeploymentLock(workDir, probe, diagnostic.OrphanedCommand = new OrphanedCommandDiagnostic());
        if (!InstallationIdle(workDir, probe, diagnostic)) throw new InstallPreparationDeferredException(diagnostic.Details());
        // relocation is null unless a flat service was found.
        action = Deploy(new NativeInstallOperations(relocation), sourceDir, workDir, codeDir, userSid, protocol, expected);
      } catch (Exception ex) {
        // The match is on the message rather than the type, so any exception carrying
        // TUN_INSTALL_PREPARATION_BUSY writes the diagnostic.
        if (ex.Message == "TUN_INSTALL_PREPARATION_BUSY") diagnostic.Write();
        if (legacy != null) legacy.Restore();
        // A bare throw rethrows the original exception with its stack trace after the legacy
        // service is restored.
        throw;
      }
      if (legacy != null) legacy.Retire(); else RetireVerifiedLegacyMigration(codeDir);
      // The flat checkpoint is cleared only after Deploy succeeds, so a failed run leaves it in
      // place.
      if (relocation != null) ArkTunNativeSecurity.ClearFlatMigration(codeDir);
      TryCleanupRetiredLegacyArtifacts();
      return action;
    }
  }

  private static bool RegisteredAt(string codeDir) {
    if (codeDir == null) return false;
    // Only IOException from the registration check, such as a wrong path, account or start type,
    // means "not here". A Win32Exception is not an IOException, so it propagates.
    try { AssertServiceRegistration(codeDir); return true; }
    catch (IOException) { return false; }
  }

  internal static string Deploy(IInstallOperations operations, string sourceDir, string workDir, string codeDir, string userSid, int protocol, Dictionary<string, string> expected) {
    Dictionary<string, object> verified = operations.Verify(codeDir, workDir, userSid, protocol, expected);
    string action = (string)verified["action"];
    // Reuse only starts the service, and no file, ACL or registration changes.
    if (action == "reuse") { operations.Start(); return action; }
    // The service is stopped before any file changes are made.
    operations.Stop();
    operations.BeginDeployment(codeDir);
    operations.CodeRootAcl(codeDir);
    // Stale .new files are removed first, such as those left by a Publish that stopped before
    // completing.
    foreach (string name in Allowed) operations.DeleteTransient(codeDir, Path.Combine(codeDir, name + ".new"));
    // Only the files listed as changed by the first Verify are copied. For example, if only
    // ArkTun.exe differs, wintun.dll is left untouched.
    foreach (string name in (string[])verified["changedFiles"]) operations.PublishFile(Path.Combine(sourceDir, name), Path.Combine(codeDir, name));
    // Allowed names with no expected hash are deleted, which keeps the code folder limited to the
    // payload.
    foreach (string name in Allowed) if (!expected.ContainsKey(name)) operations.DeleteFile(codeDir, Path.Combine(codeDir, name));
    operations.StateAcl(Path.Combine(codeDir, "state"), userSid);
    operations.RuntimeAcl(workDir, userSid);
    // The registration is created if missing; an existing one is only checked.
    operations.Register(codeDir);
    // A fresh Verify after registration is recorded, and it is separate from the final check
    // below.
    operations.RecordVerified(codeDir, workDir, userSid, protocol, expected, operations.Verify(codeDir, workDir, userSid, protocol, expected));
    Stopwatch timer = Stopwatch.StartNew();
    Dictionary<string, object> result = operations.Verify(codeDir, workDir, userSid, protocol, expected);
    // The final Verify must report an unchanged reuse state. If it does not, the service stays
    // stopped and PostVerificationException carries the action, the result and the milliseconds
    // that final Verify took.
    if (!VerifiedForReuse(result, protocol)) throw new PostVerificationException(action, result, timer.ElapsedMilliseconds);
    operations.Start();
    return action;
  }
}
