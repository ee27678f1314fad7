/*
 * Loads images into upright 32-bit ARGB bitmaps and encodes them as JPEG or PNG. Load decodes with
 * GDI+ from an in-memory copy and reads the EXIF orientation, through JpegInfo for JPEG bytes and
 * GDI+ properties otherwise. On Windows it falls back to Wic when GDI+ rejects the format, and
 * LoadOriented then bakes the orientation into the pixels. Resize, ToOpaque24 and the encoders
 * return new bitmaps or byte arrays and leave the source to the caller. JpegInfo also reads the
 * frame header and decides whether a JPEG's frame counts as embeddable.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DropWheel
{
    // Image loading. .NET (GDI+) is tried first — it's the cheapest. What GDI+ refuses with
    // "Parameter is not valid" falls back to WIC.
    internal static class ImageIO
    {
        // Loads with EXIF orientation applied. Phone/camera JPEGs store pixels sideways and
        // rely on the orientation tag; without applying it, converted images come out
        // rotated relative to their siblings.
        public static Bitmap LoadOriented(string path)
        {
            // An image decoded through WIC keeps orientation 1, so it comes back unrotated.
            int o;
            return ApplyOrientation(Load(path, out o), o);
        }

        public static Bitmap Load(string path, out int orientation)
        {
            orientation = 1;
            // Reading the whole file once lets the same bytes feed both the decoder and the JPEG
            // header scan.
            byte[] bytes = File.ReadAllBytes(path);
            try
            {
                // GDI+ needs its source stream alive as long as the Image exists, so Copy32 makes
                // a stand-alone bitmap before both usings close. Colour management and full data
                // validation are both turned off.
                using (var ms = new MemoryStream(bytes))
                using (var src = Image.FromStream(ms, false, false))
                {
                    // A file counts as JPEG by its extension or by its FF D8 start bytes, so a
                    // misnamed JPEG still has its raw EXIF read. Other formats ask GDI+ for tag
                    // 0x0112.
                    orientation = FileKinds.IsJpeg(path) || (bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8)
                        ? JpegInfo.ReadOrientation(bytes) : GetOrientation(src);
                    return Copy32(src);
                }
            }
            catch (ArgumentException) { }   // "Parameter is not valid" — format GDI+ won't parse
            catch (OutOfMemoryException) { }

            // Only the two caught GDI+ failures reach this point; errors such as a failed file
            // read propagate from above.
            if (Native.IsWindows) return Wic.Load(path);
            throw new NotSupportedException("This image format isn't supported");
        }

        // Redraws any source format (including indexed ones) 1:1 into a fresh 32bpp ARGB bitmap at 96 DPI.
        public static Bitmap Copy32(Image img)
        {
            // SourceCopy writes alpha as-is instead of blending it over the empty bitmap.
            // Nearest-neighbour sampling with a half-pixel offset turns the same-size draw into an
            // exact pixel copy, with no blur or shift.
            var b = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
            b.SetResolution(96f, 96f);
            using (var g = Graphics.FromImage(b)) {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
            }
            return b;
        }

        public static int GetOrientation(Image img)
        {
            try
            {
                // Checking PropertyIdList first avoids the exception GetPropertyItem raises for a
                // missing tag. Any failure, or a value outside 1–8, falls back to 1, which means
                // upright.
                if (img.PropertyIdList.Contains(0x0112))
                {
                    var p = img.GetPropertyItem(0x0112);
                    if (p.Value != null && p.Value.Length >= 2)
                    {
                        int o = BitConverter.ToUInt16(p.Value, 0);
                        if (o >= 1 && o <= 8) return o;
                    }
                }
            }
            catch { }
            return 1;
        }

        // Bakes EXIF orientation 2-8 into the pixels (returns the new bitmap, disposing the source),
        // so every downstream encoder sees an upright image.
        public static Bitmap ApplyOrientation(Bitmap b, int o)
        {
            // Out-of-range values return the same bitmap, not disposed, so callers can't count on
            // getting a new object. Values 5–8 include a quarter turn, so width and height swap.
            if (o < 2 || o > 8) return b;
            int w = b.Width, h = b.Height;
            bool swap = o >= 5;
            int nw = swap ? h : w, nh = swap ? w : h;
            // Locking as 32bpp ARGB gives one int per pixel. Rows are copied one at a time because
            // Stride can be larger than width*4.
            int[] src = new int[w * h];
            var sd = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++) Marshal.Copy(sd.Scan0 + y * sd.Stride, src, y * w, w);
            b.UnlockBits(sd);
            int[] dst = new int[nw * nh];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int nx, ny;
                    // Example for 6 with w=4, h=3: the result is 3 wide and 4 tall. Source pixel
                    // (0,0) goes to nx=h-1-0=2, ny=0, the top-right corner, so the image turns a
                    // quarter clockwise. Value 3 mirrors both axes; 2 and 4 mirror one.
                    switch (o)
                    {
                        case 2: nx = w - 1 - x; ny = y; break;
                        case 3: nx = w - 1 - x; ny = h - 1 - y; break;
                        case 4: nx = x; ny = h - 1 - y; break;
                        case 5: nx = y; ny = x; break;
                        case 6: nx = h - 1 - y; ny = x; break;
                        case 7: nx = h - 1 - y; ny = w - 1 - x; break;
                        default: nx = y; ny = w - 1 - x; break; // 8
                    }
                    dst[ny * nw + nx] = src[y * w + x];
                }
            var r = new Bitmap(nw, nh, PixelFormat.Format32bppArgb);
            r.SetResolution(96f, 96f);
            var rd = r.LockBits(new Rectangle(0, 0, nw, nh), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < nh; y++) Marshal.Copy(dst, y * nw, rd.Scan0 + y * rd.Stride, nw);
            r.UnlockBits(rd);
            // Only this path disposes the source, so the caller's old reference is stale after it.
            b.Dispose();
            return r;
        }

        public static bool HasTransparency(Bitmap b)
        {
            if (!Image.IsAlphaPixelFormat(b.PixelFormat)) return false;
            var rect = new Rectangle(0, 0, b.Width, b.Height);
            var data = b.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[data.Stride];
                for (int y = 0; y < b.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                    // In 32bpp ARGB memory each pixel is stored as B, G, R, A, so index 3 and
                    // every fourth byte after it is alpha. The first value below 255 ends the
                    // scan.
                    for (int x = 3; x < b.Width * 4; x += 4)
                        if (row[x] != 255) return true;
                }
                return false;
            }
            finally { b.UnlockBits(data); }
        }

        // Flattens transparency onto white. Makes JPEG-bound and PDF-bound output background-agnostic
        // instead of GDI+ silently making format choices for us.
        public static Bitmap ToOpaque24(Bitmap src)
        {
            // Semi-transparent pixels are blended with white rather than losing their alpha
            // outright. The source is not disposed.
            var b = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
            b.SetResolution(96f, 96f);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel);
            }
            return b;
        }

        // Shrinks so the LONGEST side is at most maxSide, preserving aspect. Never upscales — converting
        // a small PNG must yield a JPG of the same size. Returns null when no shrink is needed so
        // callers reuse the original bitmap.
        public static Bitmap Resize(Bitmap src, int maxSide)
        {
            int w = src.Width, h = src.Height;
            // Example: 4000×3000 with maxSide 2000 gives r=0.5 and a 2000×1500 result. The
            // Math.Max(1, …) floors keep very thin images valid: for 10000×1 the height rounds to
            // 0 and is raised to 1.
            if (Math.Max(w, h) <= maxSide) return null;
            double r = (double)maxSide / Math.Max(w, h);
            int nw = Math.Max(1, (int)Math.Round(w * r));
            int nh = Math.Max(1, (int)Math.Round(h * r));
            var b = new Bitmap(nw, nh, PixelFormat.Format32bppArgb);
            b.SetResolution(96f, 96f);
            using (var g = Graphics.FromImage(b))
            using (var wrap = new System.Drawing.Imaging.ImageAttributes())
            {
                // Mirror-tile outside the source rect so the bicubic kernel doesn't darken the edges.
                wrap.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.DrawImage(src, new Rectangle(0, 0, nw, nh), 0, 0, w, h, GraphicsUnit.Pixel, wrap);
            }
            return b;
        }

        public static byte[] EncodeJpeg(Bitmap src, long quality)
        {
            using (var b = ToOpaque24(src))
            using (var ms = new MemoryStream())
            {
                // First throws if no JPEG encoder is installed. Quality is on the GDI+ 0–100
                // scale, and the 24-bit copy is disposed once encoding ends.
                var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (var p = new EncoderParameters(1))
                {
                    p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                    b.Save(ms, enc, p);
                }
                return ms.ToArray();
            }
        }

        // PNG keeps its alpha (sprites, logos, captures). Opaque sources are flattened to 24-bit.
        public static byte[] EncodePng(Bitmap src)
        {
            // Opaque images are saved as 24-bit to drop an unused alpha channel; images with
            // transparency are saved as they are.
            using (var ms = new MemoryStream())
            {
                if (HasTransparency(src)) src.Save(ms, ImageFormat.Png);
                else { using (var b = ToOpaque24(src)) b.Save(ms, ImageFormat.Png); }
                return ms.ToArray();
            }
        }

        public static void SaveJpeg(Bitmap b, string path, long quality)
        {
            // The encode runs in memory first, so a failed encode never reaches Out.WriteAtomic.
            Out.WriteAtomic(path, EncodeJpeg(b, quality));
        }

        public static void SavePng(Bitmap b, string path)
        {
            Out.WriteAtomic(path, EncodePng(b));
        }
    }

    // Reads a JPEG's marker segments: frame header, EXIF orientation and the Adobe APP14 marker.
    internal sealed class JpegInfo
    {
        /// <summary>
        /// These come only from a frame header found before the scan data and stay 0 when none is
        /// seen.
        /// </summary>
        public int Width, Height, Components, Bits;
        public int Orientation = 1;
        public bool Adobe;
        bool Embeddable;

        // Only 8-bit SOF0-SOF2 frames with 1, 3 or 4 components count as embeddable.
        public static JpegInfo Parse(byte[] b)
        {
            var i = Scan(b);
            return i != null && i.Embeddable ? i : null;
        }

        public static int ReadOrientation(byte[] b)
        {
            var i = Scan(b);
            return i == null ? 1 : i.Orientation;
        }

        /// <summary>
        /// Walks marker segments from offset 2 until start of scan, end of image, or a length that
        /// doesn't fit. It returns an object for any buffer that starts FF D8, even without a frame
        /// header. That is why ReadOrientation can use it directly, while Parse also requires
        /// Embeddable.
        /// </summary>
        static JpegInfo Scan(byte[] b)
        {
            if (b == null || b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
            var info = new JpegInfo();
            bool frame = false, rejected = false;
            int pos = 2;
            while (pos + 4 <= b.Length)
            {
                if (b[pos] != 0xFF) { pos++; continue; }          // fill / resync
                byte m = b[pos + 1];
                if (m == 0xFF) { pos++; continue; }               // fill byte
                // SOI, TEM and RST0–RST7 have no length field, so only their two marker bytes are
                // skipped.
                if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { pos += 2; continue; }
                if (m == 0xD9 || m == 0xDA) break;                // EOI / SOS
                int len = (b[pos + 2] << 8) | b[pos + 3];
                // The length counts its own two bytes but not the marker, so the next marker is at
                // pos + 2 + len. For example, len 16 at pos 2 puts it at 20.
                if (len < 2 || pos + 2 + len > b.Length) break;
                int p = pos + 4, size = len - 2;
                // An APP1 payload has to start with "Exif" and two zero bytes; the TIFF header
                // follows, hence the 6-byte offset.
                if (m == 0xE1 && size >= 14 && Ascii(b, p, 6) == "Exif\0\0") info.Orientation = ExifOrientation(b, p + 6, size - 6);
                else if (m == 0xEE && size >= 5 && Ascii(b, p, 5) == "Adobe") info.Adobe = true; // APP14: transform flag decides YCCK vs CMYK
                else if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    // C0–CF, minus C4, C8 and CC, are frame headers. Anything above C2 marks the
                    // file non-embeddable, but scanning continues so orientation is still read.
                    // The payload holds precision, height, width, then component count.
                    if (m > 0xC2 || size < 6) { rejected = true; pos += 2 + len; continue; }
                    info.Bits = b[p]; info.Height = (b[p + 1] << 8) | b[p + 2];
                    info.Width = (b[p + 3] << 8) | b[p + 4]; info.Components = b[p + 5];
                    frame = true;
                }
                pos += 2 + len;
            }
            info.Embeddable = frame && !rejected && info.Width > 0 && info.Height > 0
                && info.Bits == 8 && (info.Components == 1 || info.Components == 3 || info.Components == 4);
            return info;
        }

        static string Ascii(byte[] b, int start, int count)
        {
            var c = new char[count];
            for (int i = 0; i < count; i++) c[i] = (char)b[start + i];
            return new string(c);
        }

        /// <summary>
        /// t points at the TIFF header, which all EXIF offsets are relative to, and len bounds
        /// them. "II" means little-endian, "MM" big-endian, and 0x2A must follow.
        /// </summary>
        static int ExifOrientation(byte[] b, int t, int len)
        {
            try
            {
                if (len < 8) return 1;
                bool le = b[t] == 0x49 && b[t + 1] == 0x49, be = b[t] == 0x4D && b[t + 1] == 0x4D;
                if (!le && !be) return 1;
                Func<int, int> u16 = p => le ? (b[p] | (b[p + 1] << 8)) : ((b[p] << 8) | b[p + 1]);
                Func<int, long> u32 = p => le ? ((long)b[p + 3] << 24) + ((long)b[p + 2] << 16) + ((long)b[p + 1] << 8) + b[p]
                                              : ((long)b[p] << 24) + ((long)b[p + 1] << 16) + ((long)b[p + 2] << 8) + b[p + 3];
                if (u16(t + 2) != 0x002A) return 1;
                long ifd = u32(t + 4);
                if (ifd < 8 || ifd + 2 > len) return 1;
                // IFD0 starts with a 2-byte entry count. Each 12-byte entry holds tag, type, count
                // and a 4-byte value field; a short orientation value sits in the first two value
                // bytes at ent+8.
                int i = t + (int)ifd, count = u16(i);
                for (int e = 0; e < count; e++)
                {
                    int ent = i + 2 + e * 12;
                    if (ent + 12 > t + len) break;
                    if (u16(ent) == 0x0112) { int o = u16(ent + 8); return o >= 1 && o <= 8 ? o : 1; }
                }
            }
            catch { }
            // A truncated block that indexes past the array ends up in the catch and also returns
            // 1.
            return 1;
        }
    }

    // Windows Imaging Component fallback for images GDI+ can't decode, using the installed
    // Windows codecs.
    internal static class Wic
    {
        static readonly Guid CLSID_WICImagingFactory = new Guid("cacaf262-9370-4615-a13b-9f5539da4c0a");
        static readonly Guid GUID_WICPixelFormat32bppBGRA = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90f");

        /// <summary>
        /// For ComImport interfaces the runtime calls methods by their position in the vtable. The
        /// parameterless placeholders only reserve slots, so they must keep their order and never
        /// be called.
        /// </summary>
        [ComImport, Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IWICImagingFactory
        {
            void CreateDecoderFromFilename([MarshalAs(UnmanagedType.LPWStr)] string wzFilename, IntPtr pguidVendor, uint dwDesiredAccess,
                int metadataOptions, out IWICBitmapDecoder ppIDecoder);
            void CreateDecoderFromStream();
            void CreateDecoderFromFileHandle();
            void CreateComponentInfo();
            void CreateDecoder();
            void CreateEncoder();
            void CreatePalette();
            void CreateFormatConverter(out IWICFormatConverter ppIFormatConverter);
        }

        [ComImport, Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IWICBitmapDecoder
        {
            void QueryCapability(); void Initialize(); void GetContainerFormat(); void GetDecoderInfo(); void CopyPalette();
            void GetMetadataQueryReader(); void GetPreview(); void GetColorContexts(); void GetThumbnail();
            void GetFrameCount(out uint count);
            void GetFrame(uint index, out IWICBitmapFrameDecode frame);
        }

        [ComImport, Guid("3b16811b-6a43-4ec9-a813-3d930c13b940"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IWICBitmapFrameDecode
        {
            void GetSize(out uint w, out uint h);
            void GetPixelFormat(out Guid fmt);
            void GetResolution(out double x, out double y);
            void CopyPalette(IntPtr palette);
            void CopyPixels(IntPtr rect, uint stride, uint size, IntPtr buffer);
            void GetMetadataQueryReader(); void GetColorContexts(); void GetThumbnail();
        }

        [ComImport, Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IWICBitmapSource
        {
            void GetSize(out uint w, out uint h);
            void GetPixelFormat(out Guid fmt);
            void GetResolution(out double x, out double y);
            void CopyPalette(IntPtr palette);
            void CopyPixels(IntPtr rect, uint stride, uint size, IntPtr buffer);
        }

        [ComImport, Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IWICFormatConverter
        {
            void GetSize(out uint w, out uint h);
            void GetPixelFormat(out Guid fmt);
            void GetResolution(out double x, out double y);
            void CopyPalette(IntPtr palette);
            void CopyPixels(IntPtr rect, uint stride, uint size, IntPtr buffer);
            void Initialize(IWICBitmapSource source, ref Guid dstFormat, int dither, IntPtr palette, double alphaThresholdPercent, int paletteTranslate);
            void CanConvert();
        }

        /// <summary>
        /// Decodes only frame 0, so a multi-frame file yields its first image. The converter
        /// outputs 32bpp BGRA, whose byte order matches GDI+ Format32bppArgb, so CopyPixels can
        /// write straight into the locked bitmap.
        /// </summary>
        public static Bitmap Load(string path)
        {
            IWICImagingFactory factory = null;
            IWICBitmapDecoder decoder = null;
            IWICBitmapFrameDecode frame = null;
            IWICFormatConverter converter = null;
            try
            {
                factory = (IWICImagingFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_WICImagingFactory));
                factory.CreateDecoderFromFilename(path, IntPtr.Zero, 0x80000000u /* GENERIC_READ */, 1 /* WICDecodeMetadataCacheOnLoad */, out decoder);
                decoder.GetFrame(0, out frame);
                factory.CreateFormatConverter(out converter);
                var fmt = GUID_WICPixelFormat32bppBGRA;
                // Casting the frame to IWICBitmapSource makes the runtime query that interface on
                // the same COM object.
                converter.Initialize((IWICBitmapSource)frame, ref fmt, 0 /* WICBitmapDitherTypeNone */, IntPtr.Zero, 0, 0 /* WICBitmapPaletteTypeCustom */);
                uint w, h;
                converter.GetSize(out w, out h);
                var bmp = new Bitmap((int)w, (int)h, PixelFormat.Format32bppArgb);
                try
                {
                    var data = bmp.LockBits(new Rectangle(0, 0, (int)w, (int)h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    // A null rectangle copies the whole image. The buffer size is stride times
                    // height, matching the locked region.
                    try { converter.CopyPixels(IntPtr.Zero, (uint)data.Stride, (uint)data.Stride * h, data.Scan0); }
                    finally { bmp.UnlockBits(data); }
                }
                // A failed copy leaves no half-filled bitmap holding GDI+ memory until finalization.
                catch { bmp.Dispose(); throw; }
                return bmp;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only COM failures get the new message; the COM exception is kept as the inner
                // exception.
                throw new NotSupportedException("Windows can't open this image (" + Path.GetExtension(path) + "). Install its image extension from the Microsoft Store.", ex);
            }
            finally
            {
                // Objects are released in reverse order of creation; null entries are ones never
                // created because an earlier step failed.
                foreach (var o in new object[] { converter, frame, decoder, factory })
                    if (o != null) Marshal.ReleaseComObject(o);
            }
        }
    }
}
