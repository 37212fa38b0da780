/*
 * Uninstalls the TUN service and handles its controlled upgrade and legacy migration. Uninstall
 * runs under the deployment lock: it verifies the current and legacy service registrations, stops
 * and removes them, and deletes their code directories, either directly or through an
 * ArkUninstallProductData.Removal in automatic mode. A controlled upgrade runs a fixed series of
 * checked steps: verify the deployment, bind the service identity, get a nonce-bound idle proof
 * over a per-process named pipe, recheck, stop. Legacy migration recovery reads a checkpoint,
 * classifies the current and legacy service state, and then retires the legacy service, restores
 * it, or refuses. Cleanup of retired legacy and flat artifacts runs only while a deployment lease
 * is held, and its failures are only reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
  /// <summary>
  /// Returns false when the service is not installed. It throws when the registration does not
  /// match either code directory. On success, codeDir ends up as the directory the registration
  /// actually matched, so the reparse check covers the real executable.
  /// </summary>
  private static bool VerifyServiceForUninstall(string serviceName, string executable, string codeDir, string oldWorkDir = null) {
    if (!ServiceInstalled(serviceName)) return false;
    try { AssertServiceRegistration(codeDir, serviceName, executable); }
    catch (IOException ex) {
      // Only an untrusted-path failure may fall back to the alternate directory; every other
      // failure, or a missing alternate, is rethrown.
      if (oldWorkDir == null || ex.Message != "TUN_UNTRUSTED_SERVICE_PATH") throw;
      AssertServiceRegistration(oldWorkDir, serviceName, executable);
      codeDir = oldWorkDir;
    }
    ArkTunNativeSecurity.AssertNoReparse(Path.Combine(codeDir, executable));
    return true;
  }

  private static void StopUninstallServices(bool remove) {
    // Both services are verified before anything stops, so a verification failure throws while
    // everything is still running.
    bool current = VerifyServiceForUninstall(ServiceName, ServiceExe, ArkTunNativePaths.CodeDir, ArkTunNativePaths.FlatCodeDir);
    bool legacy = ArkTunNativePaths.LegacyCodeDir != null && VerifyServiceForUninstall(LegacyServiceName, LegacyServiceExe, ArkTunNativePaths.LegacyCodeDir, ArkTunNativePaths.LegacyWorkDir);
    if (current) StopService(ServiceName);
    if (legacy) StopService(LegacyServiceName);
    // Both services are stopped before either is removed.
    if (!remove) return;
    if (current) RemoveService(ServiceName);
    if (legacy) RemoveService(LegacyServiceName);
  }

  public static void StopServiceForUninstall() {
    RequireAdministrator();
    using (IDisposable lockHandle = AcquireDeploymentLock(15000)) {
      // A null handle means the lock was not obtained, and the call fails as busy instead of
      // stopping services during another deployment.
      if (lockHandle == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
      StopUninstallServices(false);
    }
  }

  /// <summary>
  /// Replaces the state file's ACL. The ACL is protected, so no inherited rules are kept;
  /// Administrators own the file; Administrators and LocalSystem get full control; the given user
  /// SID gets read-and-execute only. The call fails if the file is missing or the state directory
  /// or file is a reparse point.
  /// </summary>
  public static void PrepareStateFile(string path, string codeDir, string userSid) {
    RequireAdministrator();
    FixedPaths(ArkTunNativePaths.WorkDir, codeDir);
    ValidateSid(userSid);
    // StateFilePath resolves the path against codeDir before the reparse and existence checks, so
    // they test the resolved path.
    path = StateFilePath(path, codeDir);
    string stateDir = Path.Combine(Full(codeDir), "state");
    ArkTunNativeSecurity.AssertNoReparse(stateDir);
    ArkTunNativeSecurity.AssertNoReparse(path);
    if (!File.Exists(path)) throw new IOException("TUN_STATE_FILE_MISSING");
    FileSecurity acl = new FileSecurity();
    acl.SetAccessRuleProtection(true, false);
    var administrators = new SecurityIdentifier("S-1-5-32-544");
    acl.SetOwner(administrators);
    foreach (var sid in new[] { administrators, new SecurityIdentifier("S-1-5-18") })
      acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
    acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(userSid), FileSystemRights.ReadAndExecute, AccessControlType.Allow));
    ArkTunRuntimeIO.ApplyAcl(stateDir, path, acl.GetSecurityDescriptorBinaryForm());
  }

  /// <summary>
  /// For a legacy directory, the allowed entry named ServiceExe is swapped for the legacy
  /// executable name. The manifest file is deleted after all listed files.
  /// </summary>
  private static void DeleteTunCodeFiles(string codeDir, string executable, Action<string> deleteCode) {
    foreach (string name in Allowed) {
      deleteCode(Path.Combine(codeDir, name == ServiceExe ? executable : name));
    }
    deleteCode(Path.Combine(codeDir, "trusted-files.json"));
  }

  /// <summary>
  /// Does nothing when the directory is missing. In manual mode (null productData) it resets the
  /// code root ACL and deletes only the listed files, leaving the state folder and the directory.
  /// In automatic mode deletion goes through productData, which also removes the state tree and the
  /// directory if it is empty.
  /// </summary>
  private static void RemoveUninstallCode(string codeDir, string executable, ArkUninstallProductData.Removal productData) {
    if (!Directory.Exists(codeDir)) return;
    Action<string> deleteCode;
    if (productData == null) {
      ArkTunNativeSecurity.AssertNoReparse(codeDir);
      ArkTunNativeSecurity.SetCodeRootAcl(codeDir);
      deleteCode = path => DeleteCodeFile(codeDir, path);
    } else deleteCode = productData.DeleteFile;
    DeleteTunCodeFiles(codeDir, executable, deleteCode);
    if (productData != null) {
      productData.DeleteTree(Path.Combine(codeDir, "state"));
      productData.DeleteEmptyDirectory(codeDir);
    }
  }

  /// <summary>
  /// A non-null updateCacheRoot selects automatic mode. Automatic mode additionally removes work
  /// directories, retired flat program files and update caches, and it skips the reparse check on
  /// workDir.
  /// </summary>
  public static void Uninstall(string workDir, string codeDir, string updateCacheRoot = null, string userSid = null) {
    RequireAdministrator();
    using (IDisposable lockHandle = AcquireDeploymentLock(15000)) {
      if (lockHandle == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
      FixedPaths(workDir, codeDir);
      bool automatic = updateCacheRoot != null;
      if (!automatic) ArkTunNativeSecurity.AssertNoReparse(workDir);
      // Services are stopped and removed before any code is deleted, so no running host still has
      // files open from those directories.
      StopUninstallServices(true);
      // A failure to clear migration markers does not abort the uninstall; it is reported on
      // stderr and file removal continues.
      try { ArkTunNativeSecurity.ClearLegacyMigration(codeDir); ArkTunNativeSecurity.ClearFlatMigration(codeDir); if (ArkTunNativePaths.FlatCodeDir != null) ArkTunNativeSecurity.ClearLegacyMigration(ArkTunNativePaths.FlatCodeDir); }
      catch (Exception) { Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED"); }
      // One Removal instance is shared by every directory deletion below in automatic mode.
      ArkUninstallProductData.Removal productData = automatic ? new ArkUninstallProductData.Removal(15000, 60000) : null;
      RemoveUninstallCode(codeDir, ServiceExe, productData);
      if (ArkTunNativePaths.FlatCodeDir != null) RemoveUninstallCode(ArkTunNativePaths.FlatCodeDir, ServiceExe, productData);
      if (ArkTunNativePaths.LegacyCodeDir != null) RemoveUninstallCode(ArkTunNativePaths.LegacyCodeDir, LegacyServiceExe, productData);
      if (automatic) {
        if (ArkTunNativePaths.FlatCodeDir != null) RemoveRetiredFlatProgramFiles(ArkTunNativePaths.FlatCodeDir, ArkTunNativePaths.FlatBootstrapDir);
        productData.DeleteTree(workDir);
        if (ArkTunNativePaths.LegacyWorkDir != null) productData.DeleteTree(ArkTunNativePaths.LegacyWorkDir);
        // A non-null result describes a cache deletion failure. It is printed, and the uninstall
        // still completes.
        string cacheFailure = productData.DeleteUpdateCaches(updateCacheRoot, userSid);
        if (cacheFailure != null) Console.Error.WriteLine(cacheFailure);
      }
    }
  }

  /// <summary>
  /// Each step runs through diagnostic.Run with a step name and a failure reason. It returns the
  /// verification result when the deployment can be reused; otherwise it stops the service and
  /// returns null. The idle proof is taken before a pre-stop recheck, so a deployment change
  /// between the proof and the stop defers the upgrade.
  /// </summary>
  internal static Dictionary<string, object> ControlledInstallUpgrade(IControlledInstallUpgradeOperations operations, int protocol, ControlledInstallUpgradeDiagnostic diagnostic) {
    Dictionary<string, object> verified = diagnostic.Run("trustedDeployment", "untrustedDeployment", delegate() {
      Dictionary<string, object> value = operations.VerifyDeployment();
      if (!ControlledDeploymentEligible(value, protocol)) throw new ControlledUpgradeDeferredException("untrustedDeployment");
      return value;
    });
    if (Equals(ResultValue(verified, "action"), "reuse")) { diagnostic.Complete(false); return verified; }
    diagnostic.Run("serviceRegistration", "untrustedDeployment", operations.AssertRegistration);
    // The cast holds because ControlledDeploymentEligible already required actualProtocol to be an
    // int.
    diagnostic.Run("serviceIdentity", "identityMismatch", () => operations.BindIdentity((int)ResultValue(verified, "actualProtocol")));
    diagnostic.Run("hostIdleProof", "proofUnavailable", delegate() { var result = operations.IdleProof(); if (result != "idle") throw new ControlledUpgradeDeferredException(ControlledProofReason(result)); });
    diagnostic.Run("preStopRecheck", "serviceChanged", operations.RecheckBeforeStop);
    diagnostic.Run("serviceStop", "stopFailed", operations.Stop);
    diagnostic.Run("postStopRecheck", "postStopBusy", operations.AssertStopped);
    diagnostic.Complete(true);
    return null;
  }

  /// <summary>
  /// Folds the session-related idle reasons into activeSession, passes four known reasons through,
  /// and maps anything else to proofUnavailable.
  /// </summary>
  private static string ControlledProofReason(string reason) {
    if (reason == "activeCore" || reason == "protectMarker" || reason == "runningMarker") return "activeSession";
    if (reason == "ownerPresent" || reason == "pendingCommand" || reason == "probeFailed" || reason == "unsupportedHost") return reason;
    return "proofUnavailable";
  }

  internal static string ValidateControlledIdleProof(Dictionary<string, object> value, string nonce, int processId, long creationTicks, int protocol) {
    // Any mismatch in schema, nonce, host pid, process start ticks, protocol or capability flags
    // is reported as unsupportedHost. Start ticks are accepted as int or long because small JSON
    // numbers deserialize as int.
    if (value == null || !Equals(ResultValue(value, "schema"), 1) || !Equals(ResultValue(value, "nonce"), nonce) ||
        !(ResultValue(value, "hostPid") is int) || (int)value["hostPid"] != processId ||
        !(ResultValue(value, "processStartedUtcTicks") is long || ResultValue(value, "processStartedUtcTicks") is int) ||
        Convert.ToInt64(value["processStartedUtcTicks"], System.Globalization.CultureInfo.InvariantCulture) != creationTicks ||
        !Equals(ResultValue(value, "protocol"), protocol) || !Equals(ResultValue(value, "capability"), "deployment-lock-v1") ||
        !Equals(ResultValue(value, "installIdleProof"), 1) || !Equals(ResultValue(value, "allMutationsDeploymentLocked"), true))
      throw new ControlledUpgradeDeferredException("unsupportedHost");
    if (!(ResultValue(value, "idle") is bool) || !(ResultValue(value, "reason") is string)) throw new ControlledUpgradeDeferredException("proofUnavailable");
    string reason = (string)value["reason"];
    // The idle flag and the reason must agree. For example, idle true with reason idle gives idle;
    // idle true with any other reason, or idle false with reason idle, gives probeFailed; idle
    // false with activeCore returns activeCore.
    if ((bool)value["idle"]) return reason == "idle" ? "idle" : "probeFailed";
    return reason == "idle" ? "probeFailed" : reason;
  }

  /// <summary>
  /// Checks that a verification result is either a valid reuse or an update whose mismatch reasons
  /// account exactly for the changed files plus a protocol change.
  /// </summary>
  private static bool ControlledDeploymentEligible(Dictionary<string, object> result, int protocol) {
    if (result == null || !Equals(ResultValue(result, "schema"), 1) || !Equals(ResultValue(result, "expectedProtocol"), protocol) ||
        !(ResultValue(result, "actualProtocol") is int) || !Equals(ResultValue(result, "deploymentTrusted"), true)) return false;
    int actual = (int)result["actualProtocol"];
    // The deployed protocol must lie between 30 and the expected protocol. With protocol 32,
    // actual values 30, 31 and 32 pass.
    if (actual < 30 || actual > protocol) return false;
    bool protocolChanged = actual != protocol;
    string[] changed = ResultValue(result, "changedFiles") as string[];
    string[] reasons = ResultValue(result, "mismatchReasons") as string[];
    if (changed == null || reasons == null) return false;
    if (Equals(ResultValue(result, "action"), "reuse")) return VerifiedForReuse(result, protocol);
    // An update must be untrusted and must change at least one file or the protocol.
    if (!Equals(ResultValue(result, "action"), "update") || !Equals(ResultValue(result, "trusted"), false) || changed.Length == 0 && !protocolChanged) return false;
    var files = new HashSet<string>(StringComparer.Ordinal);
    foreach (string name in changed) if (!AllowedName(name) || !files.Add(name)) return false;
    // Example: with actual 31, protocol 32 and changed files [a.dll], the reasons must be exactly
    // two, protocol and file:a.dll, in any order.
    if (reasons.Length != changed.Length + (protocolChanged ? 1 : 0)) return false;
    var evidence = new HashSet<string>(StringComparer.Ordinal);
    bool seenProtocol = false;
    foreach (string reason in reasons) {
      if (reason == "protocol") {
        if (!protocolChanged || seenProtocol) return false;
        seenProtocol = true;
      } else if (reason == null || !reason.StartsWith("file:", StringComparison.Ordinal) || !files.Contains(reason.Substring(5)) || !evidence.Add(reason.Substring(5))) return false;
    }
    return seenProtocol == protocolChanged && evidence.Count == changed.Length;
  }

  /// <summary>
  /// Just before the stop, the deployment must still be an eligible update at the same deployed
  /// protocol that was bound earlier; otherwise the service counts as changed.
  /// </summary>
  internal static void AssertControlledUpgradeRecheck(Dictionary<string, object> verified, int protocol, int deployedProtocol) {
    if (!ControlledDeploymentEligible(verified, protocol) || !Equals(ResultValue(verified, "action"), "update") ||
        !Equals(ResultValue(verified, "actualProtocol"), deployedProtocol)) throw new ControlledUpgradeDeferredException("serviceChanged");
  }

  /// <summary>
  /// Opens the service with status-query access and returns its process id. The service must run in
  /// its own process and be running, and the pid must be non-zero and fit in an int.
  /// </summary>
  private static int ControlledServicePid(string serviceName) {
    IntPtr manager = OpenSCManager(null, null, 0x0001);
    if (manager == IntPtr.Zero) throw NativeError();
    try {
      IntPtr service = OpenService(manager, serviceName, 0x0004);
      if (service == IntPtr.Zero) throw NativeError();
      try {
        ControlledServiceStatus status;
        uint need;
        if (!QueryServiceStatusEx(service, 0, out status, (uint)Marshal.SizeOf(typeof(ControlledServiceStatus)), out need)) throw NativeError();
        if (status.Type != 0x10 || status.State != 0x00000004 || status.ProcessId == 0 || status.ProcessId > int.MaxValue)
          throw new ControlledUpgradeDeferredException("serviceChanged");
        return (int)status.ProcessId;
      } finally { CloseServiceHandle(service); }
    } finally { CloseServiceHandle(manager); }
  }

  /// <summary>
  /// Throws identityMismatch unless the process token's user SID is LocalSystem (S-1-5-18).
  /// </summary>
  private static void AssertSystemToken(IntPtr process) {
    IntPtr token;
    if (!OpenProcessToken(process, 0x0008, out token)) throw NativeError();
    try {
      uint size;
      // The first call only reports the buffer size needed. Sizes of zero or above 65536 are
      // rejected before anything is allocated.
      GetTokenInformation(token, 1, IntPtr.Zero, 0, out size);
      if (size == 0 || size > 65536) throw new ControlledUpgradeDeferredException("identityMismatch");
      IntPtr value = Marshal.AllocHGlobal((int)size);
      try {
        if (!GetTokenInformation(token, 1, value, size, out size)) throw NativeError();
        // The token user record starts with a pointer to the SID, which is read here.
        var identity = new SecurityIdentifier(Marshal.ReadIntPtr(value));
        if (identity.Value != "S-1-5-18") throw new ControlledUpgradeDeferredException("identityMismatch");
      } finally { Marshal.FreeHGlobal(value); }
    } finally { CloseHandle(token); }
  }

  /// <summary>
  /// Connects to a pipe whose name includes the host pid and confirms the server is that pid. It
  /// then writes the nonce followed by a newline and reads a single reply line before the shared
  /// 1500 ms budget runs out. The line is parsed as JSON and validated against nonce, pid, start
  /// ticks and protocol.
  /// </summary>
  internal static string ExchangeControlledIdleProof(int processId, long creationTicks, int protocol, string nonce) {
    using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "ArknetTunInstallIdle-v1-" + processId.ToString(System.Globalization.CultureInfo.InvariantCulture), PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous)) {
      pipe.Connect(1500);
      uint serverProcess;
      if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverProcess) || serverProcess != processId) throw new ControlledUpgradeDeferredException("identityMismatch");
      Stopwatch stopwatch = Stopwatch.StartNew();
      byte[] request = Encoding.ASCII.GetBytes(nonce + "\n");
      IAsyncResult write = pipe.BeginWrite(request, 0, request.Length, null, null);
      try {
        // On timeout the pipe is disposed to cancel the pending write, and the completion error
        // from EndWrite is discarded.
        if (!write.AsyncWaitHandle.WaitOne(1500)) { pipe.Dispose(); try { pipe.EndWrite(write); } catch { } throw new ControlledUpgradeDeferredException("proofUnavailable"); }
        pipe.EndWrite(write);
      } finally { write.AsyncWaitHandle.Close(); }
      List<byte> buffer = new List<byte>();
      bool newline = false;
      while (!newline) {
        // The budget is measured from just after the connect, so the write and all reads together
        // get 1500 ms.
        int remaining = 1500 - (int)stopwatch.ElapsedMilliseconds;
        if (remaining <= 0) throw new ControlledUpgradeDeferredException("proofUnavailable");
        byte[] chunk = new byte[1024];
        IAsyncResult read = pipe.BeginRead(chunk, 0, chunk.Length, null, null);
        int count;
        try {
          if (!read.AsyncWaitHandle.WaitOne(remaining)) { pipe.Dispose(); try { pipe.EndRead(read); } catch { } throw new ControlledUpgradeDeferredException("proofUnavailable"); }
          count = pipe.EndRead(read);
        } finally { read.AsyncWaitHandle.Close(); }
        if (count == 0) throw new ControlledUpgradeDeferredException("proofUnavailable");
        for (int i = 0; i < count; ++i) {
          // The newline must be the last byte read; any data after it fails the proof.
          if (chunk[i] == 10) { if (i != count - 1) throw new ControlledUpgradeDeferredException("proofUnavailable"); newline = true; break; }
          // At most 1023 payload bytes are kept before the newline.
          if (buffer.Count >= 1023) throw new ControlledUpgradeDeferredException("proofUnavailable");
          buffer.Add(chunk[i]);
        }
      }
      JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1024, RecursionLimit = 8 };
      // Invalid UTF-8 throws instead of being replaced.
      string text = new UTF8Encoding(false, true).GetString(buffer.ToArray());
      return ValidateControlledIdleProof(serializer.DeserializeObject(text) as Dictionary<string, object>, nonce, processId, creationTicks, protocol);
    }
  }

  /// <summary>
  /// True only when the action is install and the mismatch reasons include runtimePath.
  /// </summary>
  private static bool NeedsRuntimeMigration(Dictionary<string, object> verification) {
    string[] reasons = ResultValue(verification, "mismatchReasons") as string[];
    return Equals(ResultValue(verification, "action"), "install") && reasons != null && Array.IndexOf(reasons, "runtimePath") >= 0;
  }

  /// <summary>
  /// An installed legacy service must be registered as disabled (start type 4) and be stopped. No
  /// host candidate for it may remain.
  /// </summary>
  private static void AssertLegacyCannotStart() {
    if (ServiceInstalled(LegacyServiceName) && (AssertServiceRegistration(ArkTunNativePaths.LegacyCodeDir, LegacyServiceName, LegacyServiceExe) != 4 || !ServiceIsStoppedOrAbsent(LegacyServiceName))) throw new IOException("TUN_LEGACY_SERVICE_BUSY");
    var probe = new NativeInstallationIdleProbe();
    if (!probe.HostCandidatesAbsent(LegacyServiceName)) throw new IOException("TUN_LEGACY_SERVICE_BUSY");
  }

  private static bool StoppedLegacyDeploymentEligible(Dictionary<string, object> result, int protocol) {
    if (!Equals(ResultValue(result, "schema"), 1) || !Equals(ResultValue(result, "expectedProtocol"), protocol) || !Equals(ResultValue(result, "deploymentTrusted"), true) || !(ResultValue(result, "actualProtocol") is int)) return false;
    int actual = (int)ResultValue(result, "actualProtocol");
    string[] reasons = ResultValue(result, "mismatchReasons") as string[];
    // Only protocol and userSid mismatches are tolerated; an empty reason list also passes.
    return actual > 0 && actual <= protocol && reasons != null && Array.TrueForAll(reasons, reason => reason == "protocol" || reason == "userSid");
  }

  /// <summary>
  /// Without expectedCodeDir it only changes the configuration. With it, the current trusted
  /// configuration must show expectedStartType first. A non-null newCodeDir rewrites the binary
  /// path as a quoted executable path. A null display name or path leaves that setting unchanged.
  /// </summary>
  private static void ConfigureService(string serviceName, uint startType, string displayName, string expectedCodeDir = null, uint expectedStartType = 0, string newCodeDir = null) {
    IntPtr manager = OpenSCManager(null, null, 0x0001);
    if (manager == IntPtr.Zero) throw NativeError();
    try {
      IntPtr service = OpenService(manager, serviceName, expectedCodeDir == null ? 0x0002u : 0x0003u);
      if (service == IntPtr.Zero) throw NativeError();
      try {
        string currentDisplayName;
        if (expectedCodeDir != null && ReadTrustedServiceConfiguration(service, expectedCodeDir, ServiceExe, out currentDisplayName) != expectedStartType) throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
        string newPath = newCodeDir == null ? null : "\"" + Path.Combine(newCodeDir, ServiceExe) + "\"";
        // 0xFFFFFFFF leaves the service type and error control unchanged.
        if (!ChangeServiceConfig(service, 0xFFFFFFFF, startType, 0xFFFFFFFF, newPath, null, IntPtr.Zero, null, null, null, displayName)) throw NativeError();
      } finally { CloseServiceHandle(service); }
    } finally { CloseServiceHandle(manager); }
  }

  /// <summary>
  /// Decides how to recover an interrupted legacy migration. Retire needs a verified current
  /// service and a disabled, stopped legacy one. Restore covers no current service, or one that is
  /// stopped, newly created, and next to a disabled legacy service. Everything else is Uncertain.
  /// </summary>
  internal static LegacyMigrationRecovery ClassifyLegacyMigration(bool legacyOriginal, bool legacyDisabled, bool legacyStopped, bool currentExists, bool currentVerified, bool currentStopped, bool hadCurrentRegistration) {
    if (!legacyOriginal && !legacyDisabled) return LegacyMigrationRecovery.Uncertain;
    if (currentExists && currentVerified) {
      if (!legacyDisabled || !legacyStopped) return LegacyMigrationRecovery.Uncertain;
      return LegacyMigrationRecovery.Retire;
    }
    // Example: an existing but unverified current service that was registered before the migration
    // gives Uncertain, since removing it could destroy a prior install.
    if (currentExists && (hadCurrentRegistration || !currentStopped || !legacyDisabled)) return LegacyMigrationRecovery.Uncertain;
    return LegacyMigrationRecovery.Restore;
  }

  /// <summary>
  /// Accepts a reusable deployment, or one at the expected protocol whose only mismatch is the user
  /// SID.
  /// </summary>
  private static bool CurrentMigrationDeploymentVerified(Dictionary<string, object> result, int protocol) {
    if (VerifiedForReuse(result, protocol)) return true;
    string[] reasons = ResultValue(result, "mismatchReasons") as string[];
    return StoppedLegacyDeploymentEligible(result, protocol) && Equals(ResultValue(result, "actualProtocol"), protocol) && reasons != null && reasons.Length == 1 && reasons[0] == "userSid";
  }

  private static void RestoreLegacySharedRuntime(string legacyCodeDir, string workDir, string targetUserSid = null) {
    string legacyUserSid;
    try { legacyUserSid = ArkTunNativeSecurity.ReadTrustedManifestUserSid(legacyCodeDir, workDir); }
    catch (IOException ex) {
      // A manifest that still needs migration leaves the runtime ACL as it is.
      if (ex.Message == "TUN_DEPLOYMENT_MIGRATION_REQUIRED") return;
      throw;
    }
    AssertMigrationWorkspaceIdle(workDir, true);
    // The ACL is reset only when the legacy user differs from the target. With the default null
    // target, any legacy SID resets it.
    if (legacyUserSid != targetUserSid) ArkTunNativeSecurity.SetRuntimeAcl(workDir, legacyUserSid);
  }

  /// <summary>
  /// Does nothing without a checkpoint. If the legacy service is gone, it only clears the marker;
  /// otherwise it classifies the state and either retires the legacy service or restores it to its
  /// checkpointed configuration and running state.
  /// </summary>
  private static void RecoverInterruptedLegacyMigration(string workDir, string codeDir, string userSid, int protocol) {
    LegacyMigrationCheckpoint checkpoint = LegacyMigrationCheckpoint.Read(codeDir);
    if (checkpoint == null) return;
    if (!ServiceInstalled(LegacyServiceName)) {
      ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
      return;
    }
    string legacyDir = ArkTunNativePaths.LegacyCodeDir;
    ArkTunNativeSecurity.AssertTrustedManifest(legacyDir);
    string legacyDisplayName;
    uint legacyStart = ReadTrustedServiceRegistration(legacyDir, LegacyServiceName, LegacyServiceExe, out legacyDisplayName);
    // Original means the legacy registration still has the start type and display name saved in
    // the checkpoint.
    bool legacyOriginal = legacyStart == checkpoint.StartType && legacyDisplayName == checkpoint.DisplayName;
    // Disabled means start type 4 with the display name reset to the service name.
    bool legacyDisabled = legacyStart == 4 && legacyDisplayName == LegacyServiceName;
    bool currentExists = ServiceInstalled(ServiceName);
    var probe = new NativeInstallationIdleProbe("installationControlledUpgrade");
    bool currentVerified = currentExists && CurrentMigrationDeploymentVerified(ArkTunNativeSecurity.Verify(codeDir, workDir, userSid, protocol, new Dictionary<string, string>()), protocol);
    bool legacyStopped = ServiceIsStoppedOrAbsent(LegacyServiceName) && probe.HostCandidatesAbsent(LegacyServiceName);
    bool currentStopped = ServiceIsStoppedOrAbsent(ServiceName) && probe.HostCandidatesAbsent(ServiceName);
    LegacyMigrationRecovery recovery = ClassifyLegacyMigration(legacyOriginal, legacyDisabled, legacyStopped, currentExists, currentVerified, currentStopped, checkpoint.HadCurrentRegistration);
    if (recovery == LegacyMigrationRecovery.Retire) { CompleteLegacyMigration(codeDir, !checkpoint.HadCurrentRegistration); return; }
    if (recovery == LegacyMigrationRecovery.Uncertain) throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
    string confirmedDisplayName;
    // The legacy registration is read again so a change since classification aborts recovery
    // before anything is removed.
    if (ReadTrustedServiceRegistration(legacyDir, LegacyServiceName, LegacyServiceExe, out confirmedDisplayName) != legacyStart || confirmedDisplayName != legacyDisplayName) throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
    if (currentExists) {
      AssertServiceRegistration(codeDir);
      if (!ServiceIsStoppedOrAbsent(ServiceName) || !probe.HostCandidatesAbsent(ServiceName)) throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
      RemoveService(ServiceName);
    }
    // The shared runtime ACL is restored only when the migration had disabled the legacy service
    // and the current registration was new.
    if (legacyDisabled && legacyStopped && !checkpoint.HadCurrentRegistration) RestoreLegacySharedRuntime(legacyDir, workDir);
    // Start type and display name are written back from the checkpoint only when they differ from
    // the original.
    if (!legacyOriginal) ConfigureService(LegacyServiceName, checkpoint.StartType, checkpoint.DisplayName);
    // The legacy service is restarted only if it was running at checkpoint time and is not already
    // running.
    if (checkpoint.WasRunning && ServiceIsStoppedOrAbsent(LegacyServiceName)) StartRegisteredService(LegacyServiceName);
    ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
  }

  /// <summary>
  /// Failures are reported as deferred and not thrown. When promoteCurrent is set, a current
  /// service with demand start (3) becomes automatic (2). Any start type other than 2 or 3 is
  /// treated as untrusted.
  /// </summary>
  private static void CompleteLegacyMigration(string codeDir, bool promoteCurrent) {
    try {
      AssertLegacyCannotStart();
      uint current = AssertServiceRegistration(codeDir, ServiceName, ServiceExe);
      if (current == 3 && promoteCurrent) ConfigureService(ServiceName, 2, null);
      else if (current != 3 && current != 2) throw new IOException("TUN_UNTRUSTED_SERVICE_START");
      if (ServiceInstalled(LegacyServiceName)) {
        ArkTunNativeSecurity.AssertTrustedManifest(ArkTunNativePaths.LegacyCodeDir);
        RemoveService(LegacyServiceName);
      }
      ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
    } catch (Exception) { Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED"); }
  }

  internal static void RetireVerifiedLegacyMigration(string codeDir) {
    try {
      LegacyMigrationCheckpoint checkpoint = LegacyMigrationCheckpoint.Read(codeDir);
      // Promotion happens only when a checkpoint exists and the migration created the current
      // registration.
      if (checkpoint != null || ServiceInstalled(LegacyServiceName)) CompleteLegacyMigration(codeDir, checkpoint != null && !checkpoint.HadCurrentRegistration);
    } catch (Exception) { Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED"); }
  }

  internal static void TryCleanupRetiredLegacyArtifacts() {
    // Runs only while a deployment lease is held.
    if (deploymentLeaseDepth <= 0) return;
    TryCleanupRetiredArknetArtifacts();
    TryCleanupRetiredFlatArtifacts();
  }

  private static void TryCleanupRetiredArknetArtifacts() {
    string workDir = ArkTunNativePaths.LegacyWorkDir;
    string codeDir = ArkTunNativePaths.LegacyCodeDir;
    string bootstrapDir = ArkTunNativePaths.LegacyBootstrapDir;
    try {
      // The workspace counts as present when its parent directory exists.
      bool hasWork = workDir != null && Directory.Exists(Path.GetDirectoryName(workDir));
      bool hasCode = RetiredProgramFilesExist(codeDir, bootstrapDir);
      // Nothing is removed while the legacy service is still installed.
      if ((!hasWork && !hasCode) || ServiceInstalled(LegacyServiceName)) return;
      var probe = new NativeInstallationIdleProbe("legacyArtifactCleanup");
      if (!LegacyArtifactsIdle(workDir, probe)) return;
      if (hasWork) {
        TryRemoveLegacyArtifact("workspace", removal => RemoveLegacyWorkspace(ArkTunNativePaths.WorkDir, workDir, probe, removal));
      }
      if (hasCode) RemoveLegacyProgramFiles(codeDir, bootstrapDir);
    } catch (Exception) { Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:idleProof"); }
  }

  private static bool RetiredProgramFilesExist(string codeDir, string bootstrapDir) {
    // By operator precedence the bootstrap directory is checked even when codeDir is null.
    return codeDir != null && (Directory.Exists(codeDir) || Directory.Exists(codeDir + "-Staging")) || Directory.Exists(bootstrapDir);
  }

  private static void TryCleanupRetiredFlatArtifacts() {
    string codeDir = ArkTunNativePaths.FlatCodeDir;
    string bootstrapDir = ArkTunNativePaths.FlatBootstrapDir;
    string current = ArkTunNativePaths.CodeDir;
    try {
      if (codeDir == null || !RetiredProgramFilesExist(codeDir, bootstrapDir)) return;
      // Cleanup waits while either a flat or a legacy migration is still pending.
      if (HasPendingFlatMigration(current) || ArkTunNativeSecurity.ReadLegacyMigration(codeDir) != null) return;
      AssertServiceRegistration(current);
      var probe = new NativeInstallationIdleProbe("flatArtifactCleanup");
      // Both the flat native hosts and the installation shell must be confirmed absent before
      // files are removed.
      if (!FlatNativeCandidatesAbsent(codeDir, bootstrapDir) || !InstallationShellCandidatesExcluded(probe)) return;
      RemoveRetiredFlatProgramFiles(codeDir, bootstrapDir);
    } catch (Exception) { Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:flatIdleProof"); }
  }
}
