using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace RevivalLauncher
{
    internal static class Starter
    {
        /// <summary>
        /// A hidden, not yet started client process for a helper run (an asset scan), so the caller
        /// can add to its environment before Start. Unlike ClientProfile.Launch it sets up no game:
        /// no base URL, no script and no log.
        /// </summary>
        public static Process PreparedProcess(LauncherSettings settings, ClientProfile client, Dictionary<string, string> environment, CommandLineGenerator commandLine)
        {
            var folder = settings.ClientFolder(client);
            var start = new ProcessStartInfo(Path.Combine(folder, client.ExeName))
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            foreach (var variable in environment) start.EnvironmentVariables[variable.Key] = variable.Value;
            commandLine.Apply(start);
            return new Process { StartInfo = start };
        }
    }
}
