/*
 * Reads and copies session records between the main Claude install and its twins. A SessionHost
 * names one install's folders; List walks its sessions root two folder levels down to account
 * folders and parses each local_*.json there into a SessionItem, newest first. Copy puts chosen
 * files into one account folder of another host, skipping names already present and collecting
 * per-file errors instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace DeskTwin.Core
{
    public class SessionHost
    {
        public string Label;       // "Main" or twin name
        public string DataDir;
        public string ConfigDir;
        public bool IsMain;
        public Twin Twin;          // null for main
        /// <summary>
        /// Sessions sit two folder levels below this root, an organisation folder and then an
        /// account folder.
        /// </summary>
        public string SessionsRoot { get { return Path.Combine(DataDir, "claude-code-sessions"); } }
    }

    public class SessionItem
    {
        public string File;
        public string Title;
        public string Cwd;
        public string CliSessionId;
        public long LastActivity;
        public string AccountFolder;
        public bool Archived;
        public override string ToString() { return Title; }
    }

    public static class SessionCopier
    {
        public static SessionHost MainHost()
        {
            return new SessionHost { Label = "Main", DataDir = Paths.MainDataDir, ConfigDir = Paths.MainConfigDir, IsMain = true };
        }

        public static SessionHost HostOf(Twin t)
        {
            return new SessionHost { Label = t.Name, DataDir = t.DataDir, ConfigDir = t.ConfigDir, Twin = t };
        }

        // Sessions only appear when both share the same account (config dir).
        public static bool CanShare(SessionHost a, SessionHost b)
        {
            // Equal data dirs mean the same install, so a host never counts as shareable with
            // itself.
            return Paths.Same(a.ConfigDir, b.ConfigDir) && !Paths.Same(a.DataDir, b.DataDir);
        }

        public static List<string> AccountFolders(SessionHost h)
        {
            var list = new List<string>();
            // A missing sessions root yields an empty list, not an error.
            if (!Directory.Exists(h.SessionsRoot)) return list;
            foreach (var org in Directory.GetDirectories(h.SessionsRoot))
            foreach (var acct in Directory.GetDirectories(org)) list.Add(acct);
            return list;
        }

        public static List<SessionItem> List(SessionHost h)
        {
            var items = new List<SessionItem>();
            foreach (var acct in AccountFolders(h))
            foreach (var f in Directory.GetFiles(acct, "local_*.json"))
            {
                // A file that cannot be read or parsed is skipped silently.
                try
                {
                    var d = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
                    // S gives "" for a missing or null key; L gives 0 when the value does not
                    // parse, so such sessions sort last.
                    string S(string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
                    long L(string k) { long n; long.TryParse(S(k), out n); return n; }
                    // A JSON true deserializes to a bool whose ToString is True, which the
                    // archived check compares against.
                    items.Add(new SessionItem {
                        File = f, Title = string.IsNullOrWhiteSpace(S("title")) ? Path.GetFileNameWithoutExtension(f) : S("title"),
                        Cwd = S("cwd"), CliSessionId = S("cliSessionId"), LastActivity = L("lastActivityAt"),
                        AccountFolder = acct, Archived = S("isArchived").Equals("True", StringComparison.OrdinalIgnoreCase)
                    });
                }
                catch { }
            }
            return items.OrderByDescending(i => i.LastActivity).ToList();
        }

        /// <summary>
        /// Raised to the maximum so large session files pass the serializer's default length limit.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public class Result { public int Copied; public int Skipped; public List<string> Errors = new List<string>(); }

        public static Result Copy(IEnumerable<SessionItem> items, SessionHost target, string targetAccountFolder)
        {
            if (!target.IsMain) TwinManager.Guard(target.DataDir);
            // This check and the Guard call both run before any file is touched, so a failure
            // copies nothing.
            if (!Paths.IsInside(targetAccountFolder, target.SessionsRoot)) throw new InvalidOperationException("Bad target folder.");
            var r = new Result();
            foreach (var it in items)
            {
                try
                {
                    string dest = Path.Combine(targetAccountFolder, Path.GetFileName(it.File));
                    // File.Copy also refuses to overwrite, so a file appearing between this check
                    // and the copy ends up in Errors.
                    if (File.Exists(dest)) { r.Skipped++; continue; }   // never clobber
                    File.Copy(it.File, dest, false);                    // copy whole sidecar verbatim
                    r.Copied++;
                }
                catch (Exception e) { r.Errors.Add(it.Title + ": " + e.Message); }
            }
            return r;
        }
    }
}
