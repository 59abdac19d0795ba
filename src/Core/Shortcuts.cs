/*
 * Creates and inspects Windows shortcut files through late-bound calls on the WScript.Shell COM
 * object, and asks the shell through shell32 to refresh icons. Create writes a shortcut's fields
 * and saves it, while IsOurs reopens one and checks its target and arguments. Each of these two
 * methods creates its own shell object and releases it before returning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DeskTwin.Core
{
    /// <summary>
    /// Windows shortcut (.lnk) creation via the WScript.Shell COM object.
    /// </summary>
    public static class Shortcuts
    {
        [DllImport("shell32.dll", SetLastError = false)]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        public static void Create(string lnkPath, string target, string args, string iconPath,
                                  string description, string workDir)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = null;
            try
            {
                link = shell.CreateShortcut(lnkPath);
                link.TargetPath = target;
                link.Arguments = args;
                link.WorkingDirectory = workDir;
                link.Description = description;
                // With a non-empty icon path, the ",0" suffix selects the first icon in that file;
                // otherwise IconLocation is left unset.
                if (!string.IsNullOrEmpty(iconPath))
                    link.IconLocation = iconPath + ",0";
                link.Save();
            }
            finally
            {
                // Releasing the link and the shell in finally frees the COM objects even when
                // CreateShortcut, a property set or Save throws.
                if (link != null) Marshal.FinalReleaseComObject(link);
                Marshal.FinalReleaseComObject(shell);
            }
        }

        public static bool IsOurs(string lnkPath)
        {
            // A missing file returns false before any COM object is created.
            if (!File.Exists(lnkPath)) return false;
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = null;
            try
            {
                link = shell.CreateShortcut(lnkPath);
                string target = (string)link.TargetPath;
                string args = (string)link.Arguments;
                // A shortcut matches only when its target ends with DeskTwin.exe, ignoring case,
                // and its arguments contain --launch, matching case; for example,
                // C:\Apps\deskTwin.EXE with "--launch x" matches, but the same target with no
                // arguments does not.
                return target != null && target.EndsWith("DeskTwin.exe", StringComparison.OrdinalIgnoreCase)
                    && args != null && args.Contains("--launch");
            }
            catch { return false; }
            finally
            {
                if (link != null) Marshal.FinalReleaseComObject(link);
                Marshal.FinalReleaseComObject(shell);
            }
        }

        public static void RefreshIcons()
        {
            // SHCNE_ASSOCCHANGED forces Explorer to refresh icons.
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
        }
    }
}
