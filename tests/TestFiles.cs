using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DropWheel.Tests
{
    /// <summary>Scratch folders and small input files that the tests make for themselves.</summary>
    internal static class TestFiles
    {
        public static string NewDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "dw-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A w x h picture, left half red and right half blue, saved in the given format.</summary>
        public static string Image(string dir, string name, int w, int h, ImageFormat format)
        {
            var path = Path.Combine(dir, name);
            using (var b = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(b))
                {
                    g.FillRectangle(Brushes.Red, 0, 0, w / 2, h);
                    g.FillRectangle(Brushes.Blue, w / 2, 0, w - w / 2, h);
                }
                b.Save(path, format);
            }
            return path;
        }
    }
}
