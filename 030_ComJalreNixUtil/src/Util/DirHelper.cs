using System;
using System.IO;

namespace Com.JalreNix.Util.Util
{
    /// <summary>
    /// Turns relative paths into absolute ones: against the current directory, the program's own
    /// folder, or a given base folder.
    /// </summary>
    public static class DirHelper
    {
        public static string AsCurrentAbsolutePath(string path)
        {
            return Path.GetFullPath(path, Environment.CurrentDirectory);
        }

        public static string AsLocalAbsolutePath(string path)
        {
            return Path.GetFullPath(path, AppContext.BaseDirectory);
        }

        public static string AsAbsolutePath(string basePath, string path)
        {
            return Path.GetFullPath(path, Path.GetFullPath(basePath));
        }
    }
}
