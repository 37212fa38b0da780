/*
 * Collects diagnostics and native operations for checking that an installation is idle and for
 * upgrading or replacing a running tunnel service. Idle probes look at service state, same-named
 * processes, shell candidates and marker files, and each step is timed and reported through a
 * diagnostic that prints one JSON line. The controlled-upgrade path binds the service and its
 * single host child process by handle, demands an idle proof, rechecks everything, then stops the
 * service and confirms the processes exited. The legacy-service replacement writes a checkpoint
 * before disabling the legacy service, so Restore can undo the change and Retire can finish it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
    internal sealed partial class InstallationIdleDiagnostic {
        /// <summary>
        /// Per-stage elapsed milliseconds, written in Check's finally block, so a stage that throws
        /// still has a duration.
        /// </summary>
        private readonly Dictionary<string, long> durations = new Dictionary<string, long>();
        /// <summary>
        /// Every idle stage starts as "notExecuted", so Details shows which stages ran before the
        /// first failure.
        /// </summary>
        internal static readonly string[] Stages = new[] {"serviceState", "nativeHostCandidates", "legacyShellCandidates", "markerHostLock", "markerHostPid", "markerHostOwnerPid", "markerHostProtect", "markerRunning", "markerHostCommand"};
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        /// <summary>
        /// Until Block or Complete runs, the report shows probeFailed at stage deploymentLock.
        /// </summary>
        private InstallationIdleReason reason = InstallationIdleReason.probeFailed; private string stage = "deploymentLock";
        internal InstallationIdleDiagnostic() { foreach (var item in Stages) statuses[item] = "notExecuted"; }
        internal void Block(InstallationIdleReason value, string failedStage, string markerName) { observed=true; reason=value; stage=failedStage; marker=markerName; }
        /// <summary>
        /// Runs one probe and records its status and time. A false result blocks with the caller's
        /// reason, while any exception blocks with probeFailed, so a marker probe that throws for a
        /// reason other than not-found is reported as a probe failure rather than as the marker.
        /// </summary>
        internal bool Check(string name, InstallationIdleReason blockedReason, string markerName, Func<bool> probe) { observed=true; var timer=Stopwatch.StartNew(); try { if (!probe()) { statuses[name]="failed"; Block(blockedReason,name,markerName); return false; } statuses[name]="success"; return true; } catch (Exception) { statuses[name]="failed"; Block(InstallationIdleReason.probeFailed,name,markerName); return false; } finally { durations[name]=timer.ElapsedMilliseconds; } }
        /// <summary>
        /// Clears the marker so Details omits idleMarker after a successful check.
        /// </summary>
        internal void Complete() { reason = InstallationIdleReason.idle; stage="completed"; marker=null; }
        /// <summary>
        /// Idle fields appear only once a check or block has happened. Controlled-upgrade and
        /// preflight entries are merged afterwards, so a key they share overwrites an earlier one.
        /// The stage dictionaries are copied, so later probes do not change a returned snapshot.
        /// </summary>
        internal Dictionary<string,object> Details() { var details=new Dictionary<string,object>(); if(observed) { details=new Dictionary<string,object>{{"idleReason",reason.ToString()},{"idleStage",stage},{"idleParentStage","installationIdleCheck"},{"idleDurationScope","leaf"},{"idleStageDurationsMs",new Dictionary<string,long>(durations)},{"idleStageStatuses",new Dictionary<string,string>(statuses)}}; if(marker!=null) details["idleMarker"]=marker; } if(ControlledUpgrade!=null) foreach(KeyValuePair<string,object> pair in ControlledUpgrade.Details()) details[pair.Key]=pair.Value; if(Preflight!=null) foreach(KeyValuePair<string,object> pair in Preflight.Details()) details[pair.Key]=pair.Value; if(OrphanedCommand!=null) details["orphanedCommand"]=OrphanedCommand.Details(); if(auxiliaryDiagnostic!=null) details["ownedAuxiliaries"]=auxiliaryDiagnostic.Details(); details["shellInspectionHistory"]=ArkTunNativeDeployment.ShellInspectionHistory(); return details; }
        /// <summary>
        /// Prints a single line of the form ARK_TUN_INSTALL_IDLE|{"schema":1,"details":...}.
        /// Serialization or output errors are swallowed so reporting never breaks the caller.
        /// </summary>
        internal void Write() { try { Console.WriteLine("ARK_TUN_INSTALL_IDLE|"+new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"schema",1},{"details",Details()}})); } catch(Exception) { } }
    }
    /// <summary>
    /// The parent stage label is passed on to auxiliary-process and shell inspection, so excluded
    /// helpers are attributed to the idle check or to the controlled upgrade.
    /// </summary>
    private sealed class NativeInstallationIdleProbe : IInstallationIdleProbe {
        private readonly string auxiliaryParentStage;
        internal NativeInstallationIdleProbe() : this("installationIdleCheck") { }
        internal NativeInstallationIdleProbe(string parentStage) { auxiliaryParentStage=parentStage; }
        /// <summary>
        /// Both the current and the legacy service must be stopped or not installed.
        /// </summary>
        public bool ServiceStoppedOrAbsent() { return ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(ServiceName) && ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(LegacyServiceName); }
        /// <summary>
        /// PowerShell names go to shell inspection instead of a plain name match. For other names,
        /// any process with that name other than this one fails the probe, except owned read-only
        /// auxiliaries of the current service name. Every Process object is disposed, including on
        /// the early return.
        /// </summary>
        public bool HostCandidatesAbsent(string processName) { if (processName=="powershell" || processName=="pwsh") return ShellCandidatesExcluded(); int currentId; using (var current=Process.GetCurrentProcess()) currentId=current.Id; var matches=Process.GetProcessesByName(processName); try { foreach (var process in matches) if (process.Id!=currentId && !(processName==ServiceName && ArkTunNativeDeployment.IsOwnedReadOnlyAuxiliary(process.Id,auxiliaryParentStage))) return false; } finally { foreach (var process in matches) process.Dispose(); } return true; }
        internal bool ShellCandidatesExcluded() { return ArkTunNativeDeployment.ObserveInstallationShells(new NativeInstallationShellInspector(), auxiliaryParentStage).SafeToContinue; }
        /// <summary>
        /// Reparse points are rejected before probing. GetAttributes succeeds for a file or a
        /// directory, so either counts as present, and only not-found errors mean absent. Other I/O
        /// or access errors propagate.
        /// </summary>
        public bool MarkerExists(string workDir, string name) { string path=Path.Combine(workDir,name); ArkTunNativeSecurity.AssertNoReparse(path); try { File.GetAttributes(path); return true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } }
    }
    /// <summary>
    /// With a flat relocation, Stop only asserts that the service is already stopped, and
    /// registration goes through the relocation instead of the normal service registration.
    /// </summary>
    private sealed class NativeInstallOperations : IInstallOperations { private readonly NativeFlatServiceRelocation relocation; internal NativeInstallOperations(NativeFlatServiceRelocation relocation=null){this.relocation=relocation;}
        public Dictionary<string,object> Verify(string codeDir,string workDir,string userSid,int protocol,Dictionary<string,string> expected) { return ArkTunNativeSecurity.Verify(codeDir,workDir,userSid,protocol,expected); }
        public void RecordVerified(string codeDir,string workDir,string userSid,int protocol,Dictionary<string,string> expected,Dictionary<string,object> verifiedResult) { ArkTunNativeSecurity.MarkVerifiedManifest(codeDir,workDir,userSid,protocol,expected,verifiedResult); }
        public void Stop() { if (relocation==null) StopService(); else relocation.AssertStopped(); }
        public void BeginDeployment(string codeDir) { ArkTunNativeSecurity.BeginDeployment(codeDir); }
        public void Start() { StartVerifiedService(); }
        public void PublishFile(string source,string destination) { Publish(source,destination); }
        public void DeleteFile(string codeDir,string path) { DeleteCodeFile(codeDir,path); }
        public void CodeRootAcl(string path) { ArkTunNativeSecurity.SetCodeRootAcl(path); }
        public void RuntimeAcl(string path,string sid) { ArkTunNativeSecurity.SetRuntimeAcl(path,sid); }
        public void StateAcl(string path,string sid) { ArkTunNativeSecurity.SetStateAcl(path,sid); }
        public void DeleteTransient(string root,string path) { ArkTunRuntimeIO.Delete(root,path); }
        public void Register(string codeDir) { if(relocation==null) RegisterService(codeDir); else relocation.Register(codeDir); }
    }
    /// <summary>
    /// Carries the deployment action, the verification result and the post-verification time, under
    /// a fixed message code.
    /// </summary>
    public sealed class PostVerificationException : IOException {
        public readonly string DeploymentAction;
        public readonly Dictionary<string,object> Verification;
        public readonly long PostVerificationDurationMs;
        public PostVerificationException(string action,Dictionary<string,object> verification,long durationMs) : base("TUN_DEPLOYMENT_POSTVERIFY_FAILED") { DeploymentAction=action; Verification=verification; PostVerificationDurationMs=durationMs; }
    }
    /// <summary>
    /// Signals that an upgrade or preparation step must be postponed. Reason is the short code
    /// shown in diagnostics, while the message stays constant.
    /// </summary>
    internal sealed class ControlledUpgradeDeferredException : IOException {
        internal readonly string Reason;
        internal ControlledUpgradeDeferredException(string reason) : base("TUN_INSTALL_PREPARATION_BUSY") { Reason=reason; }
    }
    internal sealed class ControlledInstallUpgradeDiagnostic {
        private readonly Dictionary<string,long> durations=new Dictionary<string,long>();
        private readonly Dictionary<string,string> statuses=new Dictionary<string,string>();
        /// <summary>
        /// Stage order for a controlled upgrade. Stages[0] is also the source of
        /// VerificationDurationMs.
        /// </summary>
        internal static readonly string[] Stages=new[]{"trustedDeployment","serviceRegistration","serviceIdentity","hostIdleProof","preStopRecheck","serviceStop","postStopRecheck"};
        private string reason="probeFailed";
        private string stage="trustedDeployment";
        internal ControlledInstallUpgradeDiagnostic(){foreach(string item in Stages)statuses[item]="notExecuted";}
        /// <summary>
        /// Marks the stage as current before running it, so Details names the last stage attempted.
        /// A deferred exception keeps its own reason. Any other exception is replaced by a deferred
        /// one with the stage's failure code, and the original exception is not kept. Running a
        /// stage twice overwrites its status and duration.
        /// </summary>
        internal T Run<T>(string name,string failure,Func<T> operation){stage=name;Stopwatch timer=Stopwatch.StartNew();try{T value=operation();statuses[name]="success";return value;}catch(ControlledUpgradeDeferredException deferred){statuses[name]="failed";reason=deferred.Reason;throw;}catch(Exception){statuses[name]="failed";reason=failure;throw new ControlledUpgradeDeferredException(failure);}finally{durations[name]=timer.ElapsedMilliseconds;}}
        internal void Run(string name,string failure,Action operation){Run<int>(name,failure,delegate{operation();return 0;});}
        /// <summary>
        /// "notRequired" records that no controlled upgrade was needed, and "completed" that one
        /// finished.
        /// </summary>
        internal void Complete(bool required){reason=required?"completed":"notRequired";stage="completed";}
        /// <summary>
        /// Zero if the first stage never ran. Long durations are clamped to int.MaxValue rather
        /// than overflowing.
        /// </summary>
        internal int VerificationDurationMs{get{long value;return durations.TryGetValue(Stages[0],out value)?(int)Math.Min(value,int.MaxValue):0;}}
        internal Dictionary<string,object> Details(){return new Dictionary<string,object>{{"controlledUpgradeAttempted",true},{"controlledUpgradeReason",reason},{"controlledUpgradeStage",stage},{"controlledUpgradeStageDurationsMs",new Dictionary<string,long>(durations)},{"controlledUpgradeStageStatuses",new Dictionary<string,string>(statuses)}};}
    }
    /// <summary>
    /// Holds an open process handle for the whole upgrade, so waits and liveness checks refer to
    /// the process that was identified, not to a later process that reuses its id.
    /// </summary>
    private sealed class ControlledProcess : IDisposable {
        internal readonly int Id; internal readonly int ParentId; internal readonly long CreationTicks; private readonly IntPtr handle;
        /// <summary>
        /// Accepts the process only if its image path matches the expected executable
        /// (case-insensitive, after Full), its creation time can be read, the queried basic
        /// information reports the same id, and AssertSystemToken passes. The parent id cast is
        /// checked, so an out-of-range value throws. The handle is closed on any failure before the
        /// exception is rethrown.
        /// </summary>
        internal ControlledProcess(int id,string expectedImage){Id=id;handle=OpenProcess(0x00100000u|0x00000400u,false,id);if(handle==IntPtr.Zero)throw NativeError();try{StringBuilder image=new StringBuilder(32768);uint size=(uint)image.Capacity;if(!QueryFullProcessImageName(handle,0,image,ref size)||!string.Equals(Full(image.ToString()),Full(expectedImage),StringComparison.OrdinalIgnoreCase))throw new ControlledUpgradeDeferredException("identityMismatch");long created,exitTime,kernel,user;if(!GetProcessTimes(handle,out created,out exitTime,out kernel,out user))throw NativeError();CreationTicks=DateTime.FromFileTimeUtc(created).Ticks;ControlledProcessBasic basic;uint returned;if(NtQueryInformationProcess(handle,0,out basic,(uint)Marshal.SizeOf(typeof(ControlledProcessBasic)),out returned)!=0||basic.ProcessId.ToInt64()!=id)throw new ControlledUpgradeDeferredException("identityMismatch");ParentId=checked((int)basic.ParentId.ToInt64());AssertSystemToken(handle);AssertAlive();}catch{CloseHandle(handle);throw;}}
        /// <summary>
        /// A zero-timeout wait that times out means the process is still running. A signaled or
        /// failed wait counts as serviceChanged.
        /// </summary>
        internal void AssertAlive(){if(WaitForSingleObject(handle,0)!=0x00000102)throw new ControlledUpgradeDeferredException("serviceChanged");}
        /// <summary>
        /// Waits at most 5000 ms, and only an exited (signaled) result passes.
        /// </summary>
        internal void WaitExited(){if(WaitForSingleObject(handle,5000)!=0)throw new ControlledUpgradeDeferredException("postStopBusy");}
        public void Dispose(){CloseHandle(handle);}
    }
    private sealed class NativeControlledInstallUpgradeOperations : IControlledInstallUpgradeOperations, IDisposable {
        private readonly string workDir,codeDir,userSid,serviceName,serviceExe;
        private readonly int protocol;private readonly Action beforeStop;private int deployedProtocol;private string verifiedWorkDir;private readonly Dictionary<string,string> expected;
        private ControlledProcess serviceProcess,hostProcess;
        internal NativeControlledInstallUpgradeOperations(string work,string code,string sid,int version,Dictionary<string,string> hashes,string targetService=null,string targetExe=null,Action beforeStop=null){workDir=work;codeDir=code;userSid=sid;protocol=version;expected=hashes;serviceName=targetService ?? ServiceName;serviceExe=targetExe ?? ServiceExe;this.beforeStop=beforeStop;}
        /// <summary>
        /// The first call picks a work directory and later calls verify only that one, so the
        /// pre-stop recheck checks the same runtime that passed first.
        /// </summary>
        public Dictionary<string,object> VerifyDeployment(){
            if(verifiedWorkDir!=null)return ArkTunNativeSecurity.Verify(codeDir,verifiedWorkDir,userSid,protocol,expected);
            Dictionary<string,object> primary=ArkTunNativeSecurity.Verify(codeDir,workDir,userSid,protocol,expected);
            string legacyWork=ArkTunNativePaths.LegacyWorkDir;
            // The legacy work directory is used only when the primary result needs runtime
            // migration and the legacy result is an eligible "update". Otherwise the primary
            // directory wins.
            if(legacyWork!=null&&NeedsRuntimeMigration(primary)){
                Dictionary<string,object> legacy=ArkTunNativeSecurity.Verify(codeDir,legacyWork,userSid,protocol,expected);
                if(Equals(ResultValue(legacy,"action"),"update")&&ControlledDeploymentEligible(legacy,protocol)){verifiedWorkDir=legacyWork;return legacy;}
            }
            verifiedWorkDir=workDir;
            return primary;
        }
        public void AssertRegistration() { ArkTunNativeDeployment.AssertServiceRegistration(codeDir,serviceName,serviceExe); }
        /// <summary>
        /// The installed protocol must lie between 30 and the target protocol. With a target of 34,
        /// a value of 29 or 35 is deferred as unsupportedHost. Other same-named processes, apart
        /// from this one, the service and owned auxiliaries, must each be a child of the service
        /// created no earlier than it, and there may be only one. A second match gives
        /// identityMismatch, and none gives proofUnavailable.
        /// </summary>
        public void BindIdentity(int installedProtocol) { if(installedProtocol<30 || installedProtocol>protocol) throw new ControlledUpgradeDeferredException("unsupportedHost"); deployedProtocol=installedProtocol; serviceProcess=new ControlledProcess(ControlledServicePid(serviceName),Path.Combine(codeDir,serviceExe)); int currentId; using(Process current=Process.GetCurrentProcess()) currentId=current.Id; var matches=Process.GetProcessesByName(serviceName); try { foreach(Process process in matches) { if(process.Id==currentId || process.Id==serviceProcess.Id || (serviceName==ServiceName && IsOwnedReadOnlyAuxiliary(process.Id,"installationControlledUpgrade"))) continue; var candidate=new ControlledProcess(process.Id,Path.Combine(codeDir,serviceExe)); if(candidate.ParentId!=serviceProcess.Id || candidate.CreationTicks<serviceProcess.CreationTicks || hostProcess!=null) { candidate.Dispose(); throw new ControlledUpgradeDeferredException("identityMismatch"); } hostProcess=candidate; } } finally { foreach(Process process in matches) process.Dispose(); } if(hostProcess==null) throw new ControlledUpgradeDeferredException("proofUnavailable"); }
        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters.
        /// </summary>
        private static string Nonce(){ byte[] data=new byte[32]; using(RandomNumberGenerator random=RandomNumberGenerator.Create()) random.GetBytes(data); return BitConverter.ToString(data).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// Liveness is checked both before and after the exchange, so the proof can be tied to the
        /// same two bound processes.
        /// </summary>
        public string IdleProof() { serviceProcess.AssertAlive(); hostProcess.AssertAlive(); string proof=ExchangeControlledIdleProof(hostProcess.Id,hostProcess.CreationTicks,deployedProtocol,Nonce()); serviceProcess.AssertAlive(); hostProcess.AssertAlive(); return proof; }
        /// <summary>
        /// Before stopping, repeats deployment verification, checks registration and liveness, and
        /// checks that the service id is unchanged. The peer service must be stopped with no host
        /// processes, and shell candidates must be excluded. The four markers are checked in the
        /// verified directory and, if it differs, in the primary one. host.owner.pid maps to
        /// ownerPresent, host.command to pendingCommand, and the rest to activeSession.
        /// </summary>
        public void RecheckBeforeStop() { AssertControlledUpgradeRecheck(VerifyDeployment(),protocol,deployedProtocol); AssertRegistration(); serviceProcess.AssertAlive(); hostProcess.AssertAlive(); if(ControlledServicePid(serviceName)!=serviceProcess.Id) throw new ControlledUpgradeDeferredException("serviceChanged"); var probe=new NativeInstallationIdleProbe("installationControlledUpgrade"); string peerService=serviceName==ServiceName?LegacyServiceName:ServiceName; if(!ServiceIsStoppedOrAbsent(peerService) || !probe.HostCandidatesAbsent(peerService)) throw new ControlledUpgradeDeferredException("serviceChanged"); if(!InstallationShellCandidatesExcluded(probe)) throw new ControlledUpgradeDeferredException("pendingCommand"); foreach(string marker in new[]{"host.owner.pid","host.protect","arknet.running","host.command"}){ if(probe.MarkerExists(verifiedWorkDir,marker) || (verifiedWorkDir!=workDir && probe.MarkerExists(workDir,marker))) throw new ControlledUpgradeDeferredException(marker=="host.owner.pid"?"ownerPresent":marker=="host.command"?"pendingCommand":"activeSession"); }
                // A fresh idle proof is required last, and any answer other than "idle" is turned
                // into a reason code.
                string proof=IdleProof(); if(proof!="idle") throw new ControlledUpgradeDeferredException(ControlledProofReason(proof)); }
        /// <summary>
        /// The callback runs before the stop request. Legacy replacement uses it to write its
        /// checkpoint and disable the legacy service first.
        /// </summary>
        public void Stop() { if (beforeStop != null) beforeStop(); StopService(serviceName); }
        /// <summary>
        /// After both processes exit, orphaned commands are cleared in the verified directory, and
        /// then both directories must report idle. Otherwise the result is postStopBusy.
        /// </summary>
        public void AssertStopped() { serviceProcess.WaitExited(); hostProcess.WaitExited(); var probe=new NativeInstallationIdleProbe(); ClearOrphanedCommandUnderDeploymentLock(verifiedWorkDir,probe,new OrphanedCommandDiagnostic()); if(!InstallationIdle(verifiedWorkDir,probe) || (verifiedWorkDir!=workDir && !InstallationIdle(workDir,probe))) throw new ControlledUpgradeDeferredException("postStopBusy"); }
        /// <summary>
        /// Either handle may be missing if BindIdentity never ran or failed partway through.
        /// </summary>
        public void Dispose() { if(hostProcess!=null) hostProcess.Dispose(); if(serviceProcess!=null) serviceProcess.Dispose(); }
    }
    private sealed class LegacyMigrationCheckpoint {
        internal readonly uint StartType; internal readonly string DisplayName; internal readonly bool WasRunning; internal readonly bool HadCurrentRegistration;
        internal LegacyMigrationCheckpoint(uint startType,string displayName,bool wasRunning,bool hadCurrentRegistration) {
            // Valid start types are 2 to 4. The display name must be non-blank, at most 256
            // characters and contain no NUL. A disabled service (4) cannot have been running.
            if(startType<2 || startType>4 || string.IsNullOrWhiteSpace(displayName) || displayName.Length>256 || displayName.IndexOf('\0')>=0 || (startType==4 && wasRunning)) throw new IOException("TUN_LEGACY_MIGRATION_INVALID");
            StartType=startType; DisplayName=displayName; WasRunning=wasRunning; HadCurrentRegistration=hadCurrentRegistration;
        }
        /// <summary>
        /// Tight size and depth limits, since the checkpoint is a single flat object.
        /// </summary>
        private static JavaScriptSerializer Serializer(){return new JavaScriptSerializer{MaxJsonLength=4096,RecursionLimit=4};}
        internal void Write(string codeDir){ArkTunNativeSecurity.WriteLegacyMigration(codeDir,Serializer().Serialize(new Dictionary<string,object>{{"schema",1},{"startType",StartType},{"displayName",DisplayName},{"wasRunning",WasRunning},{"hadCurrentRegistration",HadCurrentRegistration}}));}
        /// <summary>
        /// Returns null when no checkpoint exists. The object must have exactly the five keys with
        /// the expected types and schema 1. A negative startType wraps to a large uint when cast,
        /// for example -1 becomes 4294967295, which the constructor then rejects.
        /// </summary>
        internal static LegacyMigrationCheckpoint Read(string codeDir){string text=ArkTunNativeSecurity.ReadLegacyMigration(codeDir);if(text==null)return null;Dictionary<string,object> data=Serializer().DeserializeObject(text) as Dictionary<string,object>;if(data==null || data.Count!=5 || !Equals(ResultValue(data,"schema"),1) || !(ResultValue(data,"startType") is int) || !(ResultValue(data,"displayName") is string) || !(ResultValue(data,"wasRunning") is bool) || !(ResultValue(data,"hadCurrentRegistration") is bool)) throw new IOException("TUN_LEGACY_MIGRATION_INVALID");return new LegacyMigrationCheckpoint((uint)(int)data["startType"],(string)data["displayName"],(bool)data["wasRunning"],(bool)data["hadCurrentRegistration"]);}
    }
    private sealed class NativeLegacyServiceReplacement : ILegacyServiceReplacement {
        private readonly string workDir,codeDir,legacyCodeDir,userSid;
        private readonly int protocol;
        private readonly DeploymentTimings timings;
        private readonly InstallationIdleDiagnostic idleDiagnostic;
        /// <summary>
        /// Flags that Restore reads to decide which changes to undo. checkpointWritten gates all of
        /// Restore.
        /// </summary>
        private bool wasRunning,hadCurrentRegistration,legacyChanged,rollbackArmed,checkpointWritten,preparationComplete;
        private uint startType;
        private string displayName;
        internal NativeLegacyServiceReplacement(string workDir,string codeDir,string userSid,int protocol,DeploymentTimings timings,InstallationIdleDiagnostic idleDiagnostic){this.workDir=workDir;this.codeDir=codeDir;this.userSid=userSid;this.protocol=protocol;this.timings=timings;this.idleDiagnostic=idleDiagnostic;legacyCodeDir=ArkTunNativePaths.LegacyCodeDir;}
        /// <summary>
        /// Reads the trusted legacy registration and refuses to go on if the current service is
        /// registered while the legacy one is not disabled, or if the current service or its hosts
        /// are active. A running legacy service goes through the controlled upgrade with
        /// DisableLegacy as the pre-stop step. A stopped one uses the first eligible work
        /// directory, either the primary or the legacy one, checks idleness, then disables it. Only
        /// deferred exceptions are turned into InstallPreparationDeferredException with the
        /// diagnostic details.
        /// </summary>
        public void Prepare() { ControlledInstallUpgradeDiagnostic diagnostic=new ControlledInstallUpgradeDiagnostic(); if(idleDiagnostic!=null) idleDiagnostic.ControlledUpgrade=diagnostic; try { timings.Run("installationControlledUpgrade",delegate { startType=ReadTrustedServiceRegistration(legacyCodeDir,LegacyServiceName,LegacyServiceExe,out displayName); if(startType<2 || startType>4 || string.IsNullOrWhiteSpace(displayName)) throw new ControlledUpgradeDeferredException("untrustedDeployment"); hadCurrentRegistration=ServiceInstalled(ServiceName); var probe=new NativeInstallationIdleProbe("installationControlledUpgrade"); if((hadCurrentRegistration && startType!=4) || !ServiceIsStoppedOrAbsent(ServiceName) || !probe.HostCandidatesAbsent(ServiceName)) throw new ControlledUpgradeDeferredException("serviceChanged"); wasRunning=!ServiceIsStoppedOrAbsent(LegacyServiceName); var expected=new Dictionary<string,string>(); string oldUserSid=diagnostic.Run(ControlledInstallUpgradeDiagnostic.Stages[0],"untrustedDeployment",delegate { return ArkTunNativeSecurity.ReadTrustedManifestUserSid(legacyCodeDir,null); }); diagnostic.Run("hostIdleProof","proofUnavailable",delegate { if(probe.MarkerExists(Path.Combine(legacyCodeDir,"state"),"conflict-recovery.json")) throw new ControlledUpgradeDeferredException("pendingCommand"); }); if(wasRunning) { using(NativeControlledInstallUpgradeOperations operations=new NativeControlledInstallUpgradeOperations(workDir,legacyCodeDir,oldUserSid,protocol,expected,LegacyServiceName,LegacyServiceExe,DisableLegacy)) if(ControlledInstallUpgrade(operations,protocol,diagnostic)!=null) throw new ControlledUpgradeDeferredException("serviceChanged"); } else { string legacyWorkDir=diagnostic.Run(ControlledInstallUpgradeDiagnostic.Stages[0],"untrustedDeployment",delegate { foreach(string candidate in new[]{workDir,ArkTunNativePaths.LegacyWorkDir}) if(candidate!=null && StoppedLegacyDeploymentEligible(ArkTunNativeSecurity.Verify(legacyCodeDir,candidate,oldUserSid,protocol,expected),protocol)) return candidate; throw new ControlledUpgradeDeferredException("untrustedDeployment"); }); diagnostic.Run("hostIdleProof","proofUnavailable",delegate { if(!InstallationIdle(legacyWorkDir,probe) || (legacyWorkDir!=workDir && !InstallationIdle(workDir,probe))) throw new ControlledUpgradeDeferredException("postStopBusy"); }); diagnostic.Run(ControlledInstallUpgradeDiagnostic.Stages[5],"stopFailed",DisableLegacy); diagnostic.Complete(true); } preparationComplete=true; }); } catch(ControlledUpgradeDeferredException) { throw new InstallPreparationDeferredException(diagnostic.Details()); } }
        /// <summary>
        /// The checkpoint is written before any change, so Restore can undo it. Rollback is armed
        /// only when the current service did not exist beforehand. If the legacy service already
        /// has start type 4 and its own name as display name, it is left unchanged.
        /// </summary>
        private void DisableLegacy() { new LegacyMigrationCheckpoint(startType,displayName,wasRunning,hadCurrentRegistration).Write(codeDir); checkpointWritten=true; rollbackArmed=!hadCurrentRegistration; if(startType==4 && displayName==LegacyServiceName) return; legacyChanged=true; ConfigureService(LegacyServiceName,4,LegacyServiceName,null,0,null); }
        /// <summary>
        /// Undoes changes in order. A newly registered current service is stopped and removed, the
        /// shared runtime is restored once preparation has finished, the legacy start type and
        /// display name are reapplied, and a previously running, enabled legacy service is
        /// restarted if it is stopped. The checkpoint is cleared last.
        /// </summary>
        public void Restore() { if(!checkpointWritten) return; if(rollbackArmed && ServiceInstalled(ServiceName)) { AssertServiceRegistration(codeDir); StopService(ServiceName); RemoveService(ServiceName); } if(rollbackArmed && preparationComplete) RestoreLegacySharedRuntime(legacyCodeDir,workDir,userSid); if(legacyChanged) { AssertServiceRegistration(legacyCodeDir,LegacyServiceName,LegacyServiceExe); ConfigureService(LegacyServiceName,startType,displayName,null,0,null); } if(rollbackArmed && wasRunning && startType!=4 && ServiceIsStoppedOrAbsent(LegacyServiceName)) StartRegisteredService(LegacyServiceName); ArkTunNativeSecurity.ClearLegacyMigration(codeDir); }
        /// <summary>
        /// The flag tells CompleteLegacyMigration whether the current service registration is new.
        /// </summary>
        public void Retire() { CompleteLegacyMigration(codeDir,!hadCurrentRegistration); }
    }
    private sealed partial class FlatMigrationCheckpoint {
        /// <summary>
        /// Fields are readonly, so a checkpoint's values are fixed once it is constructed.
        /// </summary>
        internal readonly uint StartType;
        internal readonly int TargetProtocol;
        internal readonly string OriginalUserSid,TargetUserSid;
        internal readonly bool WasRunning,StartNew;
    }
}
