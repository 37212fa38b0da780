/*
 * Checks the decision rules beneath the installer jobs: which verify results qualify for a
 * controlled upgrade, how the host's idle proof is validated, the order in which
 * ControlledInstallUpgrade calls its operations, how an interrupted legacy migration is
 * classified, the refusal of malformed checkpoints and bad arguments, and the idle-check
 * diagnostics. Recording fakes stand in for the operations and the idle probe, so each rule is
 * seen through the calls it makes or the reason it gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Deferred = ArkTunNativeDeployment.ControlledUpgradeDeferredException;
using Reason = ArkTunNativeDeployment.InstallationIdleReason;
using Recovery = ArkTunNativeDeployment.LegacyMigrationRecovery;

// The rules the jobs rest on.
public class RuleTests : Sandbox {
  /// <summary>
  /// Builds a dictionary shaped like Verify's result, with the expected protocol fixed at 31 and a
  /// trusted deployment.
  /// </summary>
  private static Dictionary<string, object> Result(string action, int actual, string[] changed, params string[] reasons) {
    return new Dictionary<string, object> { { "schema", 1 }, { "expectedProtocol", 31 }, { "actualProtocol", actual }, { "deploymentTrusted", true }, { "changedFiles", changed }, { "mismatchReasons", reasons }, { "action", action }, { "trusted", action == "reuse" } };
  }

  /// <summary>
  /// Returns true when the recheck accepts the result and false when it defers; any other exception
  /// fails the test.
  /// </summary>
  private static bool UpdateEligible(int actual, string[] changed, params string[] reasons) {
    try { ArkTunNativeDeployment.AssertControlledUpgradeRecheck(Result("update", actual, changed, reasons), 31, actual); return true; }
    catch (Deferred) { return false; }
  }

  [Fact]
  public void UpdateNeedsOneReasonPerChangeAndAKnownProtocol() {
    Assert.True(UpdateEligible(30, new[] { "wintun.dll" }, "file:wintun.dll", "protocol"));
    Assert.True(UpdateEligible(31, new[] { "ArkTun.exe" }, "file:ArkTun.exe"));
    Assert.False(UpdateEligible(30, new[] { "wintun.dll" }, "file:wintun.dll"));
    Assert.False(UpdateEligible(31, new[] { "wintun.dll" }, "file:wintun.dll", "protocol"));
    Assert.False(UpdateEligible(31, new[] { "wintun.dll", "wintun.dll" }, "file:wintun.dll", "file:wintun.dll"));
    Assert.False(UpdateEligible(31, new[] { "other.dll" }, "file:other.dll"));
    Assert.False(UpdateEligible(31, new[] { "wintun.dll" }, "file:ArkTun.exe"));
    Assert.False(UpdateEligible(31, new string[0]));
    Assert.False(UpdateEligible(29, new[] { "wintun.dll" }, "file:wintun.dll", "protocol"));
    Assert.False(UpdateEligible(32, new[] { "wintun.dll" }, "file:wintun.dll", "protocol"));
  }

  private static Dictionary<string, object> Proof(string nonce, bool idle, string reason) {
    // The host's answer: the echoed nonce, pid 42, start ticks 5 and protocol 30, which the calls
    // below pass as the expected values.
    return new Dictionary<string, object> { { "schema", 1 }, { "nonce", nonce }, { "hostPid", 42 }, { "processStartedUtcTicks", 5L }, { "protocol", 30 }, { "capability", "deployment-lock-v1" }, { "installIdleProof", 1 }, { "allMutationsDeploymentLocked", true }, { "idle", idle }, { "reason", reason } };
  }

  [Fact]
  public void IdleProofMustAnswerTheChallengeAndAgreeWithItself() {
    // A consistent idle flag and reason pass through as the reason. A contradiction, such as idle
    // with activeCore or not idle with "idle", becomes probeFailed. A wrong nonce or start ticks
    // defers as unsupportedHost. An idle flag sent as a string rather than a bool defers as
    // proofUnavailable.
    Assert.Equal("idle", ArkTunNativeDeployment.ValidateControlledIdleProof(Proof("ab", true, "idle"), "ab", 42, 5, 30));
    Assert.Equal("runningMarker", ArkTunNativeDeployment.ValidateControlledIdleProof(Proof("ab", false, "runningMarker"), "ab", 42, 5, 30));
    Assert.Equal("probeFailed", ArkTunNativeDeployment.ValidateControlledIdleProof(Proof("ab", true, "activeCore"), "ab", 42, 5, 30));
    Assert.Equal("probeFailed", ArkTunNativeDeployment.ValidateControlledIdleProof(Proof("ab", false, "idle"), "ab", 42, 5, 30));
    Assert.Equal("unsupportedHost", Assert.Throws<Deferred>(() => ArkTunNativeDeployment.ValidateControlledIdleProof(Proof("cd", true, "idle"), "ab", 42, 5, 30)).Reason);
    Assert.Equal("unsupportedHost", Assert.Throws<Deferred>(() => ArkTunNativeDeployment.ValidateControlledIdleProof(Proof("ab", true, "idle"), "ab", 42, 6, 30)).Reason);
    var untyped = Proof("ab", true, "idle");
    untyped["idle"] = "true";
    Assert.Equal("proofUnavailable", Assert.Throws<Deferred>(() => ArkTunNativeDeployment.ValidateControlledIdleProof(untyped, "ab", 42, 5, 30)).Reason);
  }

  /// <summary>
  /// Records each call's name in order. Verified, Proof and BindFailure choose the answers, and
  /// BindIdentity records the protocol it received, e.g. "bind30".
  /// </summary>
  private sealed class Operations : ArkTunNativeDeployment.IControlledInstallUpgradeOperations {
    internal readonly List<string> Calls = new List<string>();
    internal Dictionary<string, object> Verified = Result("update", 30, new[] { "wintun.dll" }, "file:wintun.dll", "protocol");
    internal string Proof = "idle";
    internal Exception BindFailure;
    public Dictionary<string, object> VerifyDeployment() { Calls.Add("verify"); return Verified; }
    public void AssertRegistration() { Calls.Add("registration"); }
    public void BindIdentity(int installedProtocol) { Calls.Add("bind" + installedProtocol); if (BindFailure != null) throw BindFailure; }
    public string IdleProof() { Calls.Add("proof"); return Proof; }
    public void RecheckBeforeStop() { Calls.Add("recheck"); }
    public void Stop() { Calls.Add("stop"); }
    public void AssertStopped() { Calls.Add("stopped"); }
  }

  private static string Deferral(Operations operations) {
    // Returns null when the upgrade completes, otherwise the deferral reason; other exceptions
    // fail the test.
    try { ArkTunNativeDeployment.ControlledInstallUpgrade(operations, 31, new ArkTunNativeDeployment.ControlledInstallUpgradeDiagnostic()); return null; }
    catch (Deferred deferred) { return deferred.Reason; }
  }

  [Fact]
  public void ControlledUpgradeStopsOnlyAfterProofAndRecheck() {
    var upgrade = new Operations();
    Assert.Null(ArkTunNativeDeployment.ControlledInstallUpgrade(upgrade, 31, new ArkTunNativeDeployment.ControlledInstallUpgradeDiagnostic()));
    // bind30 matches the actualProtocol of the verify result. The stop comes only after the proof
    // and the recheck.
    Assert.Equal(new[] { "verify", "registration", "bind30", "proof", "recheck", "stop", "stopped" }, upgrade.Calls);
    var reuse = new Operations { Verified = Result("reuse", 31, new string[0]) };
    // A reuse result is returned as the same instance after verify alone.
    Assert.Same(reuse.Verified, ArkTunNativeDeployment.ControlledInstallUpgrade(reuse, 31, new ArkTunNativeDeployment.ControlledInstallUpgradeDiagnostic()));
    Assert.Equal(new[] { "verify" }, reuse.Calls);
    var busy = new Operations { Proof = "protectMarker" };
    // A protectMarker proof defers as activeSession without any stop. A binding failure gives
    // identityMismatch, and an install action gives untrustedDeployment.
    Assert.Equal("activeSession", Deferral(busy));
    Assert.DoesNotContain("stop", busy.Calls);
    Assert.Equal("identityMismatch", Deferral(new Operations { BindFailure = new InvalidOperationException() }));
    Assert.Equal("untrustedDeployment", Deferral(new Operations { Verified = Result("install", 0, new string[0], "protocol", "runtimePath") }));
  }

  [Fact]
  public void InterruptedMigrationIsClassifiedByWhatRemains() {
    // The cases differ only in their positional flags. Rows two and five differ only in the fifth
    // flag: true gives Retire, false gives Restore. Clearing the third flag of row two, or setting
    // the last flag of row five, gives Uncertain.
    Assert.Equal(Recovery.Uncertain, ArkTunNativeDeployment.ClassifyLegacyMigration(false, false, true, false, false, true, false));
    Assert.Equal(Recovery.Retire, ArkTunNativeDeployment.ClassifyLegacyMigration(false, true, true, true, true, true, false));
    Assert.Equal(Recovery.Uncertain, ArkTunNativeDeployment.ClassifyLegacyMigration(false, true, false, true, true, true, false));
    Assert.Equal(Recovery.Uncertain, ArkTunNativeDeployment.ClassifyLegacyMigration(false, true, true, true, false, true, true));
    Assert.Equal(Recovery.Restore, ArkTunNativeDeployment.ClassifyLegacyMigration(false, true, true, true, false, true, false));
    Assert.Equal(Recovery.Restore, ArkTunNativeDeployment.ClassifyLegacyMigration(true, false, false, false, false, true, false));
  }

  [Fact]
  public void MalformedMigrationCheckpointStopsTheInstall() {
    // Each checkpoint is wrong in one way: schema 2, an extra key, startType as a string, or
    // startType 4. Each is written over the last, so every Install sees only one, and no ArkTun
    // service is registered afterwards.
    foreach (string checkpoint in new[] {
      "{\"schema\":2,\"startType\":2,\"displayName\":\"Arknet\",\"wasRunning\":true,\"hadCurrentRegistration\":false}",
      "{\"schema\":1,\"startType\":2,\"displayName\":\"Arknet\",\"wasRunning\":true,\"hadCurrentRegistration\":false,\"extra\":1}",
      "{\"schema\":1,\"startType\":\"2\",\"displayName\":\"Arknet\",\"wasRunning\":true,\"hadCurrentRegistration\":false}",
      "{\"schema\":1,\"startType\":4,\"displayName\":\"Arknet\",\"wasRunning\":true,\"hadCurrentRegistration\":false}" }) {
      ArkTunNativeSecurity.WriteLegacyMigration(CodeDir, checkpoint);
      Assert.Equal("TUN_LEGACY_MIGRATION_INVALID", Assert.ThrowsAny<IOException>(() => Install()).Message);
    }
    Assert.Null(ServiceConfig("ArkTun"));
  }

  [Fact]
  public void InstallRefusesAWrongCodeFolderOrSidBeforeAnythingChanges() {
    // A flat folder given as the code folder, or a malformed SID, is refused before any pf folder
    // or service exists.
    Assert.Equal("TUN_UNTRUSTED_PATH", Assert.ThrowsAny<IOException>(() => ArkTunNativeDeployment.Install(Payload, WorkDir, ArkTunNativePaths.FlatCodeDir, Sid, 31)).Message);
    Assert.ThrowsAny<ArgumentException>(() => ArkTunNativeDeployment.Install(Payload, WorkDir, CodeDir, "not-a-sid", 31));
    Assert.False(Directory.Exists(Path.Combine(Root, "pf")));
    Assert.Null(ServiceConfig("ArkTun"));
  }

  /// <summary>
  /// The service and host checks always pass. MarkerExists throws when Marker is null and otherwise
  /// matches only that name.
  /// </summary>
  private sealed class Probe : ArkTunNativeDeployment.IInstallationIdleProbe {
    internal string Marker;
    public bool ServiceStoppedOrAbsent() { return true; }
    public bool HostCandidatesAbsent(string processName) { return true; }
    public bool MarkerExists(string workDir, string name) { if (Marker == null) throw new IOException("unreadable"); return name == Marker; }
  }

  [Fact]
  public void IdleCheckNamesTheFirstFailedStageAndReason() {
    var diagnostic = new ArkTunNativeDeployment.InstallationIdleDiagnostic();
    // With arknet.running present, the result is runningMarker at stage markerRunning, with the
    // marker named.
    Assert.False(ArkTunNativeDeployment.InstallationIdle(WorkDir, new Probe { Marker = "arknet.running" }, diagnostic));
    Assert.Equal(Reason.runningMarker.ToString(), diagnostic.Details()["idleReason"]);
    Assert.Equal("markerRunning", diagnostic.Details()["idleStage"]);
    Assert.Equal("arknet.running", diagnostic.Details()["idleMarker"]);
    diagnostic = new ArkTunNativeDeployment.InstallationIdleDiagnostic();
    // When every marker check throws, the result is probeFailed at markerHostLock, the first
    // marker stage reached.
    Assert.False(ArkTunNativeDeployment.InstallationIdle(WorkDir, new Probe(), diagnostic));
    Assert.Equal("probeFailed", diagnostic.Details()["idleReason"]);
    Assert.Equal("markerHostLock", diagnostic.Details()["idleStage"]);
    // The reused diagnostic now reports idle, since "none" matches no marker.
    Assert.True(ArkTunNativeDeployment.InstallationIdle(WorkDir, new Probe { Marker = "none" }, diagnostic));
    Assert.Equal("idle", diagnostic.Details()["idleReason"]);
    diagnostic.ControlledUpgrade = new ArkTunNativeDeployment.ControlledInstallUpgradeDiagnostic();
    diagnostic.Preflight = new ArkTunNativeDeployment.ControlledInstallUpgradeDiagnostic();
    // A preflight completed with false makes the reported upgrade reason notRequired.
    diagnostic.Preflight.Complete(false);
    Assert.Equal("notRequired", diagnostic.Details()["controlledUpgradeReason"]);
  }
}
