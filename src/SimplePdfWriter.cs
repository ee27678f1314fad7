using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DropWheel
{
    /// <summary>One picture in the form a PDF image object takes it.</summary>
    internal sealed class PdfImage
    {
        public byte[] Data;
        public string Filter;
        public int Width, Height;
        // The defaults describe a plain RGB JPEG with no mask, which is all CompressPdf sets.
        public int Components = 3;
        public bool Invert;
        public byte[] Mask;
        public float Dpi = 96f;

        /// <summary>The pages of one image file: one, or one per page of a multi-page TIFF.</summary>
        public static List<PdfImage> FromFile(string path)
        {
            var bytes = File.ReadAllBytes(path);
            var j = JpegInfo.Parse(bytes);
            float dpi = JfifDpi(bytes);
            // An upright JPEG goes in as it is: nothing lost to re-encoding and nothing gained in size.
            // Adobe writes CMYK inverted, so its JPEGs need the flipped decode.
            if (j != null && j.Orientation == 1)
                return new List<PdfImage> { new PdfImage { Data = bytes, Filter = "DCTDecode", Width = j.Width, Height = j.Height,
                    Components = j.Components, Invert = j.Adobe && j.Components == 4, Dpi = dpi } };

            var pages = new List<PdfImage>();
            // Opened here only for the resolution and the TIFF pages, which LoadOriented drops.
            if (j == null)
                try
                {
                    using (var ms = new MemoryStream(bytes))
                    using (var img = Image.FromStream(ms, false, false))
                    {
                        dpi = img.HorizontalResolution;
                        int n = img.RawFormat.Equals(ImageFormat.Tiff) ? img.GetFrameCount(FrameDimension.Page) : 1;
                        for (int i = 0; n > 1 && i < n; i++)
                        {
                            img.SelectActiveFrame(FrameDimension.Page, i);
                            using (var b = ImageIO.Copy32(img)) pages.Add(FromBitmap(b, dpi));
                        }
                    }
                }
                // What GDI+ refuses, LoadOriented may still open through WIC.
                catch (ArgumentException) { }
                catch (OutOfMemoryException) { }
            if (pages.Count == 0)
                using (var b = ImageIO.LoadOriented(path)) pages.Add(FromBitmap(b, dpi));
            return pages;
        }

        // JFIF puts APP0 right after SOI: units at byte 13 (1 per inch, 2 per cm), X density at 14.
        static float JfifDpi(byte[] b)
        {
            if (b.Length < 16 || b[0] != 0xFF || b[3] != 0xE0 || b[6] != 'J') return 96f;
            int d = b[14] << 8 | b[15];
            return d == 0 ? 96f : b[13] == 1 ? d : b[13] == 2 ? d * 2.54f : 96f;
        }

        // Lossless: the pixels as RGB, and the alpha as a soft mask only when something is see-through.
        static PdfImage FromBitmap(Bitmap b, float dpi)
        {
            int w = b.Width, h = b.Height;
            var px = new int[w * h];
            var d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++) Marshal.Copy(d.Scan0 + y * d.Stride, px, y * w, w);
            b.UnlockBits(d);
            var rgb = new byte[w * h * 3];
            var alpha = new byte[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                int p = px[i];
                rgb[i * 3] = (byte)(p >> 16); rgb[i * 3 + 1] = (byte)(p >> 8); rgb[i * 3 + 2] = (byte)p;
                alpha[i] = (byte)(p >> 24);
            }
            return new PdfImage { Data = Zlib(rgb), Filter = "FlateDecode", Width = w, Height = h, Dpi = dpi,
                Mask = ImageIO.HasTransparency(b) ? Zlib(alpha) : null };
        }

        // FlateDecode wants the zlib wrapping that DeflateStream leaves out: a header and an Adler-32.
        static byte[] Zlib(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                using (var z = new DeflateStream(ms, CompressionMode.Compress, true)) z.Write(data, 0, data.Length);
                uint a = 1, s = 0;
                foreach (var x in data) { a = (a + x) % 65521; s = (s + a) % 65521; }
                uint adler = s << 16 | a;
                for (int k = 24; k >= 0; k -= 8) ms.WriteByte((byte)(adler >> k));
                return ms.ToArray();
            }
        }
    }

    /// <summary>A PDF of picture pages, each object written straight to the stream as it is added.</summary>
    internal sealed class SimplePdfWriter
    {
        const float A4W = 595.28f, A4H = 841.89f;
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private readonly Stream _s;
        // Byte offset of object n at [n - 1]; the catalog (1) and the page tree (2) come last,
        // when the pages are known.
        private readonly List<long> _offsets = new List<long> { 0, 0 };
        private readonly List<int> _pages = new List<int>();

        public SimplePdfWriter(Stream s)
        {
            _s = s;
            // The comment of high bytes tells transfer tools that the file is binary.
            Write("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        }

        /// <summary>Centred at its real size, or shrunk to fit when the page is too small for it.</summary>
        public void AddImageOnA4(PdfImage img)
        {
            float w = img.Width * 72f / img.Dpi, h = img.Height * 72f / img.Dpi;
            float k = Math.Min(1f, Math.Min(A4W / w, A4H / h));
            w *= k; h *= k;
            AddImagePage(img, A4W, A4H, (A4W - w) / 2, (A4H - h) / 2, w, h);
        }

        /// <summary>Sizes in points; x and y place the image's lower-left corner.</summary>
        public void AddImagePage(PdfImage img, float pageW, float pageH, float x, float y, float w, float h)
        {
            var head = "/Type /XObject /Subtype /Image /Width " + img.Width + " /Height " + img.Height + " /BitsPerComponent 8 ";
            int mask = img.Mask == null ? 0 : Obj(head + "/ColorSpace /DeviceGray /Filter /FlateDecode", img.Mask);
            var cs = img.Components == 1 ? "DeviceGray" : img.Components == 4 ? "DeviceCMYK" : "DeviceRGB";
            int image = Obj(head + "/ColorSpace /" + cs + " /Filter /" + img.Filter
                + (img.Invert ? " /Decode [1 0 1 0 1 0 1 0]" : "") + (mask > 0 ? " /SMask " + mask + " 0 R" : ""), img.Data);
            int content = Obj("", Latin1.GetBytes("q " + F(w) + " 0 0 " + F(h) + " " + F(x) + " " + F(y) + " cm /Im0 Do Q"));
            _pages.Add(Obj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(pageW) + " " + F(pageH) + "] /Resources << /XObject << /Im0 "
                + image + " 0 R >> >> /Contents " + content + " 0 R >>", null));
        }

        public void Finish()
        {
            Obj("<< /Type /Catalog /Pages 2 0 R >>", null, 1);
            Obj("<< /Type /Pages /Kids [" + string.Join(" ", _pages.Select(p => p + " 0 R")) + "] /Count " + _pages.Count + " >>", null, 2);
            long xref = _s.Position;
            // Every xref entry must be exactly 20 bytes, hence the space before each newline.
            var sb = new StringBuilder("xref\n0 " + (_offsets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (var o in _offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size " + (_offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            Write(sb.ToString());
            _s.Flush();
        }

        // With a stream, body holds only the extra dictionary entries; Length is added here.
        private int Obj(string body, byte[] stream, int num = 0)
        {
            if (num == 0) { _offsets.Add(0); num = _offsets.Count; }
            _offsets[num - 1] = _s.Position;
            Write(num + " 0 obj\n");
            if (stream == null) Write(body);
            else
            {
                Write("<< " + body + " /Length " + stream.Length + " >>\nstream\n");
                _s.Write(stream, 0, stream.Length);
                Write("\nendstream");
            }
            Write("\nendobj\n");
            return num;
        }

        private void Write(string s)
        {
            var b = Latin1.GetBytes(s);
            _s.Write(b, 0, b.Length);
        }

        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
