using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace DropWheel
{
    /// <summary>The few pdfium calls the converter needs: open, render a page, merge documents.</summary>
    internal static class Pdfium
    {
        // pdfium is not thread-safe and every job runs on a thread of its own.
        private static readonly object Sync = new object();
        private static bool _initialised;

        static Pdfium()
        {
            // The packages put one build per architecture in a folder of its own (x64, x86, arm64),
            // which DllImport never looks in. Loading the one for this process by its full path makes
            // DllImport("pdfium") bind to it. Mono binds a DllImport when it compiles the calling
            // method, so the entry points touch Sync (running this) before calling any such method.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
            if (Native.IsWindows) LoadLibrary(Path.Combine(dir, "pdfium.dll"));
            else dlopen(Path.Combine(dir, "libpdfium.so"), 2 /* RTLD_NOW */);
        }

        public sealed class Doc : IDisposable
        {
            private GCHandle _data;
            private IntPtr _doc;

            public static Doc Open(string path)
            {
                // Reading the file ourselves spares pdfium's char* paths, which can't carry every
                // file name Windows allows.
                var data = File.ReadAllBytes(path);
                lock (Sync) return new Doc(data);
            }

            private Doc(byte[] data)
            {
                if (!_initialised) { FPDF_InitLibrary(); _initialised = true; }
                // pdfium reads from the buffer for as long as the document is open, so it must not move.
                _data = GCHandle.Alloc(data, GCHandleType.Pinned);
                _doc = FPDF_LoadMemDocument(_data.AddrOfPinnedObject(), data.Length, null);
                if (_doc != IntPtr.Zero) return;
                _data.Free();
                if (FPDF_GetLastError() == 4) throw new PdfPasswordException("this PDF is password-protected");
                throw new InvalidDataException("this PDF can't be opened");
            }

            public int PageCount { get { lock (Sync) return FPDF_GetPageCount(_doc); } }

            /// <summary>The page on white at dpi, and its size in points.</summary>
            public Bitmap Render(int index, float dpi, out float widthPt, out float heightPt)
            {
                lock (Sync)
                {
                    var page = FPDF_LoadPage(_doc, index);
                    if (page == IntPtr.Zero) throw new InvalidDataException("a page of this PDF can't be read");
                    try
                    {
                        widthPt = FPDF_GetPageWidthF(page);
                        heightPt = FPDF_GetPageHeightF(page);
                        int w = Math.Max(1, (int)Math.Round(widthPt * dpi / 72)), h = Math.Max(1, (int)Math.Round(heightPt * dpi / 72));
                        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                        var bits = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                        // pdfium draws straight into the bitmap's memory; its BGRA is GDI+'s 32bpp ARGB.
                        var fb = FPDFBitmap_CreateEx(w, h, 4 /* FPDFBitmap_BGRA */, bits.Scan0, bits.Stride);
                        FPDFBitmap_FillRect(fb, 0, 0, w, h, 0xFFFFFFFF);
                        FPDF_RenderPageBitmap(fb, page, 0, 0, w, h, 0, 1 /* FPDF_ANNOT */);
                        FPDFBitmap_Destroy(fb);
                        bmp.UnlockBits(bits);
                        return bmp;
                    }
                    finally { FPDF_ClosePage(page); }
                }
            }

            public void Dispose()
            {
                lock (Sync)
                {
                    if (_doc == IntPtr.Zero) return;
                    FPDF_CloseDocument(_doc);
                    _doc = IntPtr.Zero;
                    _data.Free();
                }
            }

            internal IntPtr Handle { get { return _doc; } }
        }

        /// <summary>All pages of pdfs, in order, into one new PDF at outPath.</summary>
        public static void Merge(IList<string> pdfs, string outPath)
        {
            var tmp = outPath + ".dwtmp";
            try
            {
                lock (Sync) Write(pdfs, tmp);
                Out.MoveInto(tmp, outPath);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        private static void Write(IList<string> pdfs, string path)
        {
            var docs = new List<Doc>();
            try
            {
                foreach (var f in pdfs) docs.Add(Doc.Open(f));
                var merged = FPDF_CreateNewDocument();
                try
                {
                    foreach (var d in docs)
                        if (!FPDF_ImportPages(merged, d.Handle, null, FPDF_GetPageCount(merged)))
                            throw new InvalidDataException("the pages of a PDF can't be copied");
                    using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        // An exception must not cross pdfium's frames: a failed write makes the save fail instead.
                        WriteBlock block = (self, data, size) =>
                        {
                            try
                            {
                                var buf = new byte[size];
                                Marshal.Copy(data, buf, 0, (int)size);
                                fs.Write(buf, 0, buf.Length);
                                return 1;
                            }
                            catch { return 0; }
                        };
                        var writer = new FileWrite { Version = 1, Block = block };
                        if (!FPDF_SaveAsCopy(merged, ref writer, 0)) throw new IOException("the merged PDF can't be saved");
                        GC.KeepAlive(block);
                    }
                }
                finally { FPDF_CloseDocument(merged); }
            }
            finally { foreach (var d in docs) d.Dispose(); }
        }

        // Callbacks in pdfium's structs are cdecl everywhere, while its exports use the platform's
        // default. The size is an unsigned long: 32 bits on Windows, the low half of a register on
        // 64-bit Linux.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int WriteBlock(IntPtr self, IntPtr data, uint size);

        [StructLayout(LayoutKind.Sequential)]
        private struct FileWrite
        {
            public int Version;
            public WriteBlock Block;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode)] private static extern IntPtr LoadLibrary(string path);
        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string path, int mode);

        [DllImport("pdfium")] private static extern void FPDF_InitLibrary();
        [DllImport("pdfium")] private static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
        [DllImport("pdfium")] private static extern uint FPDF_GetLastError();
        [DllImport("pdfium")] private static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport("pdfium")] private static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport("pdfium")] private static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport("pdfium")] private static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium")] private static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport("pdfium")] private static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport("pdfium")] private static extern IntPtr FPDFBitmap_CreateEx(int w, int h, int format, IntPtr scan0, int stride);
        [DllImport("pdfium")] private static extern void FPDFBitmap_FillRect(IntPtr bmp, int x, int y, int w, int h, uint argb);
        [DllImport("pdfium")] private static extern void FPDF_RenderPageBitmap(IntPtr bmp, IntPtr page, int x, int y, int w, int h, int rotate, int flags);
        [DllImport("pdfium")] private static extern void FPDFBitmap_Destroy(IntPtr bmp);
        [DllImport("pdfium")] private static extern IntPtr FPDF_CreateNewDocument();
        [DllImport("pdfium")] private static extern bool FPDF_ImportPages(IntPtr dest, IntPtr src, string range, int index);
        [DllImport("pdfium")] private static extern bool FPDF_SaveAsCopy(IntPtr doc, ref FileWrite writer, uint flags);
    }

    /// <summary>The PDF needs a password; the message is meant for the user as it is.</summary>
    internal sealed class PdfPasswordException : Exception
    {
        public PdfPasswordException(string message) : base(message) { }
    }
}
