// Stand-in for the Windows Authenticode trust check (WinVerifyTrust) that UseSmartCardTasks runs on
// SmartCardTasks.dll. Mono has no Authenticode trust store, so a file passes when it exists and is a
// .NET assembly.
using System;
using System.Reflection;

namespace Intel.SBA.Security.Authenticode {

  public static class Authenticode {
    public static bool VerifyFileTrust(string path) {
      try {
        AssemblyName.GetAssemblyName(path);
        return true;
      }
      catch (Exception) {
        return false;
      }
    }
  }
}
