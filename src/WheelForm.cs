using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DropWheel
{
    // One sector of the wheel.
    public sealed class SectorDef
    {
        public Target Target;
        public string Label;          // shown in the center on hover
        public string Tag;
        public Color A, B;
        public float Angle;
    }

    // All inputs to the renderer, so the drawing has no hidden state.
    public sealed class WheelModel
    {
        public readonly float[] Hover = new float[6];     // 0..1, eased
        public readonly bool[] Enabled = new bool[6];
        public int HoverIndex = -2;              // -2 none, -1 hub, 0..5 sector
        public float Appear;                     // 0..1, fades the whole wheel in and out
        public WheelPhase Phase;
        public int ActiveSector = -1;            // the one that runs while the rest stand by
        public CenterIcon Icon;
        public float Spin;                       // degrees, for the spinner icon
        public string Title = "";                // center line 1
        public Color TitleColor = Color.White;
        public string Sub = "";                  // center line 2
        public float PhaseT;                     // seconds since the current phase began
        public bool CenterInteractive;
    }

    // The wheel itself. A layered window drawn by GDI+ into a 32-bit premultiplied buffer,
    // pushed to the screen with UpdateLayeredWindow. It is borderless and never steals
    // activation, so it works under a drag cursor.
    //
    // In drag mode it is the overlay that appears mid-drag and closes soon after the pointer
    // is released. In the other modes it stays open until it is dismissed.
    internal sealed class WheelForm : Form
    {
        public enum WheelMode { Drag, Pinned, Files }

        private readonly TrayApp _app;
        private readonly WheelModel _m = new WheelModel();
        private readonly float[] _hoverTarget = new float[6];
        private readonly string[] _describe = new string[6];
        private readonly Timer _timer = new Timer { Interval = 15 };
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _last;

        private WheelMode _mode;
        private List<string> _files = new List<string>();
        private List<string> _outputs = new List<string>();
        private float _scale = 1f;             // dpi scale of the monitor it opens on
        private int _px;                       // window edge in physical pixels
        private Native.POINT _pos;             // window top-left in virtual screen coordinates, for hit testing
        private float _appearTarget;
        private bool _closing;
        private bool _dropHappened;
        private Timer _autoClose;
        private int _session;                  // bumped on every new open, so stale timers do nothing

        // backing surface
        private IntPtr _memDC = IntPtr.Zero, _dib = IntPtr.Zero, _oldBmp = IntPtr.Zero, _bits = IntPtr.Zero;
        private Bitmap _surface;
        private int _surfacePx;

        public WheelForm(TrayApp app)
        {
            _app = app;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            AllowDrop = true;
            Text = "Drop Wheel";
            Size = new Size(10, 10);
            _timer.Tick += (s, e) => Tick();
        }

        public bool IsOpen { get { return Visible && !_closing; } }

        // WS_EX_TOOLWINDOW so Alt+Tab and the taskbar ignore it, WS_EX_TOPMOST and WS_EX_LAYERED
        // for the overlay, WS_EX_NOACTIVATE so it never takes focus and a drag stays in the source app.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000080 | 0x00000008 | 0x00080000 | 0x08000000; // TOOLWINDOW | TOPMOST | LAYERED | NOACTIVATE
                return cp;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        // WM_MOUSEACTIVATE returning MA_NOACTIVATE keeps a pointer-down from moving focus.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0021 /* WM_MOUSEACTIVATE */) { m.Result = (IntPtr)3 /* MA_NOACTIVATE */; return; }
            base.WndProc(ref m);
        }

        protected override void OnPaint(PaintEventArgs e) { /* the layered surface is the window */ }
        protected override void OnPaintBackground(PaintEventArgs e) { }

        // ------------------------------------------------------------------ opening and closing

        public void ShowAt(Native.POINT pt, WheelMode mode, List<string> files)
        {
            // A new open while the last session is still working keeps that session and ignores
            // this one, so dragging a second batch cannot cancel a conversion in flight.
            if (Visible && !_closing && _m.Phase == WheelPhase.Working) return;

            // Bumping the session first makes any pending pointer-up or auto-close timer from the
            // previous open see a mismatch and do nothing.
            _session++;
            StopAutoClose();

            _mode = mode;
            _files = files ?? new List<string>();
            _outputs = new List<string>();
            _dropHappened = false;
            _closing = false;

            // Reopening while it is still fading out carries on from where it is.
            bool wasVisible = Visible;
            // Appear is reset only for a hidden window; a visible one that is fading out keeps its
            // current opacity and fades back in from there.
            if (!wasVisible) _m.Appear = 0f;

            _m.Phase = WheelPhase.Idle;
            _m.ActiveSector = -1;
            _m.HoverIndex = -2;
            _m.PhaseT = 0f;
            for (int i = 0; i < 6; i++) { _m.Hover[i] = 0f; _hoverTarget[i] = 0f; }
            _m.CenterInteractive = mode != WheelMode.Drag;

            RecalcEnabled();
            UpdateCenter();

            _scale = Native.ScaleForPoint(pt);
            // The window is 420 logical pixels square; at 150% scaling that is ceil(630) = 630
            // physical pixels.
            _px = (int)Math.Ceiling(420f * _scale);

            // Centre the wheel on the point, but keep it inside the work area apart from a
            // small overhang.
            Native.RECT wa = Native.WorkAreaForPoint(pt);
            int overhang = (int)(22f * _scale);
            int x = pt.X - _px / 2;
            int y = pt.Y - _px / 2;
            // Clamp so at most 22 logical pixels hang over each work-area edge; for example at
            // scale 1 with the work area starting at 0, x never goes below -22.
            x = Math.Max(wa.Left - overhang, Math.Min(x, wa.Right - _px + overhang));
            y = Math.Max(wa.Top - overhang, Math.Min(y, wa.Bottom - _px + overhang));
            _pos = new Native.POINT(x, y);
            // The surface must match _px before Present draws into it; a size change reallocates
            // the buffer.
            EnsureSurface(_px);
            Bounds = new Rectangle(x, y, _px, _px);

            _appearTarget = 1f;
            // The first frame is pushed before Show, so the window never appears with an empty or
            // stale layered bitmap.
            Present();

            if (!wasVisible) Show();
            // Reasserting topmost on every open keeps it above windows raised since the last open,
            // without activating it.
            Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_SHOWWINDOW);

            _app.SetEscapeHotkey(mode != WheelMode.Drag);
            Animate();
        }

        public void CloseWheel()
        {
            if (!Visible || _closing) return;
            // Escape while a conversion is running must not appear to cancel it. The job keeps
            // going and the wheel stays with it.
            if (_m.Phase == WheelPhase.Working) return;
            _closing = true;
            _appearTarget = 0f;
            StopAutoClose();
            _app.SetEscapeHotkey(false);
            Animate();
        }

        private void FinishHide()
        {
            _closing = false;
            Hide();
            _files = new List<string>();
        }

        // Called from the app's global mouse hook on pointer-up. The close waits a little,
        // so the drop has time to land before the overlay goes away.
        public void OnGlobalLeftUp()
        {
            if (!Visible || _mode != WheelMode.Drag || _closing) return;
            int session = _session;
            // The 450 ms delay lets the drop event arrive first; OnDragDrop sets _dropHappened,
            // which then stops this close.
            Timer t = new Timer { Interval = 450 };
            t.Tick += (s, e) =>
            {
                t.Stop(); t.Dispose();
                // Only the same session still in drag mode and still idle closes; a drop, a hub
                // hold that switched the mode, or a running job keeps the wheel open.
                if (session == _session && _mode == WheelMode.Drag && !_dropHappened && _m.Phase == WheelPhase.Idle)
                    CloseWheel();
            };
            t.Start();
        }

        // A left press outside the wheel puts it away once a result is showing, or while it
        // holds files.
        public void OnGlobalLeftDown(Native.POINT pt)
        {
            if (!Visible || _closing) return;
            // A point inside the square bounds still counts as outside when it hits -3, so clicks
            // in the gaps or corners around the round wheel are treated as outside.
            bool inside = Bounds.Contains(pt.X, pt.Y) && HitTestScreen(pt.X, pt.Y) != -3;
            if (inside) return;
            if (_m.Phase == WheelPhase.Done || _m.Phase == WheelPhase.Error || _mode == WheelMode.Files)
                CloseWheel();
        }

        // ------------------------------------------------------------------ hit testing and hover

        private int HitTestClient(Point p)
        {
            return WheelRenderer.HitTest(p.X / _scale, p.Y / _scale);
        }

        private int HitTestScreen(int sx, int sy)
        {
            return WheelRenderer.HitTest((sx - _pos.X) / _scale, (sy - _pos.Y) / _scale);
        }

        private void SetHover(int h)
        {
            // Mapping -3 to -2 before the equality check means moving between a gap and dead space
            // does not trigger a refresh.
            if (h == -3) h = -2; // the gaps answer the same as dead space
            if (_m.HoverIndex == h) return;
            _m.HoverIndex = h;
            // Hover targets change only while idle; in other phases the targets set by StartJob
            // keep the active sector raised.
            if (_m.Phase == WheelPhase.Idle)
                for (int i = 0; i < 6; i++) _hoverTarget[i] = (i == h && _m.Enabled[i]) ? 1f : 0f;
            UpdateCenter();
            // The hand cursor appears only where a click would do something: the hub, or an
            // enabled sector when files are held. In drag mode clicks are never the action, so it
            // stays default.
            Cursor = (_mode != WheelMode.Drag && ((h >= 0 && _m.Enabled[h] && _files.Count > 0) || h == -1))
                ? Cursors.Hand : Cursors.Default;
            Animate();
        }

        private void RecalcEnabled()
        {
            for (int i = 0; i < 6; i++)
            {
                // With no files yet every sector is enabled, so the wheel is fully lit before
                // anything has been dragged over it.
                if (_files.Count == 0)
                {
                    _m.Enabled[i] = true;
                    _describe[i] = "Drop files here";
                }
                else
                {
                    string reason;
                    // Usable returns the subset of files this target can take; an empty subset
                    // disables the sector and shows the reason instead.
                    List<string> usable = FileKinds.Usable(WheelRenderer.Sectors[i].Target, _files, out reason);
                    _m.Enabled[i] = usable.Count > 0;
                    _describe[i] = usable.Count > 0 ? FileKinds.Describe(WheelRenderer.Sectors[i].Target, usable) : reason;
                }
            }
        }

        private void UpdateCenter()
        {
            // In any other phase the center belongs to the job or its result, so hover must not
            // overwrite it.
            if (_m.Phase != WheelPhase.Idle) return;
            _m.TitleColor = Color.White;
            int h = _m.HoverIndex;
            if (h >= 0)
            {
                SectorDef s = WheelRenderer.Sectors[h];
                _m.Icon = CenterIcon.None;
                _m.Title = s.Label;
                _m.TitleColor = _m.Enabled[h] ? WheelRenderer.Lerp(s.A, Color.White, 0.25f) : Color.FromArgb(150, 255, 255, 255);
                _m.Sub = _describe[h];
            }
            else if (h == -1 && _mode != WheelMode.Drag)
            {
                _m.Icon = CenterIcon.Close;
                _m.Title = "";
                _m.Sub = "Close";
            }
            else if (_files.Count == 0)
            {
                _m.Icon = CenterIcon.Drop;
                _m.Title = "";
                _m.Sub = _mode == WheelMode.Drag ? "Drop on a format" : "Drag files here";
            }
            else
            {
                _m.Icon = CenterIcon.None;
                _m.Title = _files.Count == 1 ? System.IO.Path.GetFileName(_files[0]) : _files.Count + " files";
                _m.Sub = h == -1 ? "Drop here to hold" : (_mode == WheelMode.Drag ? "Drop on a format" : "Pick a format");
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SetHover(HitTestClient(e.Location));
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            SetHover(-2);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int h = HitTestClient(e.Location);

            if (e.Button == MouseButtons.Right)
            {
                CloseWheel();
                return;
            }
            if (e.Button != MouseButtons.Left) return;

            if (_m.Phase == WheelPhase.Done)
            {
                // Click the wheel to open the result, anywhere else to just close.
                if (h == -1 || h >= 0) OpenOutputs();
                CloseWheel();
                return;
            }
            if (_m.Phase == WheelPhase.Error) { CloseWheel(); return; }
            if (_m.Phase == WheelPhase.Working) return;   // the wheel belongs to the running job until it is done

            // The X in the middle closes it.
            if (h == -1) { CloseWheel(); return; }
            if (h >= 0 && _m.Enabled[h] && _files.Count > 0) StartJob(h);
            // A press in a gap or on a disabled sector does nothing.
        }

        // ------------------------------------------------------------------ drag and drop

        private static List<string> FilesFrom(IDataObject data)
        {
            try
            {
                // Any failure reading the drag data yields null, which callers treat as "keep the
                // current files" or an empty list.
                if (data == null || !data.GetDataPresent(DataFormats.FileDrop)) return null;
                string[] raw = data.GetData(DataFormats.FileDrop) as string[];
                if (raw == null) return null;
                // Only paths that exist as files are kept, so folders and vanished paths drop out;
                // the result can be empty.
                return new List<string>(System.Linq.Enumerable.Where(raw, System.IO.File.Exists));
            }
            catch { return null; }
        }

        private DragDropEffects EffectFor(DragEventArgs e, int h)
        {
            if (_m.Phase == WheelPhase.Working) return DragDropEffects.None; // a job is running, nothing takes a drop until it is done
            if ((e.AllowedEffect & DragDropEffects.Copy) == 0) return DragDropEffects.None;
            if (_files.Count == 0) return DragDropEffects.None;
            if (h == -1) return DragDropEffects.Copy; // over the hub, holding the files in the wheel
            return (h >= 0 && _m.Enabled[h]) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            if (_m.Phase != WheelPhase.Working)
            {
                // A fresh drag over a finished result starts a new one.
                if (_m.Phase != WheelPhase.Idle) { _m.Phase = WheelPhase.Idle; StopAutoClose(); }
                List<string> files = FilesFrom(e.Data);
                _files = files ?? new List<string>();
                RecalcEnabled();
                // -99 matches no hit-test result, so SetHover below always runs its full refresh
                // for the new file set.
                _m.HoverIndex = -99; // force a refresh below even if the pointer stays put
            }
            SetHover(HitTestScreen(e.X, e.Y));
            e.Effect = EffectFor(e, _m.HoverIndex);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            SetHover(HitTestScreen(e.X, e.Y));
            e.Effect = EffectFor(e, _m.HoverIndex);
        }

        protected override void OnDragLeave(EventArgs e)
        {
            base.OnDragLeave(e);
            SetHover(-2);
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            int h = HitTestScreen(e.X, e.Y);
            List<string> files = FilesFrom(e.Data);
            // A null from FilesFrom keeps the files read at drag enter; nothing is replaced while
            // a job is running.
            if (files != null && _m.Phase != WheelPhase.Working) { _files = files; RecalcEnabled(); }
            if (_m.Phase == WheelPhase.Working || _files.Count == 0) { e.Effect = DragDropEffects.None; return; }

            if (h >= 0 && _m.Enabled[h])
            {
                e.Effect = DragDropEffects.Copy;
                _dropHappened = true;
                // StartJob is deferred until after the drop handler returns, so the drag source is
                // not held while the job starts.
                BeginInvoke((MethodInvoker)(() => StartJob(h)));
            }
            else if (h == -1)
            {
                // Dropping on the hub pins the wheel open and holds the files, so the user can
                // decide afterwards.
                e.Effect = DragDropEffects.Copy;
                _dropHappened = true;
                // Switching to Files mode makes the wheel stay open, the hub clickable and Escape
                // active, as in the pinned modes.
                _mode = WheelMode.Files;
                _m.CenterInteractive = true;
                _app.SetEscapeHotkey(true);
                UpdateCenter();
                Animate();
            }
            else e.Effect = DragDropEffects.None;
        }

        // ------------------------------------------------------------------ running a job

        private void StartJob(int sector)
        {
            Target target = WheelRenderer.Sectors[sector].Target;
            // The job gets its own copy of the file list, so later drags that replace _files
            // cannot change it.
            List<string> files = new List<string>(_files);

            _m.Phase = WheelPhase.Working;
            _m.ActiveSector = sector;
            _m.Icon = CenterIcon.Spinner;
            _m.Title = "Converting";
            _m.TitleColor = Color.White;
            _m.Sub = "";
            _m.HoverIndex = -2;
            for (int i = 0; i < 6; i++) _hoverTarget[i] = (i == sector) ? 1f : 0f;
            Cursor = Cursors.AppStarting;
            Animate();

            Converter.RunAsync(target, files,
                (i, n) => SafeInvoke(() => { if (n > 1) { _m.Sub = Math.Min(i + 1, n) + " of " + n; Animate(); } }),
                r => SafeInvoke(() => OnJobDone(r, target)));
        }

        private void OnJobDone(JobResult r, Target target)
        {
            Cursor = Cursors.Default;
            _outputs = new List<string>(r.Outputs);
            _m.PhaseT = 0f;
            _m.TitleColor = Color.White;

            if (r.Outputs.Count > 0)
            {
                _m.Phase = WheelPhase.Done;
                _m.Icon = CenterIcon.Check;
                _m.Title = r.Errors.Count == 0 ? "Saved" : "Partly done";
                _m.Sub = r.Note ?? (r.Outputs.Count == 1 ? System.IO.Path.GetFileName(r.Outputs[0]) : r.Outputs.Count + " files");

                string body = r.Outputs.Count == 1 ? System.IO.Path.GetFileName(r.Outputs[0]) : r.Outputs.Count + " files saved";
                if (r.Note != null) body += "  (" + r.Note + ")";
                if (r.Errors.Count > 0) body += "\n" + string.Join("\n", System.Linq.Enumerable.Take(r.Errors, 3));
                _app.Notify(r.Errors.Count == 0 ? "Converted" : "Converted with problems", body + "\nClick to open.", _outputs, r.Errors.Count > 0);
            }
            else
            {
                _m.Phase = WheelPhase.Error;
                _m.Icon = CenterIcon.Error;
                _m.Title = "Couldn't";
                string first = r.Errors.Count > 0 ? r.Errors[0] : "Something went wrong";
                int colon = first.IndexOf(": ", StringComparison.Ordinal);
                // Only text after the first ": " is shown, and only when that separator is neither
                // at the start nor at the very end; otherwise the whole message shows.
                _m.Sub = (colon > 0 && colon < first.Length - 2) ? first.Substring(colon + 2) : first;
                _app.Notify("Couldn't convert", string.Join("\n", System.Linq.Enumerable.Take(r.Errors, 4)), null, true);
            }

            Animate();
            // A result stays 2.6 s and an error 5 s before closing itself.
            StartAutoClose(r.Outputs.Count > 0 ? 2600 : 5000);
        }

        private void OpenOutputs() { TrayApp.Reveal(_outputs); }

        // ------------------------------------------------------------------ timers

        private void StartAutoClose(int ms)
        {
            StopAutoClose();
            int session = _session;
            _autoClose = new Timer { Interval = ms };
            int waits = 0;
            _autoClose.Tick += (s, e) =>
            {
                if (session != _session) { StopAutoClose(); return; }
                // While the pointer is over the wheel each tick is skipped, but at most twice; the
                // third tick closes anyway, so a success can stay up to about three times its
                // interval.
                if (_m.HoverIndex != -2 && ++waits < 3) return; // the user is reading it
                StopAutoClose();
                CloseWheel();
            };
            _autoClose.Start();
        }

        private void StopAutoClose()
        {
            if (_autoClose == null) return;
            _autoClose.Stop();
            _autoClose.Dispose();
            _autoClose = null;
        }

        private void SafeInvoke(Action a)
        {
            // Callbacks from the job run on the UI thread; if the handle is gone or the form
            // disposed, the update is dropped.
            try { if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { a(); }); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        // ------------------------------------------------------------------ animation loop

        private void Animate()
        {
            if (!_timer.Enabled) { _last = _clock.Elapsed.TotalSeconds; _timer.Start(); }
        }

        private void Tick()
        {
            double now = _clock.Elapsed.TotalSeconds;
            // dt is clamped to 0..0.05 s, so after a stall (timer paused, window hidden) the
            // animations advance at most one 50 ms step instead of jumping to the end; a backwards
            // clock reading gives zero.
            float dt = (float)Math.Min(0.05, Math.Max(0.0, now - _last));
            _last = now;

            bool busy = false;
            // Fading in takes 0.34 s from 0 to 1 and fading out 0.16 s; for example at dt 0.015
            // the fade-in moves Appear by about 0.044 a tick.
            float appearSpeed = _appearTarget > _m.Appear ? 1f / 0.34f : 1f / 0.16f;
            _m.Appear = Toward(_m.Appear, _appearTarget, dt * appearSpeed);
            busy |= (_m.Appear != _appearTarget);

            for (int i = 0; i < 6; i++)
            {
                _m.Hover[i] = Toward(_m.Hover[i], _hoverTarget[i], dt / 0.14f);
                busy |= (_m.Hover[i] != _hoverTarget[i]);
            }
            if (_m.Phase == WheelPhase.Working)
            {
                _m.Spin = (_m.Spin + dt * 330f) % 360f;
                busy = true; // keep ticking while the spinner turns
            }
            if (_m.Phase == WheelPhase.Done || _m.Phase == WheelPhase.Error)
            {
                _m.PhaseT += dt;
                busy |= (_m.PhaseT < 0.6f);
            }

            // The hide happens only once the fade-out has reached zero, and before Present, so the
            // last frame drawn is the fully transparent one.
            if (_closing && _m.Appear <= 0f)
            {
                _timer.Stop();
                FinishHide();
                return;
            }
            Present();
            // The timer stops itself when nothing is moving; Animate restarts it and resets _last
            // so the first dt after a pause is not the whole idle gap.
            if (!busy) _timer.Stop();
        }

        private static float Toward(float v, float target, float step)
        {
            if (v < target) return Math.Min(target, v + step);
            if (v > target) return Math.Max(target, v - step);
            return v;
        }

        // ------------------------------------------------------------------ layered window

        private void EnsureSurface(int px)
        {
            if (_surface != null && _surfacePx == px) return;
            FreeSurface();

            Native.BITMAPINFOHEADER bi = new Native.BITMAPINFOHEADER();
            bi.biSize = 40;
            bi.biWidth = px;
            // A negative height makes a top-down DIB, so row 0 is the top, matching the Bitmap
            // that wraps the same buffer.
            bi.biHeight = -px; // top-down rows
            bi.biPlanes = 1;
            bi.biBitCount = 32;
            bi.biCompression = 0; // BI_RGB

            _memDC = Native.CreateCompatibleDC(IntPtr.Zero);
            _dib = Native.CreateDIBSection(_memDC, ref bi, 0 /* DIB_RGB_COLORS */, out _bits, IntPtr.Zero, 0);
            _oldBmp = Native.SelectObject(_memDC, _dib);
            // The Bitmap wraps the same pixel buffer GDI draws into, so Graphics lands there.
            _surface = new Bitmap(px, px, px * 4, PixelFormat.Format32bppPArgb, _bits);
            _surfacePx = px;
        }

        private void FreeSurface()
        {
            if (_surface != null) { _surface.Dispose(); _surface = null; }
            if (_memDC != IntPtr.Zero)
            {
                // The original bitmap is selected back before the DIB is deleted, since a bitmap
                // still selected into a DC cannot be deleted.
                Native.SelectObject(_memDC, _oldBmp);
                Native.DeleteObject(_dib);
                Native.DeleteDC(_memDC);
                _memDC = IntPtr.Zero;
            }
        }

        private void Present()
        {
            if (_surface == null) return;
            try
            {
                using (Graphics g = Graphics.FromImage(_surface))
                {
                    g.Clear(Color.Transparent);
                    WheelRenderer.Draw(g, _m, _scale);
                }

                Native.BLENDFUNCTION blend = new Native.BLENDFUNCTION();
                blend.BlendOp = 0;            // AC_SRC_OVER
                // The fade is a constant alpha on top of per-pixel alpha, eased so the wheel
                // appears quickly at first and settles slowly.
                blend.SourceConstantAlpha = (byte)(255f * Ease.OutCubic(_m.Appear));
                blend.AlphaFormat = 1;        // AC_SRC_ALPHA

                Native.SIZE size = new Native.SIZE { cx = _px, cy = _px };
                Native.POINT src = new Native.POINT(0, 0);
                Native.POINT dst = _pos;
                IntPtr screenDC = Native.GetDC(IntPtr.Zero);
                Native.UpdateLayeredWindow(Handle, screenDC, ref dst, ref size, _memDC, ref src, 0, ref blend, Native.ULW_ALPHA);
                Native.ReleaseDC(IntPtr.Zero, screenDC);
            }
            catch (Exception ex) { Log.Write("Render error: " + ex); }
        }

        protected override void Dispose(bool disposing)
        {
            FreeSurface();
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
