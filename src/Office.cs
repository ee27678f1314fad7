using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DropWheel
{
    /// <summary>
    /// Word, Excel and PowerPoint files through Microsoft Office when its application for the
    /// kind is installed, otherwise through LibreOffice.
    /// </summary>
    internal static class Office
    {
        // Hovering asks CanHandle for every file, so what is installed is found once and kept.
        private static readonly ConcurrentDictionary<string, bool> Installed = new ConcurrentDictionary<string, bool>();
        private static readonly Lazy<string> Soffice = new Lazy<string>(FindSoffice);
        private const int TimeLimitMs = 120000;

        public static bool CanHandle(Kind k, Target t)
        {
            return HasApp(AppFor(k)) || Soffice.Value != null;
        }

        public static void ToPdf(string src, string outPath, string tmp) { Convert(src, outPath, tmp, false); }

        public static void ToDocx(string src, string outPath, string tmp) { Convert(src, outPath, tmp, true); }

        // A PDF only comes here on its way to Word, and Word opens PDFs.
        private static string AppFor(Kind k)
        {
            return k == Kind.Excel ? "Excel.Application" : k == Kind.PowerPoint ? "PowerPoint.Application" : "Word.Application";
        }

        private static bool HasApp(string progId)
        {
            return Installed.GetOrAdd(progId, id =>
            {
                // Mono has no COM and throws NotImplementedException; that means "not installed".
                try { return Type.GetTypeFromProgID(id) != null; } catch { return false; }
            });
        }

        private static void Convert(string src, string outPath, string tmp, bool docx)
        {
            src = Path.GetFullPath(src);
            // Each conversion writes into a folder of its own, so its one file is the result
            // whatever name the converter gives it.
            var dir = Path.Combine(tmp, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var app = AppFor(FileKinds.Of(src));
            if (HasApp(app)) ViaCom(app, src, Path.Combine(dir, Path.GetFileNameWithoutExtension(src) + (docx ? ".docx" : ".pdf")), docx);
            else if (Soffice.Value != null) ViaLibreOffice(src, dir, tmp, docx);
            else throw new OfficeMissingException();
            // Office throws when it fails; LibreOffice just makes nothing.
            var made = Directory.GetFiles(dir).FirstOrDefault();
            if (made == null) throw new UserMessageException("LibreOffice couldn't convert this file");
            Out.MoveInto(made, outPath);
        }

        // Late-bound, because Office is not installed everywhere and its interop assemblies
        // cannot be shipped.
        private static void ViaCom(string progId, string src, string outFile, bool docx)
        {
            var app = Activator.CreateInstance(Type.GetTypeFromProgID(progId));
            var m = Type.Missing;
            object doc = null;
            try
            {
                if (progId == "Word.Application")
                {
                    // wdAlertsNone: otherwise opening a PDF waits on a hidden "Word will now convert" box.
                    app.GetType().InvokeMember("DisplayAlerts", BindingFlags.SetProperty, null, app, new object[] { 0 });
                    // FileName, ConfirmConversions, ReadOnly, AddToRecentFiles, seven left out, Visible.
                    doc = Call(Call(app, "Documents"), "Open", src, false, true, false, m, m, m, m, m, m, m, false);
                    // 16 = wdFormatXMLDocument, 17 = wdExportFormatPDF.
                    if (docx) Call(doc, "SaveAs2", outFile, 16);
                    else Call(doc, "ExportAsFixedFormat", outFile, 17);
                }
                else if (progId == "Excel.Application")
                {
                    // FileName, UpdateLinks (never), ReadOnly; then 0 = xlTypePDF.
                    doc = Call(Call(app, "Workbooks"), "Open", src, 0, true);
                    Call(doc, "ExportAsFixedFormat", 0, outFile);
                }
                else
                {
                    // FileName, ReadOnly msoTrue, Untitled msoFalse, WithWindow msoFalse; 32 = ppSaveAsPDF.
                    doc = Call(Call(app, "Presentations"), "Open", src, -1, 0, 0);
                    Call(doc, "SaveAs", outFile, 32);
                }
            }
            finally
            {
                // Closed without saving and quit even on failure: a hidden instance left behind
                // would keep the file locked.
                if (doc != null) try { Call(doc, "Close", progId == "PowerPoint.Application" ? new object[0] : new object[] { false }); } catch { }
                try { Call(app, "Quit"); } catch { }
                Marshal.FinalReleaseComObject(app);
            }
        }

        private static object Call(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, o, args);
        }

        private static string FindSoffice()
        {
            var exe = Native.IsWindows ? "soffice.exe" : "soffice";
            var dirs = new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" }
                .Select(v => Environment.GetEnvironmentVariable(v)).Where(d => !string.IsNullOrEmpty(d))
                .Select(d => Path.Combine(d, "LibreOffice", "program"))
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (var d in dirs)
            {
                // A PATH entry with characters a path can't hold is skipped, not fatal.
                try { var p = Path.Combine(d.Trim('"'), exe); if (File.Exists(p)) return p; } catch (ArgumentException) { }
            }
            return null;
        }

        private static void ViaLibreOffice(string src, string outDir, string tmp, bool docx)
        {
            // A profile of its own keeps the run apart from a LibreOffice the user has open,
            // which would otherwise take the job over and never report back.
            var profile = new Uri(Path.Combine(tmp, "lo-profile")).AbsoluteUri;
            var args = "--headless --norestore -env:UserInstallation=" + profile
                + (FileKinds.Of(src) == Kind.Pdf ? " --infilter=writer_pdf_import" : "")
                + " --convert-to " + (docx ? "docx" : "pdf") + " --outdir \"" + outDir + "\" \"" + src + "\"";
            var psi = new ProcessStartInfo(Soffice.Value, args) { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                if (p.WaitForExit(TimeLimitMs)) return;
                KillTree(p);
                throw new TimeoutException("LibreOffice took too long and was stopped");
            }
        }

        private static void KillTree(Process p)
        {
            // The launcher runs soffice.bin as a child, which Process.Kill alone would leave running.
            try
            {
                var psi = Native.IsWindows ? new ProcessStartInfo("taskkill", "/T /F /PID " + p.Id) : new ProcessStartInfo("pkill", "-KILL -P " + p.Id);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (var k = Process.Start(psi)) k.WaitForExit(10000);
            }
            catch { }
            try { p.Kill(); } catch { }
        }
    }

    internal sealed class OfficeMissingException : Exception
    {
        public OfficeMissingException() : base("Needs MS Office or LibreOffice") { }
    }
}
