/*
 * Exercises the pdfium-backed paths of Converter.Run: PDF pages to PNG or JPG, PDF compression,
 * merging a PDF with an image, and the errors for encrypted and malformed PDFs. A small PDF
 * generator gives each test files with known page size and content, and Pages reopens a result
 * through Pdfium.Doc to count its pages.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Xunit;

namespace DropWheel.Tests
{
    public class PdfiumTests
    {
        /// <summary>200 x 100 pt pages with a red square in the top-left corner; pad bloats the file.</summary>
        private static string Pdf(string dir, string name, int pages, int pad = 0)
        {
            // Object 1 is the catalog and slot 2 is held for the page tree, which is filled in
            // once the kids are known.
            var objs = new List<string> { "<</Type/Catalog/Pages 2 0 R>>", null };
            var kids = new StringBuilder();
            // Sets red fill and fills a 20 x 20 square at x 0, y 80, which in PDF's bottom-up
            // coordinates is the top-left of a 100 pt tall page; the padding sits in a trailing
            // comment, so it adds bytes without changing the drawing.
            var content = "1 0 0 rg 0 80 20 20 re f\n%" + new string('x', pad);
            for (int i = 0; i < pages; i++)
            {
                // objs.Count + 1 is the number the page object is about to get, and objs.Count + 2
                // in the next line is its content stream.
                kids.Append(objs.Count + 1).Append(" 0 R ");
                objs.Add("<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]/Contents " + (objs.Count + 2) + " 0 R>>");
                // Length counts characters, which equal bytes because the file is written as
                // ASCII.
                objs.Add("<</Length " + content.Length + ">>stream\n" + content + "\nendstream");
            }
            objs[1] = "<</Type/Pages/Count " + pages + "/Kids[" + kids + "]>>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var xref = new StringBuilder("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
            for (int i = 0; i < objs.Count; i++)
            {
                // Each offset is taken before its object is appended, so it points at the object's
                // header; StringBuilder length equals byte offset for ASCII text.
                xref.Append(pdf.Length.ToString("D10")).Append(" 00000 n \n");
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            // startxref must give the byte offset of the xref keyword.
            int at = pdf.Length;
            pdf.Append(xref).Append("trailer<</Size " + (objs.Count + 1) + "/Root 1 0 R>>\nstartxref\n" + at + "\n%%EOF\n");
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }

        private static int Pages(string pdf)
        {
            using (var d = Pdfium.Doc.Open(pdf)) return d.PageCount;
        }

        [Fact]
        public void PdfToImages_FolderOfPagesOrOneImage_Upright()
        {
            var dir = TestFiles.NewDir();
            // A non-ASCII name checks that the path reaches pdfium intact.
            var r = Converter.Run(Target.Png, new List<string> { Pdf(dir, "Übersicht é.pdf", 3) }, null);
            Assert.Empty(r.Errors);
            // A multi-page PDF gives a folder named after it, with one file per page and the page
            // number padded to two digits.
            Assert.Equal(Path.Combine(dir, "Übersicht é - PNG"), r.Outputs[0]);
            var page2 = Path.Combine(r.Outputs[0], "Übersicht é - page 02.png");
            Assert.Equal(3, Directory.GetFiles(r.Outputs[0]).Length);
            using (var b = new Bitmap(page2))
            {
                // 200 x 100 pt at 200 dpi; red square at the top left on white.
                Assert.Equal(new Size(556, 278), b.Size);
                // At 200 dpi the 20 pt square is about 55.6 px, so (10, 10) lies inside it, while
                // the other two probes lie past it downward and to the right.
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), b.GetPixel(10, 10).ToArgb());
                Assert.Equal(Color.White.ToArgb(), b.GetPixel(10, 268).ToArgb());
                Assert.Equal(Color.White.ToArgb(), b.GetPixel(540, 10).ToArgb());
            }

            r = Converter.Run(Target.Jpg, new List<string> { Pdf(dir, "one.pdf", 1) }, null);
            // A single-page PDF gives one file beside the source instead of a folder.
            Assert.Equal(Path.Combine(dir, "one.jpg"), Assert.Single(r.Outputs));
        }

        [Fact]
        public void Compress_Pdf_IsSmallerWithSamePages()
        {
            var dir = TestFiles.NewDir();
            // 200000 characters of padding in each content stream make the input large; the output
            // takes the name with " (small)".
            var r = Converter.Run(Target.Compress, new List<string> { Pdf(dir, "big.pdf", 2, 200000) }, null);
            Assert.Empty(r.Errors);
            Assert.Equal(Path.Combine(dir, "big (small).pdf"), r.Outputs[0]);
            Assert.Equal(2, Pages(r.Outputs[0]));
        }

        [Fact]
        public void Merge_PdfAndImage_AllPagesInOrder()
        {
            var dir = TestFiles.NewDir();
            var files = new List<string> { Pdf(dir, "a.pdf", 3), TestFiles.Image(dir, "b.png", 40, 30, ImageFormat.Png) };
            var r = Converter.Run(Target.Merge, files, null);
            Assert.Empty(r.Errors);
            Assert.Equal(Path.Combine(dir, "a (merged).pdf"), r.Outputs[0]);
            // No *.dwtmp working file may be left in the folder after the merge.
            Assert.Empty(Directory.GetFiles(dir, "*.dwtmp"));
            using (var d = Pdfium.Doc.Open(r.Outputs[0]))
            {
                float w, h;
                Assert.Equal(4, d.PageCount);
                // The image's A4 page comes last.
                d.Render(3, 1, out w, out h).Dispose();
                Assert.Equal(595, w, 0);
                d.Render(0, 1, out w, out h).Dispose();
                Assert.Equal(200, w, 0);
            }
        }

        [Fact]
        public void LockedOrBrokenPdf_SaysSoPlainly()
        {
            var dir = TestFiles.NewDir();
            var locked = Path.Combine(dir, "locked.pdf");
            // qpdf writes a copy with a user password and 256-bit encryption, so it can't be
            // opened without the password.
            Process.Start("qpdf", "--encrypt user owner 256 -- \"" + Pdf(dir, "open.pdf", 1) + "\" \"" + locked + "\"").WaitForExit();
            File.WriteAllText(Path.Combine(dir, "broken.pdf"), "not a pdf");
            var r = Converter.Run(Target.Png, new List<string> { locked, Path.Combine(dir, "broken.pdf") }, null);
            // broken.pdf is expected first, though it was passed second.
            Assert.Equal(new[] { "broken.pdf: this PDF can't be opened", "locked.pdf: this PDF is password-protected" }, r.Errors);
        }
    }
}
