using System;
using System.IO;
using Microsoft.Win32;

namespace AlnoTec
{
  // Installer values select a private profile and name one optional first-run changelog.
  internal static class InstallProfile
  {
    private const string InstallerKey=
      "Software\\AlnoTec\\Installer";
    [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling=true, CharSet=
      System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetPrivateProfileIntW(string section, string key,
      int fallback, string fileName);
    /// <summary>
    /// Shared base folder. It is also the profile for unmanaged copies and for the "legacy" profile
    /// value.
    /// </summary>
    internal static readonly string Root=Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "AlnoTec");
    private static readonly string InstalledExe=Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "Programs", "AlnoTec", "AlnoTec.exe");
    private static readonly string RunningExe=
      typeof(InstallProfile).Assembly.Location;
    private static readonly Lazy<bool> ManagedCopy=
      new Lazy<bool>(IsManagedCopy);
    private static readonly Lazy<string> CurrentFolder=
      new Lazy<string>(FindCurrent);
    internal static string Current { get { return CurrentFolder.Value; } }
    internal static bool DefaultInstallLocation
    {
      get
      {
        // Compares paths as text only, so a differently spelled path to the same file does not
        // match.
        return string.Equals(RunningExe, InstalledExe,
          StringComparison.OrdinalIgnoreCase);
      }
    }
    private static bool MatchesRegistration(RegistryKey key)
    {
      // Only the exact copy named by this user's installer record matches.
      return null!=key && !string.IsNullOrEmpty(RunningExe) &&
        string.Equals(key.GetValue("Path") as string, RunningExe,
        StringComparison.OrdinalIgnoreCase);
    }
    private static bool IsManagedCopy()
    {
      // The default Local AppData executable is always trusted.  Other
      // executables become managed only with their own marker file, which
      // prevents stale ambient state from rebinding a manual copy to a user.
      if(DefaultInstallLocation) return true;
      // The marker must read exactly 1. A missing file or key yields the fallback 0.
      return !string.IsNullOrEmpty(RunningExe) && GetPrivateProfileIntW("AlnoTec",
        "Managed", 0, Path.Combine(Path.GetDirectoryName(RunningExe),
        "AlnoTec-install.ini")) == 1;
    }
    private static RegistryKey OpenRegistration()
    {
      // Opened writable because Resolve and TakeReleaseReceipt write values back to it.
      RegistryKey key=Registry.CurrentUser.OpenSubKey(InstallerKey, true);
      if(MatchesRegistration(key)) return key;
      if(null!=key) key.Dispose();
      // A managed copy without a matching record fails instead of falling back to the shared
      // profile.
      throw new InvalidDataException(
       "The AlnoTec installation record is missing. Run its setup to repair it.");
    }
    private static string FindCurrent()
    {
      if(false==ManagedCopy.Value) return Root;
      using(RegistryKey key=OpenRegistration()) return Resolve(key, Root);
    }
    internal static string Resolve(RegistryKey key, string root)
    {
      string profile=key.GetValue("Profile") as string;
      if(profile=="legacy") return root;
      if(profile=="new")
      {
        // The name is reserved once AlnoTec itself is about to create it.
        profile=Guid.NewGuid().ToString("N");
        // The new name is flushed before use, so every later start resolves the same folder.
        key.SetValue("Profile", profile, RegistryValueKind.String); key.Flush();
      }
      Guid profileId;
      if(false==Guid.TryParseExact(profile, "N", out profileId))
        throw new InvalidDataException(
        "The AlnoTec profile identity is invalid. Run Setup again.");
      // The path uses the parsed GUID, so the folder name is always in canonical 32-digit form.
      return Path.Combine(root, "Profiles", profileId.ToString("N"));
    }
    internal static string TakeReleaseReceipt()
    {
      // No installer token may influence a release launched from a build tree.
      if(false==ManagedCopy.Value) return null;
      using(RegistryKey key=OpenRegistration()) return TakeReleaseReceipt(key);
    }
    internal static string TakeReleaseReceipt(RegistryKey key)
    {
      // Consume one token under this copy's installer registration.  A
      // repeated or malformed setup launch cannot populate another user.
      string digest=key.GetValue("ReleaseNotes") as string;
      // Only 64-character values count. Anything else, including "none", returns null and is left
      // unchanged.
      if(null==digest||64!=digest.Length) return null;
      // Overwritten right after it is read, so each value is returned at most once.
      key.SetValue("ReleaseNotes", "none", RegistryValueKind.String);
      return digest;
    }
  }
  internal sealed class Job
  {
    public string Id, Title, State, Note, Output, RevealFile, RetryDigest;
    /// <summary>
    /// The default connection limit matches the starting limit used in TransferRate.
    /// </summary>
    public int Percent, ActiveConnections, ConnectionLimit=DownloadEngine.DefaultConnections;
    public double BytesPerSecond;
    public DateTime Created;
  }
}
