using System;

// The installer's part, and no more: each verb calls the library's public method of that name with
// the fixed work and code folders, prints what it returns, and on an error its message and exit code 1.
public static class Program {
  public static int Main(string[] args) {
    string workDir = ArkTunNativePaths.WorkDir, codeDir = ArkTunNativePaths.CodeDir;
    try {
      string verb = args.Length > 0 ? args[0] : "";
      if (verb == "install" && args.Length == 4) Console.WriteLine(ArkTunNativeDeployment.Install(args[1], workDir, codeDir, args[2], int.Parse(args[3])));
      else if (verb == "stop" && args.Length == 1) ArkTunNativeDeployment.StopServiceForUninstall();
      else if (verb == "prepare-state" && args.Length == 3) ArkTunNativeDeployment.PrepareStateFile(args[1], codeDir, args[2]);
      else if (verb == "uninstall" && args.Length == 1) ArkTunNativeDeployment.Uninstall(workDir, codeDir);
      else if (verb == "uninstall" && args.Length == 3) ArkTunNativeDeployment.Uninstall(workDir, codeDir, args[1], args[2]);
      else {
        Console.Error.WriteLine("usage: install <sourceDir> <userSid> <protocol> | stop | prepare-state <file> <userSid> | uninstall [<updateCacheRoot> <userSid>]");
        return 2;
      }
      Console.WriteLine(verb + ": done");
      return 0;
    } catch (Exception ex) {
      Console.Error.WriteLine(ex.Message);
      return 1;
    }
  }
}
