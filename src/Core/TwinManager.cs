/*
 * Manages twin profiles: it creates, imports, updates and deletes them in TwinStore, gives each
 * one a desktop shortcut with a generated icon, and starts the detected launcher against the
 * twin's own data folder. Every path that is about to be created or removed passes through Guard
 * first, and removal goes to the recycle bin only when the folder is inside ProfilesRoot. Each
 * mutating method ends with Store.Save(), after WriteShortcut has set IconPath and ShortcutPath on
 * the twin, so the saved record points at the files just written. EnsureInstalledCopy keeps a copy
 * of the running executable at Paths.InstalledExe, and LauncherExe prefers that copy as the target
 * of shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace DeskTwin.Core
{
    /// <summary>
    /// オーケストレーション層。写す／写さない (画面) と本体を守る (Guard) の要。
    /// </summary>
    public class TwinManager
    {
        /// <summary>
        /// Reload replaces this instance wholesale, while Install is detected only once, in the
        /// constructor.
        /// </summary>
        public TwinStore Store { get; private set; }
        public ClaudeInstall Install { get; private set; }

        public TwinManager()
        {
            Store   = TwinStore.Load();
            Install = ClaudeInstall.Detect();
        }

        public void Reload() { Store = TwinStore.Load(); }

        // =================================================================
        // 本体を守る
        // =================================================================
        public static void Guard(string path)
        {
            // Guard returns nothing and signals refusal only by throwing, so callers must call it
            // before the file-system change it protects.
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Empty path.");
            var p = Paths.Normalize(path);

            // These folders count as whole trees: a path is refused if it lies inside one of them
            // or contains one, so a parent such as the user profile folder is blocked as well.
            var protected_ = new[]
            {
                Paths.MainDataDir,                                            // %APPDATA%\Claude
                Paths.MainConfigDir,                                          // ~\.claude
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"),
            };
            // Only exact matches are refused here, so subfolders such as ProfilesRoot\<Id> stay
            // usable by Create and SendToRecycleBin.
            var protectedExact = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Paths.Home,
                Paths.ProfilesRoot,
            };

            foreach (var x in protected_)
                if (Paths.IsInside(p, x) || Paths.IsInside(x, p))
                    throw new InvalidOperationException("Protected folder: " + path);

            foreach (var x in protectedExact)
                if (Paths.Same(p, x))
                    throw new InvalidOperationException("Protected folder: " + path);

            // ドライブのルートも消さない
            if (Path.GetPathRoot(p).TrimEnd('\\').Equals(p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Refusing to touch a drive root.");
        }

        /// <summary>ごみ箱へ送る。Directory.Delete はしない。</summary>
        static void SendToRecycleBin(string dir)
        {
            Guard(dir);
            // A second rule on top of Guard: only folders under ProfilesRoot can be removed, so
            // imported folders elsewhere are refused.
            if (!Paths.IsInside(dir, Paths.ProfilesRoot))
                throw new InvalidOperationException("Only folders DeskTwin created can be removed.");
            // A folder that is already gone is not an error, so deleting a twin whose data was
            // removed by hand still completes.
            if (!Directory.Exists(dir)) return;
            // ここで DIALOG は出さない: 呼び出し元がユーザ操作を確認済み。
            FileSystem.DeleteDirectory(dir, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        // =================================================================
        // ショートカット / アイコン
        // =================================================================
        public string LauncherExe
        {
            get
            {
                // The launcher is resolved in this order: the DESKTWIN_EXE variable if it is set
                // at all, even to an empty value; then the packaged alias; then the installed
                // copy; then the running executable.
                var env = Environment.GetEnvironmentVariable("DESKTWIN_EXE");
                if (env != null) return env;
                if (Packaged.IsPackaged)
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Microsoft", "WindowsApps", "DeskTwin.exe");
                return File.Exists(Paths.InstalledExe)
                    ? Paths.InstalledExe
                    : Process.GetCurrentProcess().MainModule.FileName;
            }
        }

        string ShortcutPathFor(Twin t)
        {
            // Suppose a twin is named "Work" and the desktop already holds a user's own "Claude
            // Work.lnk" that is neither this twin's shortcut nor one of ours. The path then
            // becomes "Claude Work (DeskTwin).lnk", so the user's file is left alone.
            var safe = Paths.SafeFileName("Claude " + t.Name);
            var p    = Path.Combine(Paths.Desktop, safe + ".lnk");
            if (File.Exists(p) && !Paths.Same(p, t.ShortcutPath) && !Shortcuts.IsOurs(p))
                p = Path.Combine(Paths.Desktop, safe + " (DeskTwin).lnk");
            return p;
        }

        /// <summary>アイコンと .lnk を作る。古い方は捨てる。</summary>
        public void WriteShortcut(Twin t)
        {
            // アイコン名は時刻を混ぜてキャッシュ破棄を強制する。
            // Windows は .ico を名前で覚えるので、同じ名前に上書きすると古い絵が残る。
            var stamp  = DateTime.UtcNow.Ticks.ToString("x");
            // The tick stamp makes the name new on every call, so the new icon never overwrites
            // the old one before the old one is deleted.
            var icoOut = Path.Combine(Paths.IconsDir, $"{t.Id}-{t.Number}-{stamp}.ico");
            IconMaker.Build(Install.LauncherPath, t.Number, t.Color, icoOut);

            // The previous icon is deleted only when it sits inside IconsDir and is not the file
            // just built, so icon paths outside that folder are left alone.
            if (!string.IsNullOrEmpty(t.IconPath) && !Paths.Same(t.IconPath, icoOut)
                && Paths.IsInside(t.IconPath, Paths.IconsDir))
                TryDelete(t.IconPath);
            t.IconPath = icoOut;

            // The old shortcut is removed only when the path has changed, for example after a
            // rename, and only if it is recognised as ours. An unchanged path is handed straight
            // to Shortcuts.Create.
            var lnk = ShortcutPathFor(t);
            if (!string.IsNullOrEmpty(t.ShortcutPath)
                && !Paths.Same(t.ShortcutPath, lnk)
                && Shortcuts.IsOurs(t.ShortcutPath))
                TryDelete(t.ShortcutPath);

            // The shortcut runs DeskTwin with "--launch <Id>" rather than the launcher itself, so
            // opening it goes through Launch with this twin's settings.
            Shortcuts.Create(
                lnk,
                LauncherExe,
                "--launch " + t.Id,
                icoOut,
                "Claude Desktop - " + t.Name + " (DeskTwin)",
                Paths.Home);
            // IconPath and ShortcutPath change only in memory here, and the caller must Save
            // afterwards.
            t.ShortcutPath = lnk;

            // 色と番号が変わったら、開いているエクスプローラの絵を捨てさせる
            Shortcuts.RefreshIcons();
        }

        static void TryDelete(string f)
        {
            // Errors are swallowed, so a locked or missing file never stops a shortcut rewrite or
            // a deletion.
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        }

        // =================================================================
        // 作る／取り込む／消す
        // =================================================================
        public Twin Create(string name, int number, string color, TwinMode mode, string note)
        {
            // The twin is added and saved only after WriteShortcut succeeds, so a failure while
            // building the icon or shortcut leaves it out of the store.
            var t = new Twin
            {
                Id        = Store.NewId(),
                Name      = name.Trim(),
                Number    = number,
                Color     = color,
                ModeValue = mode,
                Note      = note ?? "",
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            t.DataDir = Path.Combine(Paths.ProfilesRoot, t.Id);
            Guard(t.DataDir);
            Directory.CreateDirectory(t.DataDir);
            if (mode == TwinMode.Isolated) Directory.CreateDirectory(t.ConfigDir);

            WriteShortcut(t);
            Store.Twins.Add(t);
            Store.Save();
            return t;
        }

        public Twin Import(string folder, string name, int number, string color, TwinMode mode, string note)
        {
            Guard(folder);
            // A folder already used by any twin is refused with "already". Imported twins create
            // no folders here, and Delete never recycles their data.
            if (Store.Twins.Any(x => Paths.Same(x.DataDir, folder)))
                throw new InvalidOperationException("already");
            var t = new Twin
            {
                Id        = Store.NewId(),
                Name      = name.Trim(),
                Number    = number,
                Color     = color,
                ModeValue = mode,
                Note      = note ?? "",
                DataDir   = Path.GetFullPath(folder),
                Imported  = true,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            WriteShortcut(t);
            Store.Twins.Add(t);
            Store.Save();
            return t;
        }

        /// <summary>本体には触らない。DeskTwin が持つ印とアイコンだけ。</summary>
        public void Update(Twin t, string name, int number, string color, TwinMode mode, string note)
        {
            // The change is measured before the assignments below. Colour compares
            // case-insensitively, so "#FF0000" to "#ff0000" does not count, and changes to the
            // note or mode alone do not rebuild the icon.
            var changed = t.Number != number
                       || !string.Equals(t.Color, color, StringComparison.OrdinalIgnoreCase)
                       || t.Name != name.Trim();
            t.Name      = name.Trim();
            t.Number    = number;
            t.Color     = color;
            t.Note      = note ?? "";
            t.ModeValue = mode;
            // Switching to Isolated creates ConfigDir, and switching back to Shared leaves that
            // folder in place.
            if (mode == TwinMode.Isolated) Directory.CreateDirectory(t.ConfigDir);
            // A missing shortcut file, or a null path read as "", also forces a rewrite.
            if (changed || !File.Exists(t.ShortcutPath ?? ""))
                WriteShortcut(t);
            Store.Save();
        }

        public void Delete(Twin t, bool deleteData)
        {
            // Guard runs first, so a protected DataDir aborts before anything changes, and
            // processes using the folder are stopped before its files go. The store is updated
            // last, so an exception from SendToRecycleBin leaves the twin listed.
            Guard(t.DataDir);

            ProcessScanner.Stop(t.DataDir);

            if (!string.IsNullOrEmpty(t.ShortcutPath) && Shortcuts.IsOurs(t.ShortcutPath))
                TryDelete(t.ShortcutPath);
            if (!string.IsNullOrEmpty(t.IconPath) && Paths.IsInside(t.IconPath, Paths.IconsDir))
                TryDelete(t.IconPath);

            if (deleteData && !t.Imported)
                SendToRecycleBin(t.DataDir);

            Store.Twins.Remove(t);
            Store.Save();
            Shortcuts.RefreshIcons();
        }

        /// <summary>DeskTwin が作ったものを戻す。本体は動かさない。</summary>
        public List<string> UndoAll()
        {
            var done = new List<string>();
            // The loop iterates over a copy because Delete removes entries from Store.Twins. Each
            // result reads "ok:<name>" or "fail:<name>: <message>".
            foreach (var t in Store.Twins.ToList())
            {
                try { Delete(t, deleteData: true); done.Add("ok:" + t.Name); }
                catch (Exception e) { done.Add("fail:" + t.Name + ": " + e.Message); }
            }
            // The icons folder is deleted permanently and recursively. ProfilesRoot is removed
            // only when it is empty, so folders of failed twins keep it.
            try { if (Directory.Exists(Paths.IconsDir)) Directory.Delete(Paths.IconsDir, true); } catch { }
            try
            {
                if (Directory.Exists(Paths.ProfilesRoot)
                    && !Directory.EnumerateFileSystemEntries(Paths.ProfilesRoot).Any())
                    Directory.Delete(Paths.ProfilesRoot);
            }
            catch { }
            return done;
        }

        // =================================================================
        // 起動
        // =================================================================
        public void Launch(Twin t)
        {
            if (!Install.CanLaunch) throw new InvalidOperationException("claude-not-found");

            // The data folder is recreated on every launch, which covers an imported folder that
            // was removed since.
            Directory.CreateDirectory(t.DataDir);

            // The data folder is wrapped in quotes so paths with spaces arrive as one argument; its
            // trailing backslashes are doubled so that they don't escape the closing quote.
            var psi = new ProcessStartInfo(
                Install.LauncherPath,
                "--user-data-dir=\"" + Regex.Replace(t.DataDir, @"(\\+)$", "$1$1") + "\"")
            {
                UseShellExecute  = false,
                WorkingDirectory = Path.GetDirectoryName(Install.LauncherPath),
            };

            // In Shared mode the variable is removed so that a value inherited from DeskTwin's own
            // environment cannot reach the child.
            if (t.ModeValue == TwinMode.Isolated)
            {
                Directory.CreateDirectory(t.ConfigDir);
                psi.EnvironmentVariables["CLAUDE_CONFIG_DIR"] = t.ConfigDir;   // 写す
            }
            else
            {
                psi.EnvironmentVariables.Remove("CLAUDE_CONFIG_DIR");          // 開く: 変数を未設定にする
            }

            // The same arguments, working folder and environment are handed to the packaged path.
            if (Packaged.IsPackaged)
            {
                // パッケージ内から起こすと子にもパッケージの制限が掛かったままになるので、
                // パッケージの外で起動する。 → Packaged.StartOutside
                Packaged.StartOutside(Install.LauncherPath, psi.Arguments, psi.WorkingDirectory, psi.EnvironmentVariables);
            }
            else
            {
                // The started process is not kept. Delete reaches running instances later through
                // ProcessScanner.Stop and the data folder.
                Process.Start(psi)?.Dispose();
            }
        }

        public static void EnsureInstalledCopy()
        {
            if (Packaged.IsPackaged) return;   // Store 版は WindowsApps から動かす (場所を変える理由がない)
            try
            {
                // Nothing is copied when running from InstalledExe, or when the installed file has
                // the same version string and byte length. Otherwise it is overwritten, and any
                // failure leaves the app running from where it is.
                var self = Process.GetCurrentProcess().MainModule.FileName;
                if (Paths.Same(self, Paths.InstalledExe)) return;

                Directory.CreateDirectory(Paths.Home);
                var v = FileVersionInfo.GetVersionInfo(self).FileVersion;
                if (File.Exists(Paths.InstalledExe))
                {
                    var have = FileVersionInfo.GetVersionInfo(Paths.InstalledExe).FileVersion;
                    if (string.Equals(v, have) && new FileInfo(self).Length == new FileInfo(Paths.InstalledExe).Length)
                        return;
                }
                File.Copy(self, Paths.InstalledExe, overwrite: true);
            }
            catch { /* 失敗しても今の場所で続ける */ }
        }
    }
}
