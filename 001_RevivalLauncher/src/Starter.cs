using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RevivalLauncher
{
    internal static class Starter
    {
        public static Process PreparedProcess(LauncherSettings settings, ClientProfile client, Dictionary<string, string> environment, CommandLineGenerator commandLine) => throw new NotImplementedException("issue 11");
    }
}
