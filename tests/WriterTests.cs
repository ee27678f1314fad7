/*
 * Runs Converter.Run end to end on three generated images and inspects what it writes. The PDF
 * target must give one A4 page per image, checked with the external pdfinfo tool and by searching
 * the raw file. The Word target must give one .docx zip, with each image stored under word/media
 * and linked from the relationships part. Both tests share Inputs, which writes fresh files into a
 * new scratch folder on every run.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DropWheel.Tests
{
    public class WriterTests
    {
        // A 1600x400 JPEG (wider than A4), a PNG with a clear corner and a 40x20 JPEG tagged as
        // turned 90 degrees (EXIF orientation 6).
        static string[] Inputs(string dir)
        {
            var big = TestFiles.Image(dir, "a.jpg", 1600, 400, ImageFormat.Jpeg);
            var png = Path.Combine(dir, "b.png");
            using (var b = new Bitmap(30, 30))
            {
                using (var g = Graphics.FromImage(b)) g.FillEllipse(Brushes.Green, 0, 0, 30, 30);
                b.Save(png, ImageFormat.Png);
            }
            var turned = TestFiles.Image(dir, "c.jpg", 40, 20, ImageFormat.Jpeg);
            // These bytes go in right after the first two bytes of the JPEG, its start marker,
            // ahead of the encoder's own segments.
            var exif = new byte[] { 0xFF, 0xE1, 0, 34, 69, 120, 105, 102, 0, 0, 73, 73, 42, 0, 8, 0, 0, 0,
                1, 0, 0x12, 1, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0 };
            var bytes = File.ReadAllBytes(turned);
            File.WriteAllBytes(turned, bytes.Take(2).Concat(exif).Concat(bytes.Skip(2)).ToArray());
            return new[] { big, png, turned };
        }

        [Fact]
        public void ImagesBecomeOnePdfOfA4Pages()
        {
            var r = Converter.Run(Target.Pdf, Inputs(TestFiles.NewDir()).ToList(), null);
            // All three inputs must end up in a single output file with no errors.
            Assert.Empty(r.Errors);
            var pdf = Assert.Single(r.Outputs);

            // pdfinfo reads the xref; any fault in it shows on stderr.
            var p = Process.Start(new ProcessStartInfo("pdfinfo", "-f 1 -l 9 \"" + pdf + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both pipes are read to the end before WaitForExit, so the tool cannot stall on a
            // full pipe.
            var info = p.StandardOutput.ReadToEnd();
            var err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal("", err);
            Assert.Contains("Pages:           3", info);
            // Each of the three pages must be 595.28 by 841.89 points, the A4 size.
            Assert.Equal(3, Regex.Matches(info, @"size:\s+595.28 x 841.89").Count);

            // Code page 28591 maps every byte to one character, so the binary PDF can be searched
            // as text without losing bytes.
            var text = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(pdf));
            // The big JPEG goes in as it is, shrunk to the page width and centred.
            Assert.Contains("/Width 1600 /Height 400 /BitsPerComponent 8 /ColorSpace /DeviceRGB /Filter /DCTDecode", text);
            // 1600x400 scaled to the width 595.28 is 595.28*400/1600 = 148.82 high, and centring
            // sets its bottom at (841.89 - 148.82) / 2 = 346.54.
            Assert.Contains("q 595.28 0 0 148.82 0 346.54 cm", text);
            // The clear corners become a soft mask; the turned JPEG stands upright.
            Assert.Contains("/Width 30 /Height 30 /BitsPerComponent 8 /ColorSpace /DeviceGray", text);
            Assert.Contains("/SMask", text);
            // Width and height swap to 20x40, and the data uses FlateDecode rather than the
            // DCTDecode kept for the untouched big JPEG.
            Assert.Contains("/Width 20 /Height 40 /BitsPerComponent 8 /ColorSpace /DeviceRGB /Filter /FlateDecode", text);
        }

        [Fact]
        public void ImagesBecomeOneWordDocument()
        {
            var r = Converter.Run(Target.Word, Inputs(TestFiles.NewDir()).ToList(), null);
            Assert.Empty(r.Errors);
            using (var zip = ZipFile.OpenRead(Assert.Single(r.Outputs)))
            {
                var doc = new StreamReader(zip.GetEntry("word/document.xml").Open()).ReadToEnd();
                var rels = new StreamReader(zip.GetEntry("word/_rels/document.xml.rels").Open()).ReadToEnd();
                // Media names follow input order and keep each file's type, so the PNG stays
                // image2.png between two .jpeg entries.
                foreach (var m in new[] { "image1.jpeg", "image2.png", "image3.jpeg" })
                {
                    Assert.NotNull(zip.GetEntry("word/media/" + m));
                    Assert.Contains("media/" + m, rels);
                }
                // One embed reference per image, with relationship ids rId1 to rId3.
                Assert.Equal(3, Regex.Matches(doc, "r:embed=\"rId[123]\"").Count);
                // The turned JPEG is stored upright.
                using (var s = zip.GetEntry("word/media/image3.jpeg").Open())
                using (var img = Image.FromStream(s))
                    Assert.Equal(new Size(20, 40), img.Size);
            }
        }
    }
}
