/*
 * Starts in one of two modes after applying the saved or default language. A "--launch <id>"
 * argument launches that stored twin without showing the manager, once the install and license
 * checks pass, and then shuts down. Otherwise a per-user named mutex keeps a single manager
 * running: an already-running instance is brought to the front, or else the main window opens and
 * ends the app when it closes. Native and FolderPicker are helpers for window focus and folder
 * selection.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using DeskTwin.Core;

using Process = System.Diagnostics.Process;
using WF = System.Windows.Forms;

namespace DeskTwin
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced, and owned, for the whole process
        /// lifetime.
        /// </summary>
        static System.Threading.Mutex? _single;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var settings = AppSettings.Load();
            L.I.Set(settings.Lang ?? L.Default());

            // Headless launch from a shortcut
            var args = e.Args;
            int li = Array.FindIndex(args, a => a.Equals("--launch", StringComparison.OrdinalIgnoreCase));
            // A trailing flag with no id after it falls through to normal manager startup.
            if (li >= 0 && li + 1 < args.Length)
            {
                LaunchTwin(args[li + 1]);
                return;
            }

            // The headless path returns before this point, so shortcut launches run alongside an
            // open manager.
            _single = new System.Threading.Mutex(true, @"DeskTwin.Manager." + Environment.UserName, out bool owned);
            if (!owned)
            {
                Native.BringExistingToFront();
                Shutdown();
                return;
            }

            TwinManager.EnsureInstalledCopy();
            var w = new MainWindow(false);
            w.Closed += (_, _) => Shutdown();
            w.Show();
        }

        private void LaunchTwin(string id)
        {
            var mgr = new TwinManager();
            var twin = mgr.Store.Find(id);
            if (twin == null) { ShowAndExit(L.T("err.folder")); return; }
            if (!mgr.Install.CanLaunch)
            {
                ShowAndExit(L.T(mgr.Install.Kind == InstallKind.StoreOnly ? "err.store" : "err.claude"));
                return;
            }
            // License gate
            var lic = License.Check();
            if (!lic.Valid || lic.NeedsOnline)
            {
                var r = License.Refresh(lic.Valid ? 4 : 8).GetAwaiter().GetResult();
                // Launch proceeds on "ok", or on "network" when the cached license is still valid;
                // an invalid license with a network failure opens the license screen instead.
                if (r != "ok" && !(r == "network" && lic.Valid))
                {
                    var w = new MainWindow(openLicense: true);
                    w.Closed += (_, _) => Shutdown();
                    w.Show();
                    return;
                }
            }
            // Launch errors are shown to the user rather than escaping the headless process.
            try { mgr.Launch(twin); } catch (Exception ex) { ShowAndExit(ex.Message); return; }
            Shutdown();
        }

        void ShowAndExit(string msg)
        {
            MessageBox.Show(msg, "DeskTwin", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
        }
    }

    static class Native
    {
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);

        public static void BringExistingToFront()
        {
            var me = Process.GetCurrentProcess();
            // Only other processes with a main window are restored and focused.
            foreach (var p in Process.GetProcessesByName(me.ProcessName).Where(p => p.Id != me.Id))
                if (p.MainWindowHandle != IntPtr.Zero) { ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); }
        }
    }

    static class FolderPicker
    {
        public static string? Pick(Window owner, string description)
        {
            var dlg = new WF.FolderBrowserDialog { Description = description, ShowNewFolderButton = false };
            var ownerHandle = new WindowInteropHelper(owner).Handle;
            using var _ = dlg;
            // The WPF handle is wrapped so the WinForms dialog is owned by that window; cancelling
            // returns null.
            return dlg.ShowDialog(new Owner { Handle = ownerHandle }) == WF.DialogResult.OK ? dlg.SelectedPath : null;
        }
        class Owner : WF.IWin32Window { public IntPtr Handle { get; set; } }
    }
}
