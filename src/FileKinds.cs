/*
 * Sorts dropped files into Kind values by extension, decides which files a drop target can use,
 * and builds the short label shown for that target. Usable filters a drop against a Target, asks
 * Office.CanHandle about conversions that need an office suite, and gives a reason when nothing is
 * left; Describe then labels the filtered list. All lookups use only the extension, ignoring case,
 * and never open the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DropWheel
{
    public static class FileKinds
    {
        static readonly HashSet<string> ImageExt    = Set(".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".dib", ".gif", ".tif", ".tiff", ".webp", ".heic", ".heif", ".avif");
        static readonly HashSet<string> JpegExt     = Set(".jpg", ".jpeg", ".jpe", ".jfif");
        static readonly HashSet<string> WordExt     = Set(".doc", ".docx", ".docm", ".dot", ".dotx", ".rtf", ".odt", ".txt");
        static readonly HashSet<string> ExcelExt    = Set(".xls", ".xlsx", ".xlsm", ".xlsb", ".ods", ".csv");
        static readonly HashSet<string> PptExt      = Set(".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".odp");

        static HashSet<string> Set(params string[] items) { return new HashSet<string>(items, StringComparer.OrdinalIgnoreCase); }

        public static IEnumerable<string> AllExtensions
        {
            get
            {
                // Each extension comes out once, because the sets don't overlap. JpegExt is left
                // out because ImageExt already contains its members.
                return ImageExt.Concat(new[] { ".pdf" }).Concat(WordExt).Concat(ExcelExt).Concat(PptExt);
            }
        }

        public static Kind Of(string path)
        {
            // GetExtension keeps the leading dot and returns "" when there is none. The
            // null-coalesce covers a null path, so such inputs fall through to Kind.Unknown.
            var ext = Path.GetExtension(path) ?? "";
            if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return Kind.Pdf;
            if (ImageExt.Contains(ext)) return Kind.Image;
            if (WordExt.Contains(ext)) return Kind.Word;
            if (ExcelExt.Contains(ext)) return Kind.Excel;
            if (PptExt.Contains(ext)) return Kind.PowerPoint;
            return Kind.Unknown;
        }

        public static bool IsJpeg(string path)
        {
            return JpegExt.Contains(Path.GetExtension(path) ?? "");
        }

        public static bool IsOffice(Kind k) { return k == Kind.Word || k == Kind.Excel || k == Kind.PowerPoint; }

        static bool Ext(string path, string ext)
        {
            return string.Equals(Path.GetExtension(path), ext, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps, in input order, the files the target can make something from. Each target skips
        /// sources already in its own format: a .docx for Word, a .png for Png, any JPEG extension
        /// for Jpg. reason stays null whenever the returned list is non-empty.
        /// </summary>
        public static List<string> Usable(Target t, IList<string> files, out string reason)
        {
            var usable = new List<string>();
            bool officeMissing = false;
            foreach (var f in files)
            {
                var k = Of(f);
                bool ok;
                switch (t)
                {
                    case Target.Pdf:      ok = k == Kind.Image || IsOffice(k); break;
                    case Target.Word:     ok = k == Kind.Image || k == Kind.Pdf || (k == Kind.Word && !Ext(f, ".docx")); break;
                    case Target.Png:      ok = (k == Kind.Image && !Ext(f, ".png")) || k == Kind.Pdf || IsOffice(k); break;
                    case Target.Jpg:      ok = (k == Kind.Image && !IsJpeg(f)) || k == Kind.Pdf || IsOffice(k); break;
                    case Target.Compress: ok = k == Kind.Image || k == Kind.Pdf; break;
                    case Target.Merge:    ok = k == Kind.Image || k == Kind.Pdf || IsOffice(k); break;
                    default: ok = false; break;
                }
                if (!ok) continue;
                // Sources that need an office converter are counted separately so the reason can say what is missing.
                bool converts = IsOffice(k) || (t == Target.Word && k == Kind.Pdf);
                // A file the office check rejects is only flagged, not counted, so a mixed drop
                // still goes ahead with the rest.
                if (converts && !Office.CanHandle(k, t)) { officeMissing = true; continue; }
                usable.Add(f);
            }
            reason = null;
            // Merge needs at least two inputs. With a single usable file the list is cleared, and
            // the message says why; with none, the messages below apply.
            if (t == Target.Merge && usable.Count == 1) { reason = "Needs 2+ files"; usable.Clear(); }
            // Example: one .exe dropped on Pdf gives "Not for this file". Two .docx files that
            // Office.CanHandle refuses give "Needs MS Office or LibreOffice". That message appears
            // only when nothing at all was usable.
            if (usable.Count == 0 && reason == null) reason = officeMissing ? "Needs MS Office or LibreOffice" : (files.Count > 1 ? "Not for these files" : "Not for this file");
            return usable;
        }

        // What the drop will make.
        public static string Describe(Target t, IList<string> usable)
        {
            // Example: three .png files on Pdf match images == n and read "3 images → PDF". Two
            // images plus one .xlsx read "3 files → PDF". For Png or Jpg, a single PDF reads
            // "Pages → PNG".
            int n = usable.Count;
            int images = usable.Count(f => Of(f) == Kind.Image), pdfs = usable.Count(f => Of(f) == Kind.Pdf);
            switch (t)
            {
                case Target.Pdf:
                    return n == 1 ? KindName(usable[0]) + " → PDF" : (images == n ? n + " images → PDF" : n + " files → PDF");
                case Target.Word:
                    return n == 1 ? KindName(usable[0]) + " → Word" : (images == n ? n + " images → 1 doc" : n + " files → Word");
                case Target.Png: case Target.Jpg:
                    string format = t == Target.Png ? "PNG" : "JPG";
                    return n == 1 ? ((pdfs == 1 ? "Pages" : KindName(usable[0])) + " → " + format) : (n + " files → " + format);
                case Target.Compress:
                    return n == 1 ? "Smaller " + (pdfs == 1 ? "PDF" : "image") : "Shrink " + n + " files";
                case Target.Merge:
                    return n + " files → 1 PDF";
            }
            return "";
        }

        static string KindName(string f)
        {
            switch (Of(f))
            {
                case Kind.Image:      return "Image";
                case Kind.Pdf:        return "PDF";
                // Text files belong to the Word kind but get their own label.
                case Kind.Word:       return Ext(f, ".txt") ? "Text" : "Word";
                case Kind.Excel:      return "Excel";
                case Kind.PowerPoint: return "Slides";
            }
            return "File";
        }

        /// <summary>
        /// Returns a new list and leaves the input untouched. On Windows the shell's logical
        /// comparison puts "page2" before "page10". If that call throws, or on other platforms,
        /// ordinal case-insensitive order is used, which puts "page10" first.
        /// </summary>
        public static List<string> NaturalSort(IEnumerable<string> files)
        {
            var list = files.ToList();
            list.Sort((a, b) =>
            {
                string na = Path.GetFileName(a), nb = Path.GetFileName(b);
                if (Native.IsWindows)
                {
                    try { return Native.StrCmpLogicalW(na, nb); } catch { }
                }
                return string.Compare(na, nb, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }
    }
}
