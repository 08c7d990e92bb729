// Shared by the Windows stand-ins in stubs/ (linked into each): the one folder that holds their
// state, $JALRENIX_STUBS_HOME (default ~/.jalrenix-stubs), with locked, atomic file updates.
using System;
using System.IO;
using System.Threading;

namespace Stubs.Common
{
  internal static class StubsHome
  {
    public static string Root
    {
      get
      {
        var root = Environment.GetEnvironmentVariable("JALRENIX_STUBS_HOME");
        if (string.IsNullOrEmpty(root))
        {
          var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
          root = Path.Combine(string.IsNullOrEmpty(home) ? Path.GetTempPath() : home, ".jalrenix-stubs");
        }
        return root;
      }
    }

    public static string Dir(string sub)
    {
      var d = Path.Combine(Root, sub);
      Directory.CreateDirectory(d);
      return d;
    }

    static readonly object _inProc = new object();

    /// <summary>Runs f while holding an exclusive lock on file + ".lock" (across processes too).</summary>
    public static T Locked<T>(string file, Func<T> f)
    {
      lock (_inProc)
      {
        for (int i = 0; ; i++)
        {
          FileStream fs;
          try { fs = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
          catch (IOException) when (i < 200) { Thread.Sleep(25); continue; }
          using (fs) return f();
        }
      }
    }

    public static void Locked(string file, Action a) => Locked(file, () => { a(); return 0; });

    /// <summary>Writes through a temp file and a rename, readable by the owner only.</summary>
    public static void WriteAtomic(string path, byte[] data)
    {
      var tmp = path + "." + Environment.ProcessId + ".tmp";
      File.WriteAllBytes(tmp, data);
      if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
      File.Move(tmp, path, true);
    }
  }
}
