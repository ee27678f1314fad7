/*
 * Keeps the tray toggles as public bool fields and persists them by reflection, so a new public
 * bool field is loaded and saved with no further code. Load and Save log their failures instead of
 * throwing, whereas Shell.Apply writes the per-user registry entries (a menu verb for each known
 * extension, one on the desktop background, and the Run value) and lets registry errors reach its
 * caller.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace DropWheel
{
    /// <summary>The tray menu's toggles, kept as name=value lines in the data folder.</summary>
    internal sealed class Settings
    {
        // Fields, not properties: TrayApp flips them in place through ref.
        public bool DragTrigger = true;
        public bool AnyApp;
        public bool ContextMenus = true;
        public bool Startup = true;

        private static string FilePath { get { return Path.Combine(AppPaths.DataDir, "settings.txt"); } }

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines that start with one, which have no name.
                    if (eq <= 0) continue;
                    // GetField without binding flags finds only public fields by their exact case,
                    // so "AnyApp=true" applies but "anyapp=true" is ignored; bool.TryParse then
                    // accepts "true", "True" or "TRUE".
                    var field = typeof(Settings).GetField(line.Substring(0, eq).Trim());
                    bool v;
                    // Unknown names and unreadable values keep their defaults.
                    if (field != null && field.FieldType == typeof(bool) && bool.TryParse(line.Substring(eq + 1).Trim(), out v))
                        field.SetValue(s, v);
                }
            }
            catch (Exception ex) { Log.Write("Load settings: " + ex.Message); }
            return s;
        }

        public void Save()
        {
            try
            {
                // Writes one line for each public bool field, with bool.ToString giving "True" or
                // "False", which Load reads back; the whole file is replaced on every save.
                File.WriteAllLines(FilePath, typeof(Settings).GetFields().Where(f => f.FieldType == typeof(bool))
                    .Select(f => f.Name + "=" + f.GetValue(this)));
            }
            catch (Exception ex) { Log.Write("Save settings: " + ex.Message); }
        }
    }

    /// <summary>The per-user Explorer menu entries and the start-with-Windows value.</summary>
    internal static class Shell
    {
        private const string Verb = "DropWheel";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static string ExePath { get { return System.Windows.Forms.Application.ExecutablePath; } }

        public static void Apply(Settings s)
        {
            string exe = ExePath;
            // Registering under SystemFileAssociations shows the verb for the extension whichever
            // program owns it.
            foreach (var ext in FileKinds.AllExtensions)
                SetVerb(@"Software\Classes\SystemFileAssociations\" + ext + @"\shell\" + Verb,
                    s.ContextMenus, "Convert with Drop Wheel", "\"" + exe + "\" --file \"%1\"");
            // %1 is quoted so that a path with spaces reaches the program as one argument.
            SetVerb(@"Software\Classes\DesktopBackground\shell\" + Verb,
                s.ContextMenus, "Open Drop Wheel", "\"" + exe + "\" --wheel");

            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // With false as its second argument, DeleteValue does nothing when the value is
                // already gone.
                if (s.Startup) run.SetValue(Verb, "\"" + exe + "\"");
                else run.DeleteValue(Verb, false);
            }
        }

        private static void SetVerb(string key, bool on, string text, string command)
        {
            // Passing false makes removal of a missing key a no-op, so turning menus off again is
            // harmless.
            if (!on) { Registry.CurrentUser.DeleteSubKeyTree(key, false); return; }
            using (var k = Registry.CurrentUser.CreateSubKey(key))
            {
                // The key's unnamed default value is the menu text, and the default value of the
                // "command" subkey is the command line that runs.
                k.SetValue("", text);
                using (var c = k.CreateSubKey("command"))
                    c.SetValue("", command);
            }
        }
    }
}
