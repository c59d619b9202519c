using System;
using System.Drawing;
using System.Threading.Tasks;

namespace RevivalLauncher
{
    internal static class AvatarRenderer
    {
        public static Task<Bitmap> RenderAsync(LauncherSettings settings, ClientProfile client, Appearance appearance, bool warm) => throw new NotImplementedException("issue 11");
        public static Bitmap KeyAndCrop(byte[] pixels, int width, int height, int stride) => throw new NotImplementedException("issue 11");
    }
}
