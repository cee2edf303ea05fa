// Stand-in for BepInEx's Paths: where the BepInEx folder and its config folder
// are. The root defaults to "BepInEx" under the current directory; the host may move it.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string root;

        public static string BepInExRootPath => root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Moves the BepInEx folder; null goes back to the default.</summary>
        public static void SetRoot(string path)
        {
            root = path == null ? null : Path.GetFullPath(path);
        }
    }
}
