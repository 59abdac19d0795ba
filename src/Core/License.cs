using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DeskTwin.Core
{
    /// <summary>What this PC knows of its licence without asking the server.</summary>
    public class LicenseState
    {
        public bool Valid;
        /// <summary>The last confirmation by the server is old enough to ask again.</summary>
        public bool NeedsOnline;
        public string Type;
        /// <summary>The end of the key, safe to show.</summary>
        public string KeyHint;
        /// <summary>Unix seconds until which the licence holds without reaching the server.</summary>
        public long Expires;
    }

    /// <summary>
    /// The licence key of this PC, kept in Paths.LicenseFile and confirmed by the licence server
    /// at ApiBase. The server answers each POST to /api/activate, /api/check and /api/deactivate
    /// (JSON {"key", "device"}) with {"ok": true, "type": ...} or {"ok": false, "error": code}.
    /// </summary>
    public static class License
    {
        // A confirmed licence is checked again after 3 days and holds offline for 14.
        const long RecheckAfter = 3 * 86400, OfflineGrace = 14 * 86400;

        /// <summary>DESKTWIN_API, when set, points the program at another licence server.</summary>
        public static string ApiBase { get { return (Environment.GetEnvironmentVariable("DESKTWIN_API") ?? "https://desktwin.app").TrimEnd('/'); } }

        public class Stored
        {
            public string Key { get; set; }
            public string Type { get; set; }
            /// <summary>Unix seconds of the server's last confirmation.</summary>
            public long Checked { get; set; }
        }

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>A missing or broken file, or one without a key, gives null.</summary>
        static Stored Load()
        {
            try
            {
                if (File.Exists(Paths.LicenseFile))
                {
                    var s = Json.Deserialize<Stored>(File.ReadAllText(Paths.LicenseFile));
                    if (s != null && !string.IsNullOrEmpty(s.Key)) return s;
                }
            }
            catch { }
            return null;
        }

        static void Save(Stored s)
        {
            s.Checked = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Directory.CreateDirectory(Paths.Home);
            File.WriteAllText(Paths.LicenseFile, Json.Serialize(s));
        }

        static void Forget()
        {
            try { if (File.Exists(Paths.LicenseFile)) File.Delete(Paths.LicenseFile); } catch { }
        }

        public static LicenseState Check()
        {
            var st = new LicenseState();
            var s = Load();
            if (s == null) return st;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            st.Expires = s.Checked + OfflineGrace;
            st.Valid = now < st.Expires;
            st.NeedsOnline = now - s.Checked > RecheckAfter;
            st.Type = s.Type;
            st.KeyHint = s.Key.Length > 4 ? s.Key.Substring(s.Key.Length - 4) : s.Key;
            return st;
        }

        /// <summary>Null on success, else the code that LicenseWindow shows as lic.err.&lt;code&gt;.</summary>
        public static async Task<string?> Activate(string key)
        {
            var s = new Stored { Key = (key ?? "").Trim() };
            var r = await Ask("activate", s, 15).ConfigureAwait(false);
            if (r != "ok") return r;
            Save(s);
            return null;
        }

        /// <summary>
        /// "ok", "network" or the server's error code. A refused licence is forgotten; on a
        /// network failure the stored one is kept.
        /// </summary>
        public static async Task<string> Refresh(int seconds)
        {
            var s = Load();
            if (s == null) return "invalid";
            var r = await Ask("check", s, seconds).ConfigureAwait(false);
            if (r == "ok") Save(s);
            else if (r == "invalid" || r == "expired" || r == "disabled" || r == "revoked") Forget();
            return r;
        }

        /// <summary>False when the server can't be reached; the licence then stays.</summary>
        public static async Task<bool> Deactivate()
        {
            var s = Load();
            if (s != null && await Ask("deactivate", s, 15).ConfigureAwait(false) == "network") return false;
            Forget();
            return true;
        }

        /// <summary>
        /// Sends the key and this PC's id; "ok" takes the licence type from the answer. Awaits
        /// don't return to the caller's thread, since App.LaunchTwin waits on the UI thread.
        /// </summary>
        static async Task<string> Ask(string action, Stored s, int seconds)
        {
            string text;
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(seconds) })
                {
                    var body = Json.Serialize(new Dictionary<string, object> { ["key"] = s.Key, ["device"] = DeviceId() });
                    var res = await http.PostAsync(ApiBase + "/api/" + action, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch { return "network"; }
            try
            {
                var d = Json.Deserialize<Dictionary<string, object>>(text);
                object v;
                if (d.TryGetValue("error", out v) && v != null) return v.ToString();
                if (!(d.TryGetValue("ok", out v) && true.Equals(v))) return "upstream";
                if (d.TryGetValue("type", out v) && v != null) s.Type = v.ToString();
                return "ok";
            }
            catch { return "upstream"; }
        }

        /// <summary>An id of this PC, so the server can count the PCs of a key.</summary>
        static string DeviceId()
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).Replace("-", "").ToLowerInvariant();
        }
    }
}
