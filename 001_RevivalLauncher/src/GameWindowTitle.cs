using System;
using System.Diagnostics;

namespace RevivalLauncher
{
    internal static class GameWindowTitle
    {
        public static string? Clean(string? name) => throw new NotImplementedException("issue 9");
        public static void Watch(Process game, string? title, string iconPath) => throw new NotImplementedException("issue 9");
    }
}
