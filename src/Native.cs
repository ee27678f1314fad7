/*
 * Win32 and GDI declarations with a few helpers built on them: the structs are the native layouts
 * that callers fill or read, the extern methods cover the low-level mouse hook, the message loop,
 * hotkeys, window placement and drawing a layered window from a DIB section, and the three helpers
 * answer per-point questions about the monitor and the window under the cursor. The class keeps no
 * state of its own, so every handle, DC and hook it hands out belongs to the caller to release.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DropWheel
{
    /// <summary>The Win32 calls behind the hook, the hotkeys and the layered wheel window.</summary>
    internal static class Native
    {
        /// <summary>
        /// C# structs are laid out sequentially by default, so the field order here must match the
        /// Win32 declarations exactly or the marshalled values land in the wrong fields.
        /// </summary>
        public struct POINT { public int X, Y; public POINT(int x, int y) { X = x; Y = y; } }
        public struct RECT { public int Left, Top, Right, Bottom; }
        public struct SIZE { public int cx, cy; }
        public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }
        /// <summary>
        /// A low-level mouse hook's lParam points to this layout; for wheel messages the high word
        /// of mouseData carries the signed wheel delta.
        /// </summary>
        public struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public IntPtr dwExtraInfo; }
        public struct BITMAPINFOHEADER
        {
            public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount;
            public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant;
        }
        public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        /// <summary>
        /// The delegate given to SetWindowsHookEx must stay referenced for as long as the hook is
        /// installed, or the collector can free it while Windows still calls it.
        /// </summary>
        public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;
        /// <summary>
        /// Makes UpdateLayeredWindow blend with the BLENDFUNCTION passed in, rather than with a
        /// colour key.
        /// </summary>
        public const int ULW_ALPHA = 2;

        /// <summary>
        /// Win32NT covers every NT-based Windows; Mono on Linux reports Unix, so this is false
        /// there.
        /// </summary>
        public static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        // CharSet.Unicode picks the ...W entry points of the calls that come in A and W forms.
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a zero hook handle came back.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc proc, IntPtr hMod, uint threadId);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Returns -1 on error and 0 on WM_QUIT, so a message loop has to test for a result above
        /// zero, not just for non-zero.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
        [DllImport("user32.dll")] public static extern bool TranslateMessage(ref MSG msg);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr DispatchMessage(ref MSG msg);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool PostThreadMessage(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dstDC, ref POINT dst, ref SIZE size, IntPtr srcDC, ref POINT src, int key, ref BLENDFUNCTION blend, int flags);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER bi, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
        /// <summary>
        /// Compares runs of digits by value, so "file2" sorts before "file10" as in Explorer.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)] public static extern int StrCmpLogicalW(string a, string b);

        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(POINT p, uint flags);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

        public static RECT WorkAreaForPoint(POINT p)
        {
            // Screen.FromPoint falls back to the nearest monitor when no monitor holds the point,
            // and WorkingArea leaves out the taskbar; Right and Bottom are exclusive edges, as in
            // a Win32 RECT.
            Rectangle r = Screen.FromPoint(new Point(p.X, p.Y)).WorkingArea;
            return new RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
        }

        public static float ScaleForPoint(POINT p)
        {
            // GetDpiForMonitor came with Windows 8.1; before it, and off Windows, the wheel stays
            // at 100%.
            if (!IsWindows) return 1f;
            try
            {
                uint dpiX, dpiY;
                // The effective DPI over the 96 baseline gives the scale: 144 dpi yields 1.5, 120
                // dpi yields 1.25.
                if (GetDpiForMonitor(MonitorFromPoint(p, 2 /* MONITOR_DEFAULTTONEAREST */), 0 /* MDT_EFFECTIVE_DPI */, out dpiX, out dpiY) == 0)
                    return dpiX / 96f;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // Reached when the call returns a failure HRESULT as well as when the DLL or entry
            // point is missing.
            return 1f;
        }

        /// <summary>The window class of the top-level window that holds hwnd, which tells Explorer
        /// and the desktop apart from other programs.</summary>
        public static string RootClassName(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            // 256 characters is the longest window class name Win32 allows; if GetAncestor yields
            // no window, GetClassName fails and the empty builder comes back as an empty string.
            GetClassName(GetAncestor(hwnd, 2 /* GA_ROOT */), sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
