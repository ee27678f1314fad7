/*
 * Runs Converter.Run against LibreOffice to check office files going to PDF, PDF and RTF going to
 * Word, and the error for a damaged file. The Word half reuses a PDF made by the first half, so
 * the order of steps inside the test matters.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace DropWheel.Tests
{
    // These run the real LibreOffice, about a second a file, so cases share runs.
    public class OfficeTests
    {
        [Fact]
        public void OfficeFilesBecomePdfAndPdfOrRtfBecomeWord()
        {
            var d = TestFiles.NewDir();
            var txt = Path.Combine(d, "note.txt");
            File.WriteAllText(txt, "Hello from the wheel");
            var csv = Path.Combine(d, "sheet.csv");
            File.WriteAllText(csv, "a,b\n1,2\n");
            var rtf = Path.Combine(d, "letter.rtf");
            File.WriteAllText(rtf, @"{\rtf1\ansi Dear reader\par}");
            Assert.True(Office.CanHandle(Kind.Excel, Target.Pdf));

            var pdf = Converter.Run(Target.Pdf, new List<string> { txt, csv }, null);
            Assert.Empty(pdf.Errors);
            // Sorting the names makes the check independent of the order Outputs lists them in.
            Assert.Equal(new[] { "note.pdf", "sheet.pdf" }, pdf.Outputs.Select(Path.GetFileName).OrderBy(n => n));
            // Only the four-byte %PDF header is checked, not what the pages hold.
            foreach (var o in pdf.Outputs) Assert.StartsWith("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(o), 0, 4));

            // The PDF made above goes back to Word through LibreOffice's PDF import.
            var word = Converter.Run(Target.Word, new List<string> { Path.Combine(d, "note.pdf"), rtf }, null);
            Assert.Empty(word.Errors);
            Assert.Equal(2, word.Outputs.Count);
            // The text is searched for in the raw document XML, so it has to appear there unbroken
            // by markup.
            Assert.Contains("Hello from the wheel", DocumentText(Path.Combine(d, "note.docx")));
            Assert.Contains("Dear reader", DocumentText(Path.Combine(d, "letter.docx")));
        }

        [Fact]
        public void UnreadableFileFailsPlainlyAndLeavesNothing()
        {
            var d = TestFiles.NewDir();
            var bad = Path.Combine(d, "broken.xlsx");
            // A cut-off download: the zip signature of an .xlsx and nothing after it.
            File.WriteAllBytes(bad, new byte[] { 0x50, 0x4B, 3, 4 }.Concat(new byte[200]).ToArray());
            var r = Converter.Run(Target.Pdf, new List<string> { bad }, null);
            // The error names the file, and the folder afterwards holds only the input, so no
            // partial output is left behind.
            Assert.Equal(new[] { "broken.xlsx: LibreOffice couldn't convert this file" }, r.Errors);
            Assert.Equal(new[] { bad }, Directory.GetFiles(d));
        }

        /// <summary>
        /// Returns the XML of the document body, with its tags, not plain text.
        /// </summary>
        private static string DocumentText(string docx)
        {
            using (var z = new ZipArchive(File.OpenRead(docx)))
            using (var s = new StreamReader(z.GetEntry("word/document.xml").Open()))
                return s.ReadToEnd();
        }
    }
}
