using System;
using System.Collections.Generic;
using System.IO;

namespace Revival.Content.Patching
{
    /// <summary>
    /// Builds a patched client folder: the checked original files with the packs' revival.dll, web folder and
    /// content laid over them, and the marker ClientProfile.IsPatched reads.
    /// </summary>
    public static class ClientPatcher
    {
        /// <summary>The patch format this launcher writes and reads.</summary>
        internal const int PatchVersion = 14;

        /// <summary>The years whose marker must name the client build, as IsPatched checks it.</summary>
        private static readonly Dictionary<string, string> Builds = new Dictionary<string, string>
        {
            { "2010", "2010L-v0.28.1.0" },
            { "2011", "2011-v0.42.0.238" }
        };

        /// <remarks>
        /// Inputs other than Source and Output may name paths that don't exist; those are skipped, except
        /// revival.dll, which every year but 2007 needs, so its absence throws FileNotFoundException.
        /// </remarks>
        public static void Patch(string year, ClientPatchInputs inputs, Action<string> log)
        {
            CopyTree(inputs.Source, inputs.Output);
            log("copied the original files");
            if (year != "2007" || File.Exists(inputs.RevivalDll))
            {
                File.Copy(inputs.RevivalDll, Path.Combine(inputs.Output, "revival.dll"), true);
                log("added revival.dll");
            }
            // Classic content first, so the packs' own content wins where both have a file.
            var content = Path.Combine(inputs.Output, "content");
            Overlay(inputs.Classic2008Content, content, log);
            Overlay(inputs.ExtraContent, content, log);
            // The game's window icon is read from revival\web\images\game.ico.
            Overlay(inputs.WebFolder, Path.Combine(Path.Combine(inputs.Output, "revival"), "web"), log);
            // 2010's own files, ReflectionMetadata.xml among them, are laid out like the client folder.
            if (year == "2010") Overlay(inputs.Content2010, inputs.Output, log);
            File.WriteAllText(Path.Combine(inputs.Output, "revival-patch.json"), "{\"patchVersion\":" + PatchVersion +
                (Builds.TryGetValue(year, out var build) ? ",\"clientBuild\":\"" + build + "\"" : "") + "}");
            log("patched for " + year);
        }

        private static void Overlay(string from, string to, Action<string> log)
        {
            if (from == null || !Directory.Exists(from)) return;
            CopyTree(from, to);
            log("added " + Path.GetFileName(from));
        }

        /// <summary>Copies a folder with everything in it, over whatever is already there.</summary>
        public static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (var folder in Directory.GetDirectories(from))
                CopyTree(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }
}
