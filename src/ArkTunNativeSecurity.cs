/*
 * Guards a deployment of native tunnel code with a JSON manifest in the code folder that records
 * SHA-256 hashes of allowed files plus the protocol, user SID and work folder it was made for.
 * Verify checks expected file hashes against the disk and the settings against that manifest, then
 * picks reuse, update or install. BeginDeployment deletes the manifest and MarkVerifiedManifest
 * writes it again, and only when a verify result lists no changed files; while it is absent,
 * TrustedManifest yields null. Folder ACLs, the migration checkpoints under the state folder and
 * deletes are checked for reparse points, and ArkTunRuntimeIO keeps deletes and ACL writes inside
 * a given root. ArkUninstallProductData.Removal deletes trees, retrying files that are in use
 * within a time budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;

internal static class ArkTunNativeSecurity {
  /// <summary>
  /// The manifest sits at the root of the code folder; the two migration checkpoints go under
  /// codeDir\state through StatePath.
  /// </summary>
  private const string ManifestName = "trusted-files.json", LegacyMigrationName = "legacy-migration.json", FlatMigrationName = "flat-migration.json";

  /// <summary>
  /// Gives the lowercase hex SHA-256 of the file's contents (64 characters), or null when the file
  /// is absent, so a missing file never equals a listed hash. The dashes that BitConverter puts
  /// between bytes are removed, e.g. bytes AB 01 become "ab01".
  /// </summary>
  internal static string Hash(string path) {
    if (!File.Exists(path)) return null;
    using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path))
      return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
  }

  /// <summary>
  /// The manifest is trusted when it reads as schema 1, neither it nor its folder is a reparse
  /// point, and every file it lists is an allowed one that is present with the listed hash.
  /// Anything else yields null.
  /// </summary>
  private static Dictionary<string, object> TrustedManifest(string codeDir) {
    // The catch turns every failure into null: a missing manifest, bad JSON, a reparse point, or a
    // listed file that can't be read.
    try {
      string path = Path.Combine(codeDir, ManifestName);
      AssertNoReparse(codeDir);
      AssertNoReparse(path);
      // A JSON value that isn't an object, such as an array or a number, becomes null through the
      // 'as' cast.
      var manifest = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
      var files = ArkTunNativeDeployment.ResultValue(manifest, "files") as Dictionary<string, object>;
      // JavaScriptSerializer reads whole numbers as int, so a stored 1 matches the boxed 1 here; a
      // string "1" does not.
      if (files == null || !Equals(ArkTunNativeDeployment.ResultValue(manifest, "schema"), 1)) return null;
      // Each value must be a JSON string equal to the current hash of that file. A missing file
      // hashes to null and fails. An empty files object passes this loop.
      foreach (KeyValuePair<string, object> file in files)
        if (!ArkTunNativeDeployment.AllowedName(file.Key) || !Equals(Hash(Path.Combine(codeDir, file.Key)), file.Value)) return null;
      return manifest;
    } catch (Exception) { return null; }
  }

  /// <summary>
  /// Builds a result in the same shape as RuleTests.Result. Each file in expected is hashed on disk
  /// and compared with the given hash, not with the manifest. Each mismatch adds a reason:
  /// "file:name", "protocol", "userSid" or "runtimePath".
  /// </summary>
  internal static Dictionary<string, object> Verify(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected) {
    Dictionary<string, object> manifest = TrustedManifest(codeDir);
    object manifestProtocol = ArkTunNativeDeployment.ResultValue(manifest, "protocol");
    // A protocol that is missing or not an int counts as 0, so it differs from any non-zero
    // expected protocol.
    int actual = manifestProtocol is int ? (int)manifestProtocol : 0;
    var changed = new List<string>();
    var reasons = new List<string>();
    foreach (KeyValuePair<string, string> file in expected)
      if (Hash(Path.Combine(codeDir, file.Key)) != file.Value) { changed.Add(file.Key); reasons.Add("file:" + file.Key); }
    if (actual != protocol) reasons.Add("protocol");
    if (!Equals(ArkTunNativeDeployment.ResultValue(manifest, "userSid"), userSid)) reasons.Add("userSid");
    if (!ArkTunNativeDeployment.SamePath(ArkTunNativeDeployment.ResultValue(manifest, "workDir") as string, workDir)) reasons.Add("runtimePath");
    // An untrusted (null) manifest always gives install. Trusted examples: no reasons gives reuse;
    // only "file:wintun.dll" gives update; any "runtimePath" gives install, even when everything
    // else matches. Only reuse sets trusted.
    string action = manifest != null && reasons.Count == 0 ? "reuse" : manifest != null && !reasons.Contains("runtimePath") ? "update" : "install";
    return new Dictionary<string, object> {
      {"schema", 1}, {"expectedProtocol", protocol}, {"actualProtocol", actual}, {"deploymentTrusted", manifest != null},
      {"changedFiles", changed.ToArray()}, {"mismatchReasons", reasons.ToArray()}, {"action", action}, {"trusted", action == "reuse"}
    };
  }

  /// <summary>
  /// Uses the confined delete, and an absent manifest is skipped, so calling this twice is
  /// harmless.
  /// </summary>
  internal static void BeginDeployment(string codeDir) { ArkTunRuntimeIO.Delete(codeDir, Path.Combine(codeDir, ManifestName)); }

  /// <summary>
  /// Expects a Verify result taken after the files were placed. It throws unless changedFiles is an
  /// empty string array. Other reasons, such as protocol, are not checked here. The hashes written
  /// are the expected ones, which TrustedManifest later compares with the disk.
  /// </summary>
  internal static void MarkVerifiedManifest(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, Dictionary<string, object> verified) {
    string[] changed = ArkTunNativeDeployment.ResultValue(verified, "changedFiles") as string[];
    if (changed == null || changed.Length != 0) throw new IOException("TUN_DEPLOYMENT_POSTVERIFY_FAILED");
    var files = expected.ToDictionary(file => file.Key, file => (object)file.Value);
    WriteText(codeDir, Path.Combine(codeDir, ManifestName), new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
      {"schema", 1}, {"protocol", protocol}, {"userSid", userSid}, {"workDir", ArkTunNativeDeployment.Full(workDir)}, {"files", files}
    }));
  }

  /// <summary>
  /// An untrusted manifest, or one without a string userSid, throws TUN_UNTRUSTED_DEPLOYMENT. A
  /// null workDir skips the folder comparison, which is how AssertTrustedManifest calls it. A
  /// different stored folder throws TUN_DEPLOYMENT_MIGRATION_REQUIRED.
  /// </summary>
  internal static string ReadTrustedManifestUserSid(string codeDir, string workDir) {
    Dictionary<string, object> manifest = TrustedManifest(codeDir);
    string userSid = ArkTunNativeDeployment.ResultValue(manifest, "userSid") as string;
    if (userSid == null) throw new IOException("TUN_UNTRUSTED_DEPLOYMENT");
    if (workDir != null && !ArkTunNativeDeployment.SamePath(ArkTunNativeDeployment.ResultValue(manifest, "workDir") as string, workDir)) throw new IOException("TUN_DEPLOYMENT_MIGRATION_REQUIRED");
    return userSid;
  }

  internal static void AssertTrustedManifest(string codeDir) { ReadTrustedManifestUserSid(codeDir, null); }

  /// <summary>
  /// A path that doesn't exist passes, so checks made before creating a path succeed. Only the
  /// ReparsePoint attribute of an existing entry throws. Other errors, such as access denied,
  /// propagate.
  /// </summary>
  internal static void AssertNoReparse(string path) {
    FileAttributes attributes;
    try { attributes = File.GetAttributes(path); }
    catch (FileNotFoundException) { return; }
    catch (DirectoryNotFoundException) { return; }
    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("TUN_REPARSE_POINT");
  }

  /// <summary>
  /// Built as PrepareStateFile builds its own: protected, Administrators owner, Administrators and
  /// SYSTEM full control, plus the one extra grant, all inherited by what the folder holds.
  /// </summary>
  private static void SetDirectoryAcl(string dir, string sid, FileSystemRights rights) {
    // The check comes before CreateDirectory, so an existing link is refused rather than reused.
    AssertNoReparse(dir);
    Directory.CreateDirectory(dir);
    var acl = new DirectorySecurity();
    // Blocks inheritance from the parent and drops inherited rules, so only the rules added below
    // apply.
    acl.SetAccessRuleProtection(true, false);
    var administrators = new SecurityIdentifier("S-1-5-32-544");
    acl.SetOwner(administrators);
    const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
    foreach (var id in new[] { administrators, new SecurityIdentifier("S-1-5-18") })
      acl.AddAccessRule(new FileSystemAccessRule(id, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
    // new SecurityIdentifier throws ArgumentException for a malformed SID before anything is
    // applied.
    acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), rights, inherit, PropagationFlags.None, AccessControlType.Allow));
    // The folder is passed as both root and path, so Inside only checks it for a reparse point.
    ArkTunRuntimeIO.ApplyAcl(dir, dir, acl.GetSecurityDescriptorBinaryForm());
  }

  /// <summary>
  /// S-1-5-32-545 is the well-known Users group, so every local user can read and run the code. The
  /// runtime folder grants Modify to the given SID, while the state folder grants it read and
  /// execute only.
  /// </summary>
  internal static void SetCodeRootAcl(string dir) { SetDirectoryAcl(dir, "S-1-5-32-545", FileSystemRights.ReadAndExecute); }
  internal static void SetRuntimeAcl(string dir, string sid) { SetDirectoryAcl(dir, sid, FileSystemRights.Modify); }
  internal static void SetStateAcl(string dir, string sid) { SetDirectoryAcl(dir, sid, FileSystemRights.ReadAndExecute); }

  /// <summary>
  /// Checks, in order: the root, then the parent after creating it, then the target. Any existing
  /// file is overwritten.
  /// </summary>
  private static void WriteText(string root, string path, string text) {
    AssertNoReparse(root);
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    AssertNoReparse(Path.GetDirectoryName(path));
    AssertNoReparse(path);
    File.WriteAllText(path, text);
  }

  private static string StatePath(string codeDir, string name) { return Path.Combine(codeDir, "state", name); }

  /// <summary>
  /// An absent checkpoint gives null, which the tests read as "cleared".
  /// </summary>
  private static string ReadState(string codeDir, string name) {
    string path = StatePath(codeDir, name);
    AssertNoReparse(Path.GetDirectoryName(path));
    AssertNoReparse(path);
    return File.Exists(path) ? File.ReadAllText(path) : null;
  }

  /// <summary>
  /// The checkpoint text is stored verbatim; nothing here checks its schema.
  /// </summary>
  internal static void WriteLegacyMigration(string codeDir, string text) { WriteText(codeDir, StatePath(codeDir, LegacyMigrationName), text); }
  internal static string ReadLegacyMigration(string codeDir) { return ReadState(codeDir, LegacyMigrationName); }
  internal static void ClearLegacyMigration(string codeDir) { ArkTunRuntimeIO.Delete(codeDir, StatePath(codeDir, LegacyMigrationName)); }
  internal static void WriteFlatMigration(string codeDir, string text) { WriteText(codeDir, StatePath(codeDir, FlatMigrationName), text); }
  internal static string ReadFlatMigration(string codeDir) { return ReadState(codeDir, FlatMigrationName); }
  internal static void ClearFlatMigration(string codeDir) { ArkTunRuntimeIO.Delete(codeDir, StatePath(codeDir, FlatMigrationName)); }
}

internal static class ArkTunRuntimeIO {
  [DllImport("advapi32.dll", EntryPoint = "SetFileSecurityW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool SetFileSecurity(string path, uint information, byte[] descriptor);

  /// <summary>
  /// Both paths are normalised through Full, and the root's trailing separator is trimmed. The path
  /// is accepted if it equals the root or starts with the root plus a separator, ignoring case.
  /// Example: root C:\pf\Ark accepts C:\pf\Ark\x but refuses C:\pf\ArkOther\x. The full path is
  /// returned.
  /// </summary>
  private static string Inside(string root, string path) {
    string fullRoot = ArkTunNativeDeployment.Full(root).TrimEnd(Path.DirectorySeparatorChar), full = ArkTunNativeDeployment.Full(path);
    if (!ArkTunNativeDeployment.SamePath(fullRoot, full) && !full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_PATH");
    ArkTunNativeSecurity.AssertNoReparse(fullRoot);
    ArkTunNativeSecurity.AssertNoReparse(full);
    return full;
  }

  internal static void Delete(string root, string path) {
    string full = Inside(root, path);
    if (File.Exists(full)) File.Delete(full);
  }

  /// <summary>
  /// SetLastError lets NativeError pick up the Win32 error when SetFileSecurityW fails.
  /// </summary>
  internal static void ApplyAcl(string root, string path, byte[] descriptor) {
    // OWNER_SECURITY_INFORMATION | DACL_SECURITY_INFORMATION | PROTECTED_DACL_SECURITY_INFORMATION
    if (!SetFileSecurity(Inside(root, path), 0x80000005, descriptor)) throw ArkTunNativeDeployment.NativeError();
  }
}

internal static class ArkUninstallProductData {
  /// <summary>
  /// One instance shares a single budget stopwatch, started at construction, across all its
  /// deletes; itemMs applies to each call separately.
  /// </summary>
  internal sealed class Removal {
    private readonly int itemMs, totalMs;
    private readonly Stopwatch budget = Stopwatch.StartNew();

    internal Removal(int itemMs, int totalMs) { this.itemMs = itemMs; this.totalMs = totalMs; }

    /// <summary>
    /// Retries while the item is in use, until its own window or the whole removal's budget runs
    /// out; then the last failure is thrown.
    /// </summary>
    private void Retry(Action action) {
      // Only IOException and UnauthorizedAccessException are retried, every 100 ms. Not-found
      // errors and other exceptions are thrown at once. Example: with itemMs 1000, one locked file
      // is tried about ten times. Once totalMs has passed since construction, any later failure is
      // thrown on its first attempt.
      Stopwatch item = Stopwatch.StartNew();
      while (true) {
        try { action(); return; }
        catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && !(ex is FileNotFoundException) && !(ex is DirectoryNotFoundException) && item.ElapsedMilliseconds < itemMs && budget.ElapsedMilliseconds < totalMs) { Thread.Sleep(100); }
      }
    }

    internal void DeleteFile(string path) { Retry(() => File.Delete(path)); }

    /// <summary>
    /// A reparse point is removed as a link; its target is never entered.
    /// </summary>
    internal void DeleteTree(string path) {
      FileAttributes attributes;
      try { attributes = File.GetAttributes(path); }
      catch (FileNotFoundException) { return; }
      catch (DirectoryNotFoundException) { return; }
      // Links and plain files go through File.Delete and are not descended into.
      if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0) { Retry(() => File.Delete(path)); return; }
      // Children are removed first because Directory.Delete without recursion needs an empty
      // folder.
      foreach (string entry in Directory.GetFileSystemEntries(path)) DeleteTree(entry);
      Retry(() => Directory.Delete(path));
    }

    internal void DeleteEmptyDirectory(string path) {
      // A missing or non-empty folder is left as it is.
      if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Retry(() => Directory.Delete(path));
    }

    /// <summary>
    /// Removes the cache folder named by the SID in its canonical form, then the root only if
    /// nothing else remains, such as other users' caches. A malformed SID or any failed delete
    /// returns TUN_UPDATE_CACHE_CLEANUP_DEFERRED instead of throwing; success returns null.
    /// </summary>
    internal string DeleteUpdateCaches(string root, string userSid) {
      try {
        DeleteTree(Path.Combine(root, new SecurityIdentifier(userSid).Value));
        DeleteEmptyDirectory(root);
        return null;
      } catch (Exception) { return "TUN_UPDATE_CACHE_CLEANUP_DEFERRED"; }
    }
  }
}
