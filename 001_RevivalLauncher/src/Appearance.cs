using System;

namespace RevivalLauncher
{
    public sealed class Appearance
    {
        public int[] BodyColors { get; set; }
        public string[] Hats { get; set; } = Array.Empty<string>();
        public string? Face { get; set; }
        public string? Head { get; set; }
        public string? TShirt { get; set; }
        public string? Shirt { get; set; }
        public string? Pants { get; set; }

        public static int[] Default => throw new NotImplementedException("issue 4");
        public static string[] PartNames => throw new NotImplementedException("issue 4");
        public bool IsValid => throw new NotImplementedException("issue 4");
        public Appearance Copy() => throw new NotImplementedException("issue 4");
        public static bool IsItemName(string name) => throw new NotImplementedException("issue 4");
        public string ToLua() => throw new NotImplementedException("issue 4");
        public void WriteForClients() => throw new NotImplementedException("issue 4");
    }
}
