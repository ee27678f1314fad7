using System;
using System.Threading;
using System.Windows.Forms;

namespace DropWheel
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // One copy per user. Under Mono a named mutex is local to the process, so there the
            // running copy is found through its pipe alone.
            bool createdNew = true;
            Mutex mutex = Native.IsWindows ? new Mutex(true, "Local\\" + TrayApp.PipeName, out createdNew) : null;
            if ((!createdNew || !Native.IsWindows) && TrayApp.SendToRunningInstance(args))
                return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var settings = Settings.Load();
            try { Shell.Apply(settings); } catch (Exception ex) { Log.Write("Apply settings: " + ex.Message); }
            Application.Run(new TrayApp(settings, args));
            GC.KeepAlive(mutex);
        }
    }
}
