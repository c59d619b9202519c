using System;
using System.Drawing;

namespace RevivalLauncher
{
    public static class BrickColors
    {
        public sealed class Entry
        {
            public int Id { get; }
            public string Name { get; }
            public Color Color { get; }
        }

        public static Entry[] Classic => throw new NotImplementedException("issue 4");
        public static Color ToColor(int id) => throw new NotImplementedException("issue 4");
    }
}
