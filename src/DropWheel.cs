/*
 * Keeps the program in the tray and connects a global mouse hook, a hotkey window and a named pipe
 * so the wheel window can be opened from a drag plus right-click, Ctrl+Alt+Space, a tray click, or
 * arguments sent by a later launch. Hook callbacks reach the wheel only through Post, which queues
 * work on the wheel window with BeginInvoke, so that window's handle is created first. Launch
 * arguments arrive through HandleArgs, either from the constructor or from the pipe thread, and
 * file paths are gathered by a 400 ms timer so that close-together requests open one wheel. Menu
 * toggles flip Settings fields, push them into the hook, save them and apply them to the shell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace DropWheel
{
    public enum Kind { Unknown, Image, Pdf, Word, Excel, PowerPoint }
    public enum Target { Pdf, Word, Png, Jpg, Compress, Merge }

    public enum WheelPhase { Idle, Working, Done, Error }

    public enum CenterIcon { None, Drop, Close, Check, Error, Spinner }

    /// <summary>The tray icon, the hooks, and the second-instance pipe.</summary>
    internal sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Modifier flags are OR'ed together for RegisterHotKey, and ModNoRepeat stops a held key
        /// combination from firing again and again.
        /// </summary>
        private const uint ModAlt = 0x0001, ModControl = 0x0002, ModNoRepeat = 0x4000;
        private const uint VkEscape = 0x1B, VkSpace = 0x20;

        private readonly NotifyIcon _tray;
        private readonly WheelForm _wheel;
        private readonly MouseHook _hook;
        private readonly HotkeyWindow _hotkeys;
        private readonly Settings _settings;
        /// <summary>
        /// Paths waiting for the batch timer, kept free of duplicates regardless of letter case.
        /// </summary>
        private readonly List<string> _pendingFiles = new List<string>();
        /// <summary>
        /// Replaced on each Notify call, so a balloon click reveals whatever the latest notice
        /// stored, which is null for notices with nothing to show.
        /// </summary>
        private List<string> _balloonTargets;
        /// <summary>
        /// Created on the first queued file and reused after that.
        /// </summary>
        private Timer _fileBatch;
        /// <summary>
        /// Set in the constructor before BuildMenu runs, so the menu shows the shortcut text only
        /// when the hotkey was registered.
        /// </summary>
        private bool _hotkeyOk;
        private MenuItem _miDrag, _miAnyApp, _miMenus, _miStartup;

        /// <summary>
        /// Gives each user their own pipe by replacing every character of the user name that is not
        /// a letter or digit with an underscore, so "a.b c" becomes "DropWheel-a_b_c".
        /// </summary>
        public static string PipeName
        {
            get
            {
                var sb = new System.Text.StringBuilder("DropWheel-");
                foreach (char c in Environment.UserName)
                    sb.Append(char.IsLetterOrDigit(c) ? c : '_');
                return sb.ToString();
            }
        }

        public TrayApp(Settings settings, string[] args)
        {
            _settings = settings;
            _wheel = new WheelForm(this);
            IntPtr handle = _wheel.Handle;             // create it now so the hooks can post to it

            // Starts with the flags from settings; Toggle later pushes both flags again on every
            // change.
            _hook = new MouseHook { Enabled = settings.DragTrigger, AnyApp = settings.AnyApp };
            // Each hook callback is wrapped in Post, so the wheel is only ever touched on its own
            // window's thread.
            _hook.DragRightClick = pt => Post(() => _wheel.ShowAt(pt, WheelForm.WheelMode.Drag, null));
            _hook.LeftUp = pt => Post(() => _wheel.OnGlobalLeftUp());
            _hook.LeftDown = pt => Post(() => _wheel.OnGlobalLeftDown(pt));
            _hook.Start();

            _hotkeys = new HotkeyWindow();
            // The open hotkey toggles the wheel. The Escape hotkey exists only while
            // SetEscapeHotkey(true) holds it, so Escape stays with other applications the rest of
            // the time.
            _hotkeys.Pressed += id =>
            {
                if (id == HotkeyWindow.OpenId)
                {
                    if (_wheel.IsOpen) _wheel.CloseWheel(); else OpenAtCursor(WheelForm.WheelMode.Pinned, null);
                }
                else if (id == HotkeyWindow.EscId)
                {
                    _wheel.CloseWheel();
                }
            };
            // A false result, for example when the key combination is already taken, leaves the
            // program running without the global shortcut.
            _hotkeyOk = _hotkeys.Register(HotkeyWindow.OpenId, ModControl | ModAlt | ModNoRepeat, VkSpace);

            _tray = new NotifyIcon
            {
                Icon = LoadIcon(),
                Text = "Drop Wheel",
                Visible = true,
                ContextMenu = BuildMenu()
            };
            _tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) OpenCentered(); };
            // Welcome notices pass null targets, so clicking them does nothing.
            _tray.BalloonTipClicked += (s, e) => { if (_balloonTargets != null) Reveal(_balloonTargets); };

            StartPipeServer();
            HandleArgs(args);
        }

        /// <summary>Runs an action on the UI thread through the wheel window.</summary>
        private void Post(Action a)
        {
            // BeginInvoke queues the action and returns at once. Any failure, such as a handle
            // being torn down during exit, is swallowed and the action is lost.
            try { if (_wheel.IsHandleCreated) _wheel.BeginInvoke(a); }
            catch { }
        }

        // ----- launch arguments and second instances ------------------------------------------------------------------

        public void HandleArgs(string[] args)
        {
            if (args == null || args.Length == 0)
                return;
            // Flags are matched after lowercasing, but file paths are taken from the unchanged
            // args[i], so their case is kept.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "--wheel")
                {
                    OpenAtCursor(WheelForm.WheelMode.Pinned, null);
                }
                else if (a == "--file" && i + 1 < args.Length)
                {
                    QueueFile(args[++i]);
                }
                else if (a == "--welcome")
                {
                    Notify("Drop Wheel is ready",
                        "Drag a file and, while still holding it, click the right mouse button.\n" +
                        "Or press Ctrl+Alt+Space.", null, false);
                }
                else if (a == "--exit")
                {
                    ExitApp();
                }
                else if (!a.StartsWith("--", StringComparison.Ordinal) && File.Exists(args[i]))
                {
                    QueueFile(args[i]);         // a bare file path
                }
            }
        }

        /// <summary>
        /// Each call restarts a 400 ms countdown, so calls spaced closer than that end in one wheel
        /// holding every file. A missing path is not queued but still restarts the countdown.
        /// </summary>
        private void QueueFile(string path)
        {
            if (File.Exists(path) && !_pendingFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
                _pendingFiles.Add(path);
            if (_fileBatch == null)
            {
                _fileBatch = new Timer { Interval = 400 };
                _fileBatch.Tick += (s, e) =>
                {
                    _fileBatch.Stop();
                    // The list is copied and cleared before the wheel opens, so files queued while
                    // it opens go into the next batch. If every path was missing, nothing opens.
                    var files = _pendingFiles.ToList();
                    _pendingFiles.Clear();
                    if (files.Count > 0)
                        OpenAtCursor(WheelForm.WheelMode.Files, files);
                };
            }
            // Stopping before starting resets the countdown, which merely starting a running timer
            // would not do.
            _fileBatch.Stop();
            _fileBatch.Start();
        }

        private void OpenAtCursor(WheelForm.WheelMode mode, List<string> files)
        {
            Native.POINT pt;
            Native.GetCursorPos(out pt);
            _wheel.ShowAt(pt, mode, files);
        }

        /// <summary>
        /// Uses the centre of the area WorkAreaForPoint returns for the cursor position, with
        /// integer halves. For Left 0, Right 1920, Top 0 and Bottom 1040 the wheel is shown at
        /// (960, 520).
        /// </summary>
        private void OpenCentered()
        {
            Native.POINT pt;
            Native.GetCursorPos(out pt);
            Native.RECT wa = Native.WorkAreaForPoint(pt);
            _wheel.ShowAt(new Native.POINT((wa.Left + wa.Right) / 2, (wa.Top + wa.Bottom) / 2),
                          WheelForm.WheelMode.Pinned, null);
        }

        /// <summary>
        /// Both directions are safe to repeat, because HotkeyWindow remembers which ids it holds.
        /// </summary>
        public void SetEscapeHotkey(bool on)
        {
            if (on)
                _hotkeys.Register(HotkeyWindow.EscId, ModNoRepeat, VkEscape);
            else
                _hotkeys.Unregister(HotkeyWindow.EscId);
        }

        public void Notify(string title, string text, List<string> targets, bool warning)
        {
            _balloonTargets = targets;
            // Long text is cut to 247 characters plus "...", which makes exactly 250.
            if (text.Length > 250)
                text = text.Substring(0, 247) + "...";
            _tray.ShowBalloonTip(4000, title, text, warning ? ToolTipIcon.Warning : ToolTipIcon.Info);
        }

        /// <summary>
        /// Only the first path is used. A folder is opened in Explorer, a file is shown selected in
        /// its folder, and a path that no longer exists does nothing. Failures are logged, not
        /// thrown.
        /// </summary>
        public static void Reveal(List<string> paths)
        {
            if (paths == null || paths.Count == 0)
                return;
            try
            {
                string first = paths[0];
                if (Directory.Exists(first))
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + first + "\"");
                else if (File.Exists(first))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + first + "\"");
            }
            catch (Exception ex) { Log.Write("Reveal: " + ex.Message); }
        }
        /// <summary>
        /// Each toggle item passes its own settings field and itself to Toggle. The delegates read
        /// the _mi fields only when clicked, and by then those fields are set.
        /// </summary>
        private ContextMenu BuildMenu()
        {
            MenuItem open = new MenuItem(_hotkeyOk ? "Open wheel\tCtrl+Alt+Space" : "Open wheel",
                delegate { OpenCentered(); }) { DefaultItem = true };
            _miDrag = new MenuItem("Drag + right-click opens the wheel", delegate { Toggle(ref _settings.DragTrigger, _miDrag); }) { Checked = _settings.DragTrigger };
            _miAnyApp = new MenuItem("Also for drags from other apps", delegate { Toggle(ref _settings.AnyApp, _miAnyApp); }) { Checked = _settings.AnyApp };
            _miMenus = new MenuItem("Right-click menu entries", delegate { Toggle(ref _settings.ContextMenus, _miMenus); }) { Checked = _settings.ContextMenus };
            _miStartup = new MenuItem("Start with Windows", delegate { Toggle(ref _settings.Startup, _miStartup); }) { Checked = _settings.Startup };

            return new ContextMenu(new[]
            {
                open,
                new MenuItem("-"),
                _miDrag,
                _miAnyApp,
                _miMenus,
                _miStartup,
                new MenuItem("-"),
                new MenuItem("How to use", delegate { ShowHelp(); }),
                new MenuItem("Open log folder", delegate { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + AppPaths.DataDir + "\""); } catch { } }),
                new MenuItem("-"),
                new MenuItem("Exit", delegate { ExitApp(); })
            });
        }

        /// <summary>
        /// Both hook flags are pushed again whichever setting changed. The settings are saved
        /// before Shell.Apply, so a failed apply is logged but the new value stays saved.
        /// </summary>
        private void Toggle(ref bool setting, MenuItem item)
        {
            setting = !setting;
            item.Checked = setting;
            _hook.Enabled = _settings.DragTrigger;
            _hook.AnyApp = _settings.AnyApp;
            _settings.Save();
            try { Shell.Apply(_settings); } catch (Exception ex) { Log.Write("Apply settings: " + ex.Message); }
        }

        /// <summary>
        /// Static so it can be shown without a TrayApp instance. It blocks until the box is closed.
        /// </summary>
        public static void ShowHelp()
        {
            MessageBox.Show(
                "Three ways to open the wheel:\n\n" +
                "1.  Drag any file. While still holding the left button, " +
                "click the RIGHT mouse button. The wheel pops up under the cursor. Drop the file on a format.\n\n" +
                "2.  Press Ctrl+Alt+Space, or right-click the desktop and choose \"Open Drop Wheel\". " +
                "Then drag files onto it.\n\n" +
                "3.  Select files, right-click, then Show more options, then \"Convert with Drop Wheel\". " +
                "Then click a format.\n\n" +
                "Tip: drop on the middle to hold the files, then click a format.\n\n" +
                "New files are saved next to the originals. Originals are never changed.\n" +
                "Word, Excel and PowerPoint files use Microsoft Office or LibreOffice if one is installed.",
                "Drop Wheel 1.0", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ExitApp()
        {
            // Hiding the tray icon first keeps a stale icon from staying in the notification area
            // after exit, and disposing the hook stops further callbacks.
            _tray.Visible = false;
            _hook.Dispose();
            // The hotkey window's handle is destroyed. This ends the hotkey messages before the
            // message loop stops. Mono throws destroying a bare NativeWindow's handle, so there the
            // hotkeys end with the process.
            if (Native.IsWindows) _hotkeys.DestroyHandle();
            // Ends this ApplicationContext's message loop, which lets Application.Run return.
            ExitThread();
        }

        // ----- icon and pipe ------------------------------------------------------------------------------------------

        private static Icon LoadIcon()
        {
            // Falls back to the generic application icon when the embedded "app.ico" resource is
            // missing or can't be read.
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                {
                    if (s != null)
                        return new Icon(s, SystemInformation.SmallIconSize);
                }
            }
            catch { }
            return SystemIcons.Application;
        }

        private void StartPipeServer()
        {
            // A background thread, so it never keeps the process alive. It loops forever, and
            // after any error it logs, waits 500 ms and tries again, which keeps a repeated
            // failure from spinning the CPU.
            var t = new Thread(() =>
            {
                // A limit of two server instances lets the prepared next server exist while the
                // current one is still open.
                Func<NamedPipeServerStream> newServer = () => new NamedPipeServerStream(PipeName, PipeDirection.In,
                    2, PipeTransmissionMode.Byte, PipeOptions.None);
                NamedPipeServerStream next = null;
                while (true)
                {
                    try
                    {
                        // The server must be recreated after each client. The next one is made as
                        // soon as a client connects, so a second launch that connects meanwhile is
                        // kept for the next loop: under Mono it would otherwise be dropped unread.
                        using (var server = next ?? newServer())
                        {
                            next = null;
                            server.WaitForConnection();
                            next = newServer();
                            using (var reader = new StreamReader(server, System.Text.Encoding.UTF8))
                            {
                                // ReadToEnd returns once the client closes its end. Splitting on
                                // '\n', dropping empty entries and trimming '\r' accepts both LF
                                // and CRLF separated arguments.
                                string[] args = reader.ReadToEnd().Split(new[] { '\n' },
                                    StringSplitOptions.RemoveEmptyEntries).Select(x => x.TrimEnd('\r')).ToArray();
                                Post(() => HandleArgs(args));
                            }
                        }
                    }
                    catch (Exception ex) { Log.Write("Pipe: " + ex.Message); Thread.Sleep(500); }
                }
            }) { IsBackground = true, Name = "DropWheel pipe" };
            t.Start();
        }

        /// <summary>Sends the new launch's arguments to the instance already running. Returns false if that
        /// fails, so the new process carries on as the instance.</summary>
        public static bool SendToRunningInstance(string[] args)
        {
            try
            {
                // Waits up to 4000 ms for a server and throws on timeout, which makes this return
                // false. An empty argument list is sent as "--wheel", so a plain second launch
                // opens the wheel, and the arguments are joined with '\n' to match the server's
                // split.
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    client.Connect(4000);
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(string.Join("\n", args.Length == 0 ? new[] { "--wheel" } : args));
                    client.Write(data, 0, data.Length);
                    client.Flush();
                }
                return true;
            }
            catch (Exception ex) { Log.Write("Send to running instance failed: " + ex.Message); return false; }
        }
    }

    /// <summary>A hidden window that owns the two system hotkeys and gets their WM_HOTKEY messages.</summary>
    internal sealed class HotkeyWindow : NativeWindow
    {
        private const int HwndMessage = -3;
        private const int WmHotkey = 0x0312;

        /// <summary>
        /// These ids are given to RegisterHotKey and come back in WParam of WM_HOTKEY, which is how
        /// Pressed subscribers tell the two keys apart.
        /// </summary>
        public const int OpenId = 1, EscId = 2;
        public event Action<int> Pressed;
        /// <summary>
        /// The ids currently held, so Register can skip ids it already holds and Unregister makes a
        /// native call only for ids this window registered.
        /// </summary>
        private readonly HashSet<int> _registered = new HashSet<int>();

        public HotkeyWindow()
        {
            // On Windows the parent value -3 makes this a message-only window: it is never shown but
            // still gets WM_HOTKEY. Mono can't make one, so there it is a plain hidden window.
            CreateHandle(Native.IsWindows ? new CreateParams { Parent = new IntPtr(HwndMessage) } : new CreateParams { Caption = "" });
        }

        /// <summary>
        /// An id that is already held returns true without a native call. A failed registration is
        /// not recorded, so a later call can try again.
        /// </summary>
        public bool Register(int id, uint mods, uint vk)
        {
            if (_registered.Contains(id))
                return true;
            bool ok = Native.RegisterHotKey(Handle, id, mods, vk);
            if (ok)
                _registered.Add(id);
            return ok;
        }

        public void Unregister(int id)
        {
            if (_registered.Remove(id))
                Native.UnregisterHotKey(Handle, id);
        }

        protected override void WndProc(ref Message m)
        {
            // Raises Pressed with the hotkey id, then still passes the message to the base
            // handler.
            if (m.Msg == WmHotkey && Pressed != null)
                Pressed(m.WParam.ToInt32());
            base.WndProc(ref m);
        }
    }
}
