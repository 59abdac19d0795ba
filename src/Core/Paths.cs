/*
 * Resolves each folder and file the program uses, most of them overridable by an environment
 * variable read fresh on every access, and provides the path comparison helpers the other classes
 * use to match processes and folders.
 */
using System;
using System.IO;

namespace DeskTwin.Core
{
    public static class Paths
    {
        static string Env(string name) { return Environment.GetEnvironmentVariable(name); }

        public static string Home
        {
            get
            {
                string o = Env("DESKTWIN_HOME");
                if (o != null) return o;
                // With no override, the packaged and unpackaged runs keep their DeskTwin folder in
                // different places, the user profile versus local application data.
                return Packaged.IsPackaged
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DeskTwin")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeskTwin");
            }
        }
        public static string ProfilesRoot { get { return Path.Combine(Home, "Profiles"); } }
        public static string IconsDir     { get { return Path.Combine(Home, "Icons"); } }
        public static string ConfigFile   { get { return Path.Combine(Home, "twins.json"); } }
        public static string LicenseFile  { get { return Path.Combine(Home, "license.dat"); } }
        public static string SettingsFile { get { return Path.Combine(Home, "settings.json"); } }
        public static string InstalledExe { get { return Path.Combine(Home, "DeskTwin.exe"); } }

        public static string Desktop        { get { return Env("DESKTWIN_DESKTOP") ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        public static string MainDataDir    { get { return Env("DESKTWIN_MAIN_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude"); } }
        public static string MainConfigDir  { get { return Env("DESKTWIN_MAIN_CONFIG") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"); } }

        public static string Normalize(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            // Trimming applies only to the GetFullPath argument, so if that throws p keeps its raw
            // value. Example: a quoted C:\Foo\ with spaces around becomes c:\foo, and a drive root
            // C:\ becomes c: .
            try { p = Path.GetFullPath(p.Trim().Trim('"')); } catch { }
            return p.TrimEnd('\\', '/').ToLowerInvariant();
        }
        public static bool Same(string a, string b) { return Normalize(a) == Normalize(b); }
        public static bool IsInside(string child, string parent)
        {
            string c = Normalize(child), p = Normalize(parent);
            // The appended separator stops c:\foo from counting as inside c:\foobar; a path equal
            // to its parent counts as inside, and an empty path on either side never does.
            return c.Length > 0 && p.Length > 0 && (c == p || c.StartsWith(p + Path.DirectorySeparatorChar));
        }
        public static string SafeFileName(string s)
        {
            foreach (char x in Path.GetInvalidFileNameChars()) s = s.Replace(x, '-');
            // Invalid characters become '-', and trailing dots are dropped: "a/b." becomes a-b.
            return s.Trim().TrimEnd('.');
        }
    }
}
