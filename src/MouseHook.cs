/*
 * Watches all mouse input system-wide on its own thread to catch a right click made during a
 * left-button drag, and swallows that click's down and up. Start launches the thread, and Run
 * installs the hook and pumps messages until Dispose posts WM_QUIT. Callbacks run on the hook
 * thread, and only that thread touches the drag-state fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DropWheel
{
    // Global low-level mouse hook on its own message-pump thread. This is how we detect the
    // "hold left mouse + click right" combination and suppress the right-click so Windows
    // doesn't pop its context menu over an Explorer window.
    internal sealed class MouseHook : IDisposable
    {
        const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_MOUSEMOVE = 0x0200, WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205, WM_QUIT = 0x0012;

        public Action<Native.POINT> DragRightClick;   // right click while dragging with the left button held
        public Action<Native.POINT> LeftDown;
        public Action<Native.POINT> LeftUp;
        /// <summary>
        /// These are volatile because other threads set them while the hook callback reads them.
        /// </summary>
        public volatile bool Enabled = true;
        public volatile bool AnyApp;

        Thread _thread;
        uint _threadId;
        IntPtr _hook;
        Native.LowLevelMouseProc _proc;
        bool _leftDown, _dragging, _swallowRightUp;
        Native.POINT _downPt;
        const int DragThreshold = 6; // px

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "DropWheel mouse hook" };
            _thread.Start();
        }

        void Run()
        {
            _threadId = Native.GetCurrentThreadId();
            _proc = HookProc; // keep a strong reference so GC doesn't collect the delegate
            // A low-level hook is called through the message loop of the thread that installed it,
            // so without the GetMessage loop below it never fires.
            _hook = Native.SetWindowsHookEx(14 /* WH_MOUSE_LL */, _proc, Native.GetModuleHandle(null), 0);
            if (_hook == IntPtr.Zero) { Log.Write("SetWindowsHookEx failed: " + Marshal.GetLastWin32Error()); return; }
            Native.MSG msg;
            // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop and remove the
            // hook.
            while (Native.GetMessage(out msg, IntPtr.Zero, 0, 0) > 0) { Native.TranslateMessage(ref msg); Native.DispatchMessage(ref msg); }
            Native.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Negative codes must be passed on untouched.
            if (nCode >= 0)
            {
                try
                {
                    var h = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
                    int msg = wParam.ToInt32();
                    switch (msg)
                    {
                        case WM_LBUTTONDOWN:
                            _leftDown = true;
                            _dragging = false;
                            _downPt = h.pt;
                            Fire(LeftDown, h.pt);
                            break;
                        case WM_MOUSEMOVE:
                            if (_leftDown && !_dragging)
                            {
                                int dx = h.pt.X - _downPt.X, dy = h.pt.Y - _downPt.Y;
                                // Moving more than 6 px from the press point counts as a drag; for
                                // example, dx=4, dy=5 gives 41 > 36. The flag stays set until the
                                // next left down or up.
                                if (dx * dx + dy * dy > DragThreshold * DragThreshold) _dragging = true;
                            }
                            break;
                        case WM_LBUTTONUP:
                            _leftDown = false;
                            _dragging = false;
                            Fire(LeftUp, h.pt);
                            break;
                        case WM_RBUTTONDOWN:
                            if (Enabled && _leftDown && _dragging && DragSourceAllowed())
                            {
                                _swallowRightUp = true;
                                Fire(DragRightClick, h.pt);
                                // A nonzero return stops the event from reaching other hooks or
                                // any window. The matching button-up is flagged too, so no window
                                // gets an up without its down.
                                return new IntPtr(1);
                            }
                            break;
                        case WM_RBUTTONUP:
                            if (_swallowRightUp)
                            {
                                _swallowRightUp = false;
                                return new IntPtr(1);
                            }
                            break;
                    }
                }
                catch (Exception ex) { Log.Write("Hook error: " + ex.Message); }
            }
            return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        bool DragSourceAllowed()
        {
            if (AnyApp) return true;
            string fg = Native.RootClassName(Native.GetForegroundWindow());
            return fg == "CabinetWClass" || fg == "ExploreWClass" || fg == "Progman" || fg == "WorkerW";
        }

        /// <summary>
        /// Handlers run inside the hook callback, so a throwing handler is logged instead of
        /// breaking the hook, and a slow one delays mouse input.
        /// </summary>
        static void Fire(Action<Native.POINT> a, Native.POINT pt)
        {
            if (a == null) return;
            try { a(pt); } catch (Exception ex) { Log.Write("Hook callback error: " + ex.Message); }
        }

        public void Dispose()
        {
            // This does nothing until Run has recorded its thread id; after that, WM_QUIT ends the
            // loop, which unhooks.
            if (_threadId != 0) Native.PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
