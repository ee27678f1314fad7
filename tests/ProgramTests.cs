/*
 * Drives the program end to end: settings are saved and loaded through Settings, and Shell.Apply
 * is checked against the current user's registry; then a live run uses xdotool to fake mouse
 * input, opening the wheel, handing it two files from separate launches and clicking a sector.
 * Launch starts the program through the stubs run script, Xdo runs xdotool and returns what it
 * prints, and WaitFor polls a condition until a deadline.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace DropWheel.Tests
{
    // One class, so the tests that share the user's settings file and registry never run at once.
    public class ProgramTests
    {
        [Fact]
        public void TogglesAreSavedLoadedAndAppliedToTheRegistry()
        {
            const string pdfVerb = @"Software\Classes\SystemFileAssociations\.pdf\shell\DropWheel\command";
            const string desktopVerb = @"Software\Classes\DesktopBackground\shell\DropWheel\command";
            // DragTrigger is left unset here, and the assertion after Load expects it to be true.
            var s = new Settings { AnyApp = true, ContextMenus = false, Startup = false };
            s.Save();
            var back = Settings.Load();
            Assert.True(back.AnyApp && back.DragTrigger && !back.ContextMenus && !back.Startup);
            Shell.Apply(back);
            Assert.Null(Registry.CurrentUser.OpenSubKey(pdfVerb));
            Assert.Null(Registry.CurrentUser.OpenSubKey(desktopVerb));

            // Turning context menus and startup on must create both verbs and the Run entry.
            back.ContextMenus = back.Startup = true;
            back.AnyApp = false;
            back.Save();
            Shell.Apply(Settings.Load());
            using (var k = Registry.CurrentUser.OpenSubKey(pdfVerb))
                Assert.EndsWith("\" --file \"%1\"", (string)k.GetValue(""));
            using (var k = Registry.CurrentUser.OpenSubKey(desktopVerb))
                Assert.EndsWith("\" --wheel", (string)k.GetValue(""));
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.NotNull(k.GetValue("DropWheel"));
        }

        [Fact]
        public void TheRunningCopyTakesADragAndLaunchesFilesAndConvertsOnAClick()
        {
            new Settings { AnyApp = true }.Save();
            var output = new StringBuilder();
            var first = Launch();
            // Output lines arrive on another thread, so the buffer is locked both here and where
            // WaitFor reads it.
            first.OutputDataReceived += (s, e) => { lock (output) output.Append(e.Data).Append('\n'); };
            first.BeginOutputReadLine();
            try
            {
                // Retries for up to a minute until a running copy accepts --welcome, which shows
                // the first launch is up.
                WaitFor(() => TrayApp.SendToRunningInstance(new[] { "--welcome" }), 60);

                // Drag with the left button held, then click the right one: the wheel opens; letting go
                // without a drop closes it.
                Xdo("mousemove 300 300 mousedown 1 sleep 0.1 mousemove 340 340 sleep 0.1 mousedown 3 sleep 0.1 mouseup 3");
                WaitFor(WheelShown, 10);
                Xdo("mouseup 1");
                WaitFor(() => !WheelShown(), 10);

                // Launches with a file each, at once, open one wheel at the pointer holding both.
                var dir = TestFiles.NewDir();
                Xdo("mousemove 640 512");
                // Each launch passes one file and must exit on its own within 30 seconds.
                var launches = new[] { "pic.bmp", "two.gif" }.Select(n => Launch("--file", TestFiles.Image(dir, n, 40, 30, ImageFormat.Bmp))).ToList();
                Assert.True(launches.All(p => p.WaitForExit(30000)));
                WaitFor(WheelShown, 10);

                // Clicking the middle of the PNG sector converts; clicking the result reveals it.
                int png = Array.FindIndex(WheelRenderer.Sectors, s => s.Target == Target.Png);
                // The sector's middle is found as the mean of every pixel HitTest gives to it in
                // the 420 x 420 wheel space.
                var hits = (from y in Enumerable.Range(0, 420) from x in Enumerable.Range(0, 420)
                            where WheelRenderer.HitTest(x, y) == png select new { x, y }).ToList();
                // 430 and 302 are the wheel window's top-left corner: the pointer was at 640, 512,
                // and 640 - 210 = 430, 512 - 210 = 302.
                Xdo("mousemove " + (430 + (int)hits.Average(h => h.x)) + " " + (302 + (int)hits.Average(h => h.y)) + " click 1");
                WaitFor(() => File.Exists(Path.Combine(dir, "pic.png")) && File.Exists(Path.Combine(dir, "two.png")), 30);
                Thread.Sleep(500);
                Xdo("click 1");
                // The reveal is detected as a mention of pic.png in the program's standard output.
                WaitFor(() => { lock (output) return output.ToString().Contains("pic.png"); }, 10);
            }
            finally
            {
                // A new launch with --exit stops the first copy; being in finally, it runs even
                // when an assertion above fails.
                Launch("--exit").WaitForExit(30000);
                Assert.True(first.WaitForExit(20000));
            }
        }

        // The program as a user starts it: the README's start command, on the display in DISPLAY.
        private static Process Launch(params string[] args)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "run.sh"))) dir = dir.Parent;
            var run = Path.Combine(dir.FullName, "stubs", "run.sh");
            // Each argument is wrapped in double quotes for sh, and standard output is redirected
            // so it can be read.
            return Process.Start(new ProcessStartInfo("sh", string.Join(" ", new[] { run }.Concat(args).Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true });
        }

        private static string Xdo(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return text;
            }
        }

        /// <summary>
        /// xdotool prints the ids of visible windows titled exactly Drop Wheel, so any output means
        /// the wheel is showing.
        /// </summary>
        private static bool WheelShown() { return Xdo("search --onlyvisible --name \"^Drop Wheel$\"").Trim().Length > 0; }

        private static void WaitFor(Func<bool> done, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                // Fails the test once the deadline has passed, checking every 100 ms until then.
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
