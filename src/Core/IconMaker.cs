using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

namespace DeskTwin.Core
{
    /// <summary>A twin's shortcut icon: the launcher's own icon with a badge in the twin's colour that carries its number.</summary>
    public static class IconMaker
    {
        static readonly int[] Sizes = { 256, 48, 32, 16 };

        public static void Build(string launcherPath, int number, string color, string icoOut)
        {
            Bitmap launcher = null;
            // Without a readable launcher (nothing installed when a twin is edited) the badge stands alone.
            try { if (File.Exists(launcherPath)) using (var ico = Icon.ExtractAssociatedIcon(launcherPath)) launcher = ico.ToBitmap(); } catch { }
            var images = new List<byte[]>();
            using (launcher)
            using (var fill = new SolidBrush(ColorTranslator.FromHtml(color)))
            using (var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                foreach (int size in Sizes)
                    using (var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                            if (launcher != null) g.DrawImage(launcher, 0, 0, size, size);
                            // The badge is a circle in the lower right corner, 62% of the icon wide.
                            float d = size * 0.62f, at = size - d;
                            g.FillEllipse(fill, at, at, d, d);
                            using (var font = new Font(FontFamily.GenericSansSerif, d * 0.5f, FontStyle.Bold, GraphicsUnit.Pixel))
                                g.DrawString(number.ToString(), font, Brushes.White, new RectangleF(at, at, d, d), centred);
                        }
                        images.Add(Dib(bmp));
                    }

            Directory.CreateDirectory(Path.GetDirectoryName(icoOut));
            // .ico layout: a 6-byte header, a 16-byte entry for each image, then the images.
            using (var w = new BinaryWriter(File.Create(icoOut)))
            {
                w.Write((short)0); w.Write((short)1); w.Write((short)images.Count);
                int offset = 6 + 16 * images.Count;
                for (int i = 0; i < images.Count; i++)
                {
                    // A width and height of 0 stand for 256.
                    w.Write((byte)(Sizes[i] % 256)); w.Write((byte)(Sizes[i] % 256));
                    w.Write((short)0); w.Write((short)1); w.Write((short)32);
                    w.Write(images[i].Length); w.Write(offset);
                    offset += images[i].Length;
                }
                foreach (var image in images) w.Write(image);
            }
        }

        /// <summary>An icon image: a bitmap header whose height counts the colour rows and the mask rows, the 32-bit pixels, then the AND mask.</summary>
        static byte[] Dib(Bitmap bmp)
        {
            int n = bmp.Width;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(40); w.Write(n); w.Write(n * 2); w.Write((short)1); w.Write((short)32);
                w.Write(0); w.Write(n * n * 4); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                // Rows go bottom up, each pixel as blue, green, red, alpha.
                for (int y = n - 1; y >= 0; y--)
                    for (int x = 0; x < n; x++) { var c = bmp.GetPixel(x, y); w.Write(c.B); w.Write(c.G); w.Write(c.R); w.Write(c.A); }
                // The mask stays clear, as the alpha channel gives the transparency; its rows are padded to 4 bytes.
                w.Write(new byte[(n + 31) / 32 * 4 * n]);
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
