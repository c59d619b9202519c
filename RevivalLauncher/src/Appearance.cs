using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RevivalLauncher
{
    /// <summary>
    /// The player's look: six body colours (BrickColor ids) and the names of the items worn. Kept in
    /// settings.json and handed to every script that dresses a player.
    /// </summary>
    public sealed class Appearance
    {
        /// <summary>Six BrickColor ids, in the order of PartNames.</summary>
        public int[] BodyColors { get; set; } = Default;
        public string[] Hats { get; set; } = Array.Empty<string>();
        public string? Face { get; set; }
        public string? Head { get; set; }
        public string? TShirt { get; set; }
        public string? Shirt { get; set; }
        public string? Pants { get; set; }

        /// <summary>The classic look: yellow head and arms, blue torso, green legs. A new array each time.</summary>
        public static int[] Default => new[] { 24, 23, 24, 24, 119, 119 };

        public static string[] PartNames => new[] { "Head", "Torso", "Left Arm", "Right Arm", "Left Leg", "Right Leg" };

        /// <summary>True when there are six body colours and the game knows each of them.</summary>
        [JsonIgnore]
        public bool IsValid => BodyColors != null && BodyColors.Length == 6 && BodyColors.All(BrickColors.Knows);

        public Appearance Copy()
        {
            var copy = (Appearance)MemberwiseClone();
            copy.BodyColors = BodyColors?.ToArray();
            copy.Hats = Hats.ToArray();
            return copy;
        }

        /// <summary>
        /// Item names become file names under charcustom and strings in scripts, so only letters,
        /// digits, '_' and '-' are allowed.
        /// </summary>
        public static bool IsItemName(string? name)
        {
            return name != null && Regex.IsMatch(name, "^[A-Za-z0-9_-]{1,64}$");
        }

        /// <summary>
        /// The look as a Lua table expression, e.g. { BodyColors = { 24, 23, 24, 24, 119, 119 },
        /// Hats = { "Red_Cap" }, Face = nil, ... }. Invalid colours give the default ones, and
        /// names IsItemName rejects are left out.
        /// </summary>
        public string ToLua()
        {
            var colors = IsValid ? BodyColors : Default;
            return "{ BodyColors = { " + string.Join(", ", colors.Select(c => c.ToString(CultureInfo.InvariantCulture)))
                + " }, Hats = { " + string.Join(", ", Hats.Where(IsItemName).Select(Quote))
                + " }, Face = " + Item(Face) + ", Head = " + Item(Head) + ", TShirt = " + Item(TShirt)
                + ", Shirt = " + Item(Shirt) + ", Pants = " + Item(Pants) + " }";
        }

        private static string Item(string? name) { return IsItemName(name) ? Quote(name) : "nil"; }

        private static string Quote(string text)
        {
            var lua = new StringBuilder("\"");
            foreach (var c in text)
            {
                if (c == '"' || c == '\\') lua.Append('\\').Append(c);
                else if (c < ' ' || c == 127) lua.Append('\\').Append(((int)c).ToString("000", CultureInfo.InvariantCulture));
                else lua.Append(c);
            }
            return lua.Append('"').ToString();
        }

        /// <summary>
        /// The file the patched clients serve to the preview script as launcher/avatar.ashx and
        /// run as a Lua chunk, beside the preview camera file.
        /// </summary>
        internal static string ClientFile => Path.Combine(LauncherSettings.SettingsFolder(false), "avatar.lua");

        /// <summary>Writes the look for the clients. Runs on every change, so a failed write is skipped.</summary>
        public void WriteForClients()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ClientFile));
                File.WriteAllText(ClientFile, "return " + ToLua());
            }
            catch (IOException) { /* The clients keep the last look written. */ }
        }
    }
}
