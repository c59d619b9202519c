using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace RevivalLauncher
{
    /// <summary>Pictures of a look, rendered by a hidden client (WarmAvatarRenderer).</summary>
    internal static class AvatarRenderer
    {
        /// <summary>How far a channel may stray from the background and still count as it: edges blend a few steps.</summary>
        private const int BackgroundTolerance = 12;

        /// <summary>
        /// The look's picture, or null when no client could render it. With keepWarm the hidden
        /// client stays up for the next render (a render worker's many jobs); without it, it is shut
        /// down again.
        /// </summary>
        public static async Task<Bitmap> RenderAsync(LauncherSettings settings, ClientProfile client, Appearance appearance, bool keepWarm)
        {
            try { return await WarmAvatarRenderer.RenderAsync(settings, client, appearance); }
            finally { if (!keepWarm) WarmAvatarRenderer.Shutdown(); }
        }

        /// <summary>
        /// Takes the background out of a BGRx frame and crops it to the figure. The frame's first
        /// pixel is the background; null when the frame shows nothing else.
        /// </summary>
        public static Bitmap KeyAndCrop(byte[] pixels, int width, int height, int stride)
        {
            bool Figure(int x, int y)
            {
                int i = y * stride + x * 4;
                return Math.Abs(pixels[i] - pixels[0]) > BackgroundTolerance || Math.Abs(pixels[i + 1] - pixels[1]) > BackgroundTolerance
                    || Math.Abs(pixels[i + 2] - pixels[2]) > BackgroundTolerance;
            }
            int left = width, top = height, right = -1, bottom = -1;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (Figure(x, y))
                    {
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
            if (right < 0) return null;
            var cropped = new Bitmap(right - left + 1, bottom - top + 1, PixelFormat.Format32bppArgb);
            var data = cropped.LockBits(new Rectangle(0, 0, cropped.Width, cropped.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var row = new byte[cropped.Width * 4];
            for (int y = top; y <= bottom; y++)
            {
                // Background pixels stay all zero: transparent.
                Array.Clear(row, 0, row.Length);
                for (int x = left; x <= right; x++)
                    if (Figure(x, y))
                    {
                        Array.Copy(pixels, y * stride + x * 4, row, (x - left) * 4, 3);
                        row[(x - left) * 4 + 3] = 255;
                    }
                Marshal.Copy(row, 0, data.Scan0 + (y - top) * data.Stride, row.Length);
            }
            cropped.UnlockBits(data);
            return cropped;
        }
    }
}
