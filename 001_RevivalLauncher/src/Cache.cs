using System;

namespace RevivalLauncher
{
    internal static class Cache
    {
        public static string TryGetLocal(LauncherSettings settings, string kind, string type, string file) => throw new NotImplementedException("issue 11");
        public static string MotionPngPath(LauncherSettings settings, string kind, string name) => throw new NotImplementedException("issue 11");
        public static string TryGetRemote(LauncherSettings settings, string kind, string type, string file) => throw new NotImplementedException("issue 11");
        public static string CacheRoot(LauncherSettings settings) => throw new NotImplementedException("issue 11");
    }
}
