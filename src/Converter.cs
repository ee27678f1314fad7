/*
 * Converts dropped files to PDF, Word, PNG or JPEG, and also shrinks or merges them. Each job runs
 * on its own thread and writes its outputs next to the source files. Run filters and sorts the
 * input, creates a per-job temp folder, dispatches on the target, and deletes the folder
 * afterwards. Each per-target method wraps every file in Attempt, so one failure becomes a line in
 * JobResult.Errors and does not stop the rest of the job. Out picks writable folders and names
 * that do not clash, and temp files are moved into place only once complete. Log and ZipWriter are
 * self-contained helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DropWheel
{
    /// <summary>Runs a conversion job off the UI thread and reports the outcome back on it.</summary>
    internal static class Converter
    {
        /// <summary>
        /// Runs the job on a background thread in a single-threaded apartment, so the thread does
        /// not keep the process alive on exit. Both progress and done are called from that worker
        /// thread, not the caller's thread. A caller that touches UI from them must marshal back
        /// itself.
        /// </summary>
        public static void RunAsync(Target t, List<string> files, Action<int, int> progress, Action<JobResult> done)
        {
            var th = new Thread(() =>
            {
                JobResult r;
                // Any exception escaping Run is logged and turned into a result with one friendly
                // error, so done is still called exactly once.
                try { r = Run(t, files, progress); }
                catch (Exception ex) { Log.Write("Job failed: " + ex); r = new JobResult { Errors = { Friendly(ex) } }; }
                done(r);
            });
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
        }

        public static JobResult Run(Target t, List<string> input, Action<int, int> progress)
        {
            // A null progress callback becomes a no-op, so the converters can call it without
            // checking.
            progress = progress ?? delegate { };
            string reason;
            // Usable drops files that this target cannot take and gives a reason when it drops
            // them. When nothing survives, that reason, or a generic message, is the only error.
            var files = FileKinds.NaturalSort(FileKinds.Usable(t, input, out reason));
            var r = new JobResult();
            if (files.Count == 0) { r.Errors.Add(reason ?? "Nothing to convert"); return r; }

            // A fresh GUID-named folder per job keeps concurrent jobs from sharing intermediate
            // files.
            var tmp = Path.Combine(Path.GetTempPath(), "DropWheel", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                // A target with no case here falls through, and the caller gets an empty result
                // with no outputs and no errors.
                switch (t)
                {
                    case Target.Pdf: ToPdf(files, r, tmp, progress); break;
                    case Target.Word: ToWord(files, r, tmp, progress); break;
                    case Target.Png: ToImages(files, r, tmp, progress, false); break;
                    case Target.Jpg: ToImages(files, r, tmp, progress, true); break;
                    case Target.Compress: Compress(files, r, progress); break;
                    case Target.Merge: Merge(files, r, tmp, progress); break;
                }
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }
            return r;
        }

        // ------------------------------------------------------------------

        private static string Base(string f) { return Path.GetFileNameWithoutExtension(f); }

        /// <summary>Names one output made from several files after the first of them.</summary>
        private static string GroupName(List<string> files, string suffix)
        {
            var first = Base(files[0]);
            // Example: three images whose first is "scan1" with suffix "" give "scan1 +2"; a
            // single image gives just "scan1".
            return files.Count == 1 ? first + suffix : first + " +" + (files.Count - 1) + suffix;
        }

        /// <summary>
        /// Swallows the failure after logging it, and records it as "name.ext: message". Steps
        /// inside the action that come after the throwing call, such as adding to Outputs, are
        /// skipped.
        /// </summary>
        private static void Attempt(JobResult r, string file, Action a)
        {
            try { a(); }
            catch (Exception ex) { Log.Write("Convert " + file + ": " + ex); r.Errors.Add(Path.GetFileName(file) + ": " + Friendly(ex)); }
        }

        private static void ToPdf(List<string> files, JobResult r, string tmp, Action<int, int> progress)
        {
            // Mixed images and documents: images join one document, each document gets its own.
            var images = files.Where(f => FileKinds.Of(f) == Kind.Image).ToList();
            // Only office documents are picked here, so a file that is neither an image nor an
            // office document (a PDF, for instance) yields no output and no error.
            var docs = files.Where(f => FileKinds.IsOffice(FileKinds.Of(f))).ToList();
            // All images count as one step because they become one PDF. Three images and two
            // documents give a total of 3.
            int total = docs.Count + (images.Count > 0 ? 1 : 0);
            int done = 0;

            if (images.Count > 0)
            {
                progress(done, total);
                var outPath = Out.Unique(Out.DirFor(images[0]), GroupName(images, string.Empty), ".pdf");
                Attempt(r, images[0], () => { ImagesToPdf(images, outPath); r.Outputs.Add(outPath); });
                // The count advances even if the combined PDF failed, so the steps still add up to
                // total.
                done++;
            }
            foreach (var f in docs)
            {
                progress(done++, total);
                var outPath = Out.Unique(Out.DirFor(f), Base(f), ".pdf");
                Attempt(r, f, () => { Office.ToPdf(f, outPath, tmp); r.Outputs.Add(outPath); });
            }
            progress(total, total);
        }

        /// <summary>One image per page, each centred on an A4 page at its real size.</summary>
        public static void ImagesToPdf(IList<string> images, string outPath)
        {
            // Writing to a sibling temp file and then moving it means outPath never holds a
            // half-written PDF. The finally block removes the temp file if anything failed before
            // the move.
            var tmp = outPath + ".dwtmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    var pdf = new SimplePdfWriter(fs);
                    // PdfImage.FromFile can yield several pages for one file, and each becomes its
                    // own A4 page in input order.
                    foreach (var f in images)
                        foreach (var page in PdfImage.FromFile(f))
                            pdf.AddImageOnA4(page);
                    // Finish runs inside the using block so the document is complete before the
                    // stream closes and the file is moved.
                    pdf.Finish();
                }
                Out.MoveInto(tmp, outPath);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        private static void ToWord(List<string> files, JobResult r, string tmp, Action<int, int> progress)
        {
            var images = files.Where(f => FileKinds.Of(f) == Kind.Image).ToList();
            var docs = files.Where(f => FileKinds.Of(f) != Kind.Image).ToList();
            int total = docs.Count + (images.Count > 0 ? 1 : 0);
            int done = 0;

            if (images.Count > 0)
            {
                // Images are combined into a single .docx named after the first image.
                progress(done++, total);
                var outPath = Out.Unique(Out.DirFor(images[0]), GroupName(images, string.Empty), ".docx");
                Attempt(r, images[0], () => { DocxWriter.FromImages(images, outPath); r.Outputs.Add(outPath); });
            }
            foreach (var f in docs)
            {
                progress(done++, total);
                var outPath = Out.Unique(Out.DirFor(f), Base(f), ".docx");
                Attempt(r, f, () => { Office.ToDocx(f, outPath, tmp); r.Outputs.Add(outPath); });
            }
            progress(total, total);
        }

        private static void ToImages(List<string> files, JobResult r, string tmp, Action<int, int> progress, bool jpg)
        {
            var ext = jpg ? ".jpg" : ".png";
            for (int i = 0; i < files.Count; i++)
            {
                progress(i, files.Count);
                var f = files[i];
                Attempt(r, f, () =>
                {
                    var kind = FileKinds.Of(f);
                    var dir = Out.DirFor(f);
                    // Images are re-encoded with their orientation applied, as JPEG at quality 92
                    // or as PNG. The return skips the PDF path below.
                    if (kind == Kind.Image)
                    {
                        var outPath = Out.Unique(dir, Base(f), ext);
                        using (var b = ImageIO.LoadOriented(f))
                        {
                            if (jpg) ImageIO.SaveJpeg(b, outPath, 92);
                            else ImageIO.SavePng(b, outPath);
                        }
                        r.Outputs.Add(outPath);
                        return;
                    }
                    string pdf = f;
                    // Non-PDF documents are first turned into a PDF inside the job's temp folder,
                    // which Run deletes afterwards. Only the rendered images persist.
                    if (kind != Kind.Pdf)
                    {
                        pdf = Path.Combine(tmp, Guid.NewGuid().ToString("N") + ".pdf");
                        Office.ToPdf(f, pdf, tmp);
                    }
                    // Adds one output per source, which is either a file or a folder, as
                    // PdfToImages decides.
                    r.Outputs.Add(PdfToImages(pdf, Base(f), dir, jpg));
                });
            }
            progress(files.Count, files.Count);
        }

        /// <summary>Returns the one result: a single image, or a folder of numbered pages.</summary>
        public static string PdfToImages(string pdf, string baseName, string dir, bool jpg)
        {
            var ext = jpg ? ".jpg" : ".png";
            using (var doc = Pdfium.Doc.Open(pdf))
            {
                int n = doc.PageCount;
                // An empty PDF is reported as an error rather than producing an empty folder.
                if (n == 0) throw new InvalidDataException("This PDF has no pages");
                if (n == 1)
                {
                    var outPath = Out.Unique(dir, baseName, ext);
                    SavePage(doc, 0, outPath, jpg);
                    return outPath;
                }
                var folder = Out.UniqueDir(dir, baseName + " - " + (jpg ? "JPG" : "PNG"));
                // Page numbers are zero-padded to at least two digits so the files sort in order.
                // With 9 pages they run "01" to "09"; with 120 pages, "001" to "120".
                int width = Math.Max(2, n.ToString().Length);
                for (int i = 0; i < n; i++)
                {
                    var p = Path.Combine(folder, baseName + " - page " + (i + 1).ToString().PadLeft(width, '0') + ext);
                    SavePage(doc, i, p, jpg);
                }
                return folder;
            }
        }

        private static void SavePage(Pdfium.Doc doc, int index, string path, bool jpg)
        {
            float w, h;
            // Every page is rendered with the same fixed scale argument. The page size returned
            // through w and h is not used here.
            using (var bmp = doc.Render(index, 200f, out w, out h))
            {
                if (jpg) ImageIO.SaveJpeg(bmp, path, 90);
                else ImageIO.SavePng(bmp, path);
            }
        }

        private static void Compress(List<string> files, JobResult r, Action<int, int> progress)
        {
            long before = 0, after = 0;
            for (int i = 0; i < files.Count; i++)
            {
                progress(i, files.Count);
                var f = files[i];
                Attempt(r, f, () =>
                {
                    var dir = Out.DirFor(f);
                    // The original size is read before writing, so the comparison below and the
                    // before/after totals use the source's bytes.
                    long size = new FileInfo(f).Length;
                    string outPath;

                    if (FileKinds.Of(f) == Kind.Pdf)
                    {
                        outPath = Out.Unique(dir, Base(f) + " (small)", ".pdf");
                        CompressPdf(f, outPath);
                    }
                    else
                    {
                        using (var src = ImageIO.LoadOriented(f))
                        {
                            // PNG is kept only for a non-JPEG image with transparency. Every other
                            // image, PNGs included, becomes a JPEG at quality 75.
                            bool keepPng = !FileKinds.IsJpeg(f) && ImageIO.HasTransparency(src);
                            using (var small = ImageIO.Resize(src, 2560))
                            {
                                // When Resize returns null the original bitmap is saved unchanged
                                // in size; the using statement accepts a null.
                                var toSave = small ?? src;
                                if (keepPng)
                                {
                                    outPath = Out.Unique(dir, Base(f) + " (small)", ".png");
                                    ImageIO.SavePng(toSave, outPath);
                                }
                                else
                                {
                                    outPath = Out.Unique(dir, Base(f) + " (small)", ".jpg");
                                    ImageIO.SaveJpeg(toSave, outPath, 75);
                                }
                            }
                        }
                    }
                    long newSize = new FileInfo(outPath).Length;
                    // No point shipping a bigger file just because it was asked for.
                    if (newSize >= size * 0.97)
                    {
                        File.Delete(outPath);
                        throw new UserMessageException("already as small as it gets");
                    }
                    // Totals include only files that were kept, so the note reflects real savings.
                    // Failed or rejected files add nothing.
                    before += size;
                    after += newSize;
                    r.Outputs.Add(outPath);
                });
            }
            // The note appears only when at least one file was kept, e.g. "12 MB → 3.4 MB".
            if (r.Outputs.Count > 0) r.Note = Out.Size(before) + " → " + Out.Size(after);
            progress(files.Count, files.Count);
        }

        /// <summary>
        /// Squeezes every page down to a JPEG. The text stops being selectable in exchange
        /// for a much smaller file.
        /// </summary>
        public static void CompressPdf(string pdf, string outPath)
        {
            var tmp = outPath + ".dwtmp";
            try
            {
                // Each page is rendered to a bitmap and JPEG-encoded at quality 62. It is embedded
                // with the DCTDecode filter, PDF's JPEG filter, as a full-page image at the page's
                // original size. The output has the same page count and dimensions, but holds no
                // text objects.
                using (var doc = Pdfium.Doc.Open(pdf))
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    var pw = new SimplePdfWriter(fs);
                    for (int i = 0; i < doc.PageCount; i++)
                    {
                        float pageW, pageH;
                        using (var bmp = doc.Render(i, 150f, out pageW, out pageH))
                        {
                            var jpeg = new PdfImage
                            {
                                Data = ImageIO.EncodeJpeg(bmp, 62),
                                Filter = "DCTDecode",
                                Width = bmp.Width,
                                Height = bmp.Height,
                            };
                            pw.AddImagePage(jpeg, pageW, pageH, 0, 0, pageW, pageH);
                        }
                    }
                    pw.Finish();
                }
                // Same temp-then-move pattern as ImagesToPdf, so a failed render leaves no partial
                // file at outPath.
                Out.MoveInto(tmp, outPath);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        private static void Merge(List<string> files, JobResult r, string tmp, Action<int, int> progress)
        {
            var pdfs = new List<string>();
            for (int i = 0; i < files.Count; i++)
            {
                // The total has one extra step reserved for the final merge. Five files report
                // totals of 6.
                progress(i, files.Count + 1);
                var f = files[i];
                var kind = FileKinds.Of(f);
                // PDFs join as they are. Other files are converted into the job's temp folder
                // first.
                if (kind == Kind.Pdf) { pdfs.Add(f); continue; }
                // The file's index names the part, so parts never collide. The four-digit format
                // gives 0000, 0001 and so on.
                var part = Path.Combine(tmp, i.ToString("D4") + ".pdf");
                Attempt(r, f, () =>
                {
                    if (kind == Kind.Image) ImagesToPdf(new[] { f }, part);
                    else Office.ToPdf(f, part, tmp);
                    // A part is added only after its conversion succeeds, so a failed file is left
                    // out and the merge goes on without it.
                    pdfs.Add(part);
                });
            }
            progress(files.Count, files.Count + 1);
            // If every file failed there is nothing to merge, and the errors already recorded
            // stand alone.
            if (pdfs.Count == 0) return;

            // The merged file is named after the first file in sorted order, as "name
            // (merged).pdf". Pages follow the order of the list.
            var outPath = Out.Unique(Out.DirFor(files[0]), Base(files[0]) + " (merged)", ".pdf");
            Attempt(r, files[0], () => { Pdfium.Merge(pdfs, outPath); r.Outputs.Add(outPath); });
            progress(files.Count + 1, files.Count + 1);
        }

        public static string Friendly(Exception ex)
        {
            // These exception types carry messages already meant for the user, so they pass
            // through untouched.
            if (ex is UserMessageException || ex is OfficeMissingException || ex is PdfPasswordException)
                return ex.Message;
            // FileNotFoundException derives from IOException, so it must be tested before the
            // "being used" check further down.
            if (ex is FileNotFoundException) return "file not found";
            if (ex is UnauthorizedAccessException) return "no permission to save there";
            if (ex is OutOfMemoryException) return "file is too large";
            if (ex is NotSupportedException || ex is TimeoutException || ex is InvalidDataException) return ex.Message;
            // Matches the English text of the sharing-violation message. Other IOExceptions fall
            // through to their raw message.
            if (ex is IOException && ex.Message.Contains("being used")) return "file is open in another app";
            return ex.Message;
        }
    }

    /// <summary>A failure worth saying plainly ("already as small as it gets"), not dressed up as a crash.</summary>
    internal sealed class UserMessageException : Exception
    {
        /// <summary>
        /// Friendly returns the message as it is, so it should read as a short phrase following
        /// "file.ext: ".
        /// </summary>
        public UserMessageException(string message) : base(message) { }
    }

    /// <summary>What a job made, what failed, and an optional note such as the size saved.</summary>
    internal sealed class JobResult
    {
        /// <summary>
        /// The lists are readonly but filled in place, which lets RunAsync use the collection
        /// initializer Errors = { ... }.
        /// </summary>
        public readonly List<string> Outputs = new List<string>();
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Set only by Compress, to the before/after size summary. Otherwise it stays null.
        /// </summary>
        public string Note;
    }

    internal static class Out
    {
        /// <summary>
        /// Caches the write probe per folder, ignoring case, for the life of the process, so a
        /// folder is probed once. A folder that later becomes writable or read-only keeps its first
        /// answer.
        /// </summary>
        private static readonly Dictionary<string, bool> Writable = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Next to the source, or on the desktop when that folder cannot be written to.</summary>
        public static string DirFor(string source)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(source));
            // A source path with no parent folder, such as a drive root, also falls back to the
            // desktop.
            if (dir != null && CanWrite(dir)) return dir;
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        private static bool CanWrite(string dir)
        {
            // The lock keeps jobs on separate threads from probing or updating the dictionary at
            // the same time.
            lock (Writable)
            {
                bool ok;
                if (Writable.TryGetValue(dir, out ok)) return ok;
                try
                {
                    // Creating and deleting a GUID-named empty file is the actual test. Any
                    // exception, such as denied access, marks the folder as not writable.
                    var probe = Path.Combine(dir, ".dropwheel-" + Guid.NewGuid().ToString("N"));
                    File.WriteAllBytes(probe, new byte[0]);
                    File.Delete(probe);
                    ok = true;
                }
                catch { ok = false; }
                Writable[dir] = ok;
                return ok;
            }
        }

        private static string Clean(string name)
        {
            // Each character that is invalid in file names becomes '_'. Surrounding spaces are
            // then trimmed.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        public static string Unique(string dir, string baseName, string ext)
        {
            baseName = Clean(baseName);
            var path = Path.Combine(dir, baseName + ext);
            int i = 2;
            // A directory of the same name also counts as taken. If "report.pdf" exists, "report
            // (2).pdf", then "report (3).pdf", and so on are tried.
            while (File.Exists(path) || Directory.Exists(path))
                path = Path.Combine(dir, baseName + " (" + i++ + ")" + ext);
            return path;
        }

        public static string UniqueDir(string dir, string name)
        {
            // An empty extension makes Unique usable for folders; the chosen name is created right
            // away.
            var path = Unique(dir, name, string.Empty);
            Directory.CreateDirectory(path);
            return path;
        }

        public static void WriteAtomic(string path, byte[] data)
        {
            var tmp = path + ".dwtmp";
            File.WriteAllBytes(tmp, data);
            MoveInto(tmp, path);
        }

        public static void MoveInto(string tmp, string path)
        {
            // The target is deleted first because File.Move does not overwrite an existing file.
            if (File.Exists(path)) File.Delete(path);
            try { File.Move(tmp, path); }
            catch (IOException) { File.Copy(tmp, path, true); File.Delete(tmp); }
        }

        public static string Size(long bytes)
        {
            // One MB is 1,048,576 bytes. Example: 5,242,880 bytes shows "5.0 MB", 20 MB shows "20
            // MB" with no decimal, and the invariant culture keeps the point as a dot.
            if (bytes >= 1024 * 1024) return (bytes / (1024.0 * 1024.0)).ToString(bytes >= 10 * 1024 * 1024 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
            // Integer division rounds down, and anything under 1 KB still shows "1 KB". For
            // example, 1536 bytes gives "1 KB".
            return Math.Max(1, bytes / 1024) + " KB";
        }
    }

    internal static class AppPaths
    {
        public static string DataDir
        {
            get
            {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DropWheel");
                // CreateDirectory does nothing when the folder exists, so every read ensures the
                // folder is there.
                Directory.CreateDirectory(d);
                return d;
            }
        }
    }

    /// <summary>Writes a throw-away log so a failure can be diagnosed after the fact.</summary>
    internal static class Log
    {
        private static readonly object Sync = new object();
        public static void Write(string msg)
        {
            try
            {
                lock (Sync)
                {
                    var p = Path.Combine(AppPaths.DataDir, "log.txt");
                    var f = new FileInfo(p);
                    // Once the log passes 512 KB it is deleted, and the file starts fresh with
                    // this line.
                    if (f.Exists && f.Length > 512 * 1024) File.Delete(p);
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A zip writer with no dependency.
    /// </summary>
    internal sealed class ZipWriter : IDisposable
    {
        private readonly Stream _s;
        /// <summary>
        /// Central directory records are gathered here while entries are written, and appended by
        /// Dispose after the last entry.
        /// </summary>
        private readonly MemoryStream _central = new MemoryStream();
        private int _count;
        /// <summary>
        /// One timestamp, in zip's DOS format, is taken at construction and stamped on every entry.
        /// </summary>
        private readonly ushort _time, _date;

        public ZipWriter(Stream s)
        {
            _s = s;
            var now = DateTime.Now;
            // Seconds are stored halved, so a time of 14:37:58 packs as 14<<11 | 37<<5 | 29.
            _time = (ushort)(now.Hour << 11 | now.Minute << 5 | now.Second / 2);
            _date = (ushort)((now.Year - 1980) << 9 | now.Month << 5 | now.Day);
        }

        /// <summary>Deflates each entry, and stores it as it is when deflating does not make it smaller.</summary>
        public void Add(string name, byte[] data)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] packed;
            using (var zipped = new MemoryStream())
            {
                // The leaveOpen flag keeps zipped usable after the DeflateStream is disposed.
                // Disposing it first flushes the last compressed block before ToArray.
                using (var d = new System.IO.Compression.DeflateStream(zipped, System.IO.Compression.CompressionMode.Compress, true))
                    d.Write(data, 0, data.Length);
                packed = zipped.ToArray();
            }
            ushort method = 8;
            // Method 8 means deflate and method 0 means stored. For small or already-compressed
            // data the raw bytes are kept.
            if (packed.Length >= data.Length) { packed = data; method = 0; } // never bigger than the original

            uint crc = Crc32(data);
            // The header's start offset is captured before writing so the central record can point
            // back to it.
            long offset = _s.Position;

            var local = new BinaryWriter(_s, Encoding.UTF8, true);
            // Zip local file header: signature, version needed, flag bit 11 for UTF-8 names,
            // method, time, date, CRC, compressed and uncompressed size, name length, and an
            // extra-field length of zero.
            local.Write(0x04034b50);
            local.Write((ushort)20);
            local.Write((ushort)0x0800); // UTF-8 names
            local.Write(method);
            local.Write(_time);
            local.Write(_date);
            local.Write(crc);
            local.Write((uint)packed.Length);
            local.Write((uint)data.Length);
            local.Write((ushort)nameBytes.Length);
            local.Write((ushort)0);
            local.Write(nameBytes);
            local.Write(packed);
            local.Flush();

            var central = new BinaryWriter(_central, Encoding.UTF8, true);
            // The central record repeats the header fields. It adds a version-made-by value, a
            // zero comment length, disk number, internal attributes and external attributes, and
            // then the local header offset.
            central.Write(0x02014b50);
            central.Write((ushort)20);
            central.Write((ushort)20);
            central.Write((ushort)0x0800);
            central.Write(method);
            central.Write(_time);
            central.Write(_date);
            central.Write(crc);
            central.Write((uint)packed.Length);
            central.Write((uint)data.Length);
            central.Write((ushort)nameBytes.Length);
            central.Write((ushort)0);
            central.Write((ushort)0);
            central.Write((ushort)0);
            central.Write((ushort)0);
            central.Write(0u);
            central.Write((uint)offset);
            central.Write(nameBytes);
            central.Flush();
            _count++;
        }

        public void Dispose()
        {
            // The central directory starts wherever the last entry ended. Every Add must come
            // before Dispose, or an entry would land after the end record.
            long start = _s.Position;
            _central.Position = 0;
            _central.CopyTo(_s);
            var w = new BinaryWriter(_s, Encoding.UTF8, true);
            // End of central directory record: two disk numbers of zero, the entry count twice,
            // the directory's size and offset, and no comment. The underlying stream is left open.
            w.Write(0x06054b50);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write((ushort)_count);
            w.Write((ushort)_count);
            w.Write((uint)_central.Length);
            w.Write((uint)start);
            w.Write((ushort)0);
            w.Flush();
        }

        private static readonly uint[] CrcTable = MakeCrcTable();
        private static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Builds the standard reflected CRC-32 table used by zip, one entry per byte
                // value.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }
        private static uint Crc32(byte[] data)
        {
            // Starts from all ones and inverts at the end, as zip's CRC-32 requires. It processes
            // one byte per table lookup.
            uint c = 0xFFFFFFFF;
            foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFF;
        }
    }
}
