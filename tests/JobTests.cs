/*
 * Runs each installer job through its public call and checks the effects it leaves: first install,
 * reuse, update, deferral during an active session, migration from the legacy and flat layouts,
 * recovery of an interrupted migration, stopping, uninstalling and state-file ACLs. Service
 * registrations are read as text from ServiceConfig, through keys such as start=, account= and
 * path=. Comparing ServicePid before and after shows whether a service was restarted.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Xunit;

// One test a job, through the public call the installer makes, on the stand-ins.
public class JobTests : Sandbox {
  [Fact]
  public void FreshInstallPublishesRegistersAndStarts() {
    Assert.Equal("install", Install());
    foreach (string file in new[] { "ArkTun.exe", "wintun.dll", "trusted-files.json" }) Assert.True(File.Exists(Path.Combine(CodeDir, file)), file);
    Assert.Contains("start=2\naccount=LocalSystem", ServiceConfig("ArkTun"));
    Assert.Contains("path=\"" + Path.Combine(CodeDir, "ArkTun.exe") + "\"", ServiceConfig("ArkTun"));
    Assert.True(Running("ArkTun"));
  }

  [Fact]
  public void ReinstallOfTheSamePayloadReusesTheRunningService() {
    Install();
    string pid = ServicePid("ArkTun");
    DateTime written = File.GetLastWriteTimeUtc(Path.Combine(CodeDir, "trusted-files.json"));
    Assert.Equal("reuse", Install());
    Assert.Equal(pid, ServicePid("ArkTun"));
    Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(CodeDir, "trusted-files.json")));
  }

  [Fact]
  public void ChangedPayloadUpgradesARunningIdleService() {
    Install();
    string pid = ServicePid("ArkTun");
    File.WriteAllText(Path.Combine(Payload, "wintun.dll"), "wintun 2");
    Assert.Equal("update", Install());
    Assert.Equal("wintun 2", File.ReadAllText(Path.Combine(CodeDir, "wintun.dll")));
    Assert.True(Running("ArkTun"));
    Assert.NotEqual(pid, ServicePid("ArkTun"));
  }

  [Fact]
  public void ActiveSessionDefersTheInstallAndLeavesTheServiceRunning() {
    Install();
    string pid = ServicePid("ArkTun");
    File.WriteAllText(Path.Combine(WorkDir, "arknet.running"), "");
    File.WriteAllText(Path.Combine(Payload, "wintun.dll"), "wintun 2");
    // Console output is captured so the single diagnostic line can be checked. The finally block
    // restores the console even if the assertion fails.
    TextWriter console = Console.Out;
    var output = new StringWriter();
    Console.SetOut(output);
    try { Assert.Equal("TUN_INSTALL_PREPARATION_BUSY", Assert.ThrowsAny<IOException>(() => Install()).Message); }
    finally { Console.SetOut(console); }
    // Splitting on '\n' and dropping empty entries keeps a trailing newline from counting as a
    // second line.
    string[] lines = output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    Assert.Single(lines);
    Assert.StartsWith("ARK_TUN_INSTALL_IDLE|", lines[0]);
    Assert.Contains("\"controlledUpgradeReason\":\"activeSession\",\"controlledUpgradeStage\":\"hostIdleProof\"", lines[0]);
    Assert.Equal(pid, ServicePid("ArkTun"));
    Assert.Equal("wintun 1", File.ReadAllText(Path.Combine(CodeDir, "wintun.dll")));
  }

  [Fact]
  public void RunningLegacyServiceIsMigrated() {
    // Migrating the running legacy ArknetTun removes its registration, its code folder and the
    // parent of its work folder. It leaves ArkTun automatic and running, and clears the
    // checkpoint.
    Deployed("ArknetTun", ArkTunNativePaths.LegacyCodeDir, "ArknetTun.exe", ArkTunNativePaths.LegacyWorkDir, 30, 2, "Arknet Tunnel", true);
    Assert.Equal("install", Install());
    Assert.Null(ServiceConfig("ArknetTun"));
    Assert.Contains("start=2\n", ServiceConfig("ArkTun"));
    Assert.True(Running("ArkTun"));
    Assert.Null(ArkTunNativeSecurity.ReadLegacyMigration(CodeDir));
    Assert.False(Directory.Exists(ArkTunNativePaths.LegacyCodeDir));
    Assert.False(Directory.Exists(Path.GetDirectoryName(ArkTunNativePaths.LegacyWorkDir)));
  }

  [Fact]
  public void ServiceInTheFlatLayoutIsMovedToTheCodeFolder() {
    string flat = ArkTunNativePaths.FlatCodeDir;
    Deployed("ArkTun", flat, "ArkTun.exe", WorkDir, 31, 2, "ArkTun", false);
    Assert.Equal("install", Install());
    Assert.Contains("start=2\n", ServiceConfig("ArkTun"));
    Assert.Contains("path=\"" + Path.Combine(CodeDir, "ArkTun.exe") + "\"", ServiceConfig("ArkTun"));
    Assert.True(Running("ArkTun"));
    Assert.False(File.Exists(Path.Combine(flat, "ArkTun.exe")));
    Assert.False(File.Exists(Path.Combine(flat, "trusted-files.json")));
    Assert.Null(ArkTunNativeSecurity.ReadFlatMigration(CodeDir));
  }

  [Fact]
  public void InterruptedLegacyMigrationIsRecoveredOnTheNextInstall() {
    // The run stopped after deploying the new service (still manual) and disabling the legacy one.
    Install();
    ArkTunNativeDeployment.StopService("ArkTun");
    // Writing the service file in Scm directly sets ArkTun to start=3 (manual), as the interrupted
    // run left it.
    File.WriteAllText(Path.Combine(Scm, "ArkTun.service"), ServiceConfig("ArkTun").Replace("start=2", "start=3"));
    Deployed("ArknetTun", ArkTunNativePaths.LegacyCodeDir, "ArknetTun.exe", ArkTunNativePaths.LegacyWorkDir, 30, 4, "ArknetTun", false);
    ArkTunNativeSecurity.WriteLegacyMigration(CodeDir, "{\"schema\":1,\"startType\":2,\"displayName\":\"Arknet Tunnel\",\"wasRunning\":true,\"hadCurrentRegistration\":false}");
    // The payload is unchanged, so the result is "reuse", yet the checkpoint still drives the
    // migration to its end: the legacy registration is gone, ArkTun is automatic again and the
    // checkpoint is cleared.
    Assert.Equal("reuse", Install());
    Assert.Null(ServiceConfig("ArknetTun"));
    Assert.Contains("start=2\n", ServiceConfig("ArkTun"));
    Assert.Null(ArkTunNativeSecurity.ReadLegacyMigration(CodeDir));
  }

  [Fact]
  public void StopForUninstallStopsBothServicesAndKeepsThem() {
    Install();
    Deployed("ArknetTun", ArkTunNativePaths.LegacyCodeDir, "ArknetTun.exe", ArkTunNativePaths.LegacyWorkDir, 30, 2, "Arknet Tunnel", true);
    ArkTunNativeDeployment.StopServiceForUninstall();
    Assert.False(Running("ArkTun"));
    Assert.False(Running("ArknetTun"));
    Assert.NotNull(ServiceConfig("ArkTun"));
    Assert.NotNull(ServiceConfig("ArknetTun"));
  }

  [Fact]
  public void PrepareStateFileProtectsAStateFileAndRefusesOthers() {
    Install();
    string state = Path.Combine(CodeDir, "state"), file = Path.Combine(state, "settings.json"), outside = Path.Combine(CodeDir, "settings.json"), link = Path.Combine(state, "link.json");
    File.WriteAllText(file, "{}");
    File.WriteAllText(outside, "{}");
    ArkTunNativeDeployment.PrepareStateFile(file, CodeDir, Sid);
    var descriptor = new RawSecurityDescriptor(Descriptor(file), 0);
    Assert.Equal("S-1-5-32-544", descriptor.Owner.Value);
    Assert.True((descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0);
    Assert.Equal(3, descriptor.DiscretionaryAcl.Count);
    foreach (CommonAce ace in descriptor.DiscretionaryAcl)
      Assert.Equal(ace.SecurityIdentifier.Value == Sid ? (int)FileSystemRights.ReadAndExecute : (int)FileSystemRights.FullControl, ace.AccessMask);
    Assert.Equal("TUN_STATE_FILE_MISSING", Assert.ThrowsAny<IOException>(() => ArkTunNativeDeployment.PrepareStateFile(Path.Combine(state, "missing.json"), CodeDir, Sid)).Message);
    Assert.ThrowsAny<IOException>(() => ArkTunNativeDeployment.PrepareStateFile(outside, CodeDir, Sid));
    Assert.Null(Descriptor(outside));
    // Recreating the file drops the descriptor set above, so the null check after the link attempt
    // shows the target was not touched.
    File.Delete(file);
    File.WriteAllText(file, "{}");
    Assert.Equal(0, symlink(file, link));
    Assert.Equal("TUN_REPARSE_POINT", Assert.ThrowsAny<IOException>(() => ArkTunNativeDeployment.PrepareStateFile(link, CodeDir, Sid)).Message);
    Assert.Null(Descriptor(file));
    Assert.ThrowsAny<ArgumentException>(() => ArkTunNativeDeployment.PrepareStateFile(file, CodeDir, "not-a-sid"));
  }

  [Fact]
  public void ManualUninstallRemovesServicesAndCodeAndKeepsTheWorkFolder() {
    Install();
    Deployed("ArknetTun", ArkTunNativePaths.LegacyCodeDir, "ArknetTun.exe", ArkTunNativePaths.LegacyWorkDir, 30, 2, "Arknet Tunnel", true);
    ArkTunNativeDeployment.Uninstall(WorkDir, CodeDir);
    Assert.Null(ServiceConfig("ArkTun"));
    Assert.Null(ServiceConfig("ArknetTun"));
    foreach (string file in new[] { Path.Combine(CodeDir, "ArkTun.exe"), Path.Combine(CodeDir, "trusted-files.json"), Path.Combine(ArkTunNativePaths.LegacyCodeDir, "ArknetTun.exe"), Path.Combine(ArkTunNativePaths.LegacyCodeDir, "wintun.dll") })
      Assert.False(File.Exists(file), file);
    Assert.True(Directory.Exists(WorkDir));
  }

  [Fact]
  public void AutomaticUninstallAlsoRemovesWorkFoldersAndUpdateCaches() {
    Install();
    string caches = Path.Combine(Root, "caches"), userCache = Path.Combine(caches, Sid);
    Directory.CreateDirectory(userCache);
    File.WriteAllText(Path.Combine(userCache, "update.bin"), "");
    Directory.CreateDirectory(ArkTunNativePaths.LegacyWorkDir);
    ArkTunNativeDeployment.Uninstall(WorkDir, CodeDir, caches, Sid);
    Assert.Null(ServiceConfig("ArkTun"));
    Assert.False(Directory.Exists(CodeDir));
    Assert.False(Directory.Exists(WorkDir));
    Assert.False(Directory.Exists(ArkTunNativePaths.LegacyWorkDir));
    Assert.False(Directory.Exists(caches));
  }

  [Fact]
  public void UninstallTrustsTheFlatFolderAndRefusesAnyOtherServicePath() {
    Deployed("ArkTun", ArkTunNativePaths.FlatCodeDir, "ArkTun.exe", WorkDir, 31, 2, "ArkTun", false);
    Deployed("ArknetTun", Path.Combine(Root, "elsewhere"), "ArknetTun.exe", ArkTunNativePaths.LegacyWorkDir, 30, 2, "ArknetTun", true);
    ArkTunNativeDeployment.StartRegisteredService("ArkTun");
    Assert.Equal("TUN_UNTRUSTED_SERVICE_PATH", Assert.ThrowsAny<IOException>(() => ArkTunNativeDeployment.Uninstall(WorkDir, CodeDir)).Message);
    Assert.True(Running("ArkTun"));
    Assert.True(Running("ArknetTun"));
    ArkTunNativeDeployment.StopService("ArknetTun");
    File.Delete(Path.Combine(Scm, "ArknetTun.service"));
    ArkTunNativeDeployment.Uninstall(WorkDir, CodeDir);
    Assert.Null(ServiceConfig("ArkTun"));
    Assert.False(File.Exists(Path.Combine(ArkTunNativePaths.FlatCodeDir, "ArkTun.exe")));
  }
}
