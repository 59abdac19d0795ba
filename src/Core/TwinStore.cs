/*
 * Keeps the list of twin records and the app settings in JSON files, using JavaScriptSerializer.
 * TwinStore.Load turns any read or parse failure into an empty store. Save writes a temp file and
 * then swaps it in. NextNumber and NewId choose the first free number and id. Only plain
 * properties are stored, because the derived Twin properties are marked ScriptIgnore.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace DeskTwin.Core
{
    public class Twin
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        public string Color { get; set; } = "#C96442";
        public string Mode { get; set; } = "Isolated";
        public string DataDir { get; set; }
        /// <summary>true = an existing folder the user added; DeskTwin never deletes it.
        ///             false = created by DeskTwin.</summary>
        public bool Imported { get; set; }
        public string ShortcutPath { get; set; }
        public string IconPath { get; set; }
        public string Note { get; set; } = "";
        public long CreatedAt { get; set; }

        [ScriptIgnore]
        public TwinMode ModeValue
        {
            // Anything other than exactly "Shared" reads as Isolated, including null and "shared".
            get => Mode == "Shared" ? TwinMode.Shared : TwinMode.Isolated;
            set => Mode = value.ToString();
        }

        /// <summary>.claude folder this twin reads its config from.
        /// Shared: the main Claude's folder. Isolated: inside the twin's data folder.</summary>
        [ScriptIgnore]
        public string ConfigDir
        {
            get
            {
                if (ModeValue == TwinMode.Shared) return Paths.MainConfigDir;
                // Needs DataDir to be set; Path.Combine throws on null.
                return Path.Combine(DataDir, ".claude");
            }
        }
    }

    public class TwinStore
    {
        public List<Twin> Twins { get; set; } = new List<Twin>();
        public List<string> ExtraShortcuts { get; set; } = new List<string>();

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static TwinStore Load()
        {
            try
            {
                if (File.Exists(Paths.ConfigFile))
                    return Json.Deserialize<TwinStore>(File.ReadAllText(Paths.ConfigFile)) ?? new TwinStore();
            }
            catch { }
            return new TwinStore();
        }

        public void Save()
        {
            Directory.CreateDirectory(Paths.Home);
            // Writing to a temp file first means the config is swapped in whole. File.Replace
            // needs an existing target, which is why a first save uses Move instead.
            var tmp = Paths.ConfigFile + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(this));
            if (File.Exists(Paths.ConfigFile)) File.Replace(tmp, Paths.ConfigFile, null);
            else File.Move(tmp, Paths.ConfigFile);
        }

        public Twin Find(string id) => Twins.FirstOrDefault(t => t.Id == id);

        public int NextNumber()
        {
            // Returns the lowest unused number from 1. For example, the numbers {1, 2, 4} give 3.
            int n = 1;
            while (Twins.Any(t => t.Number == n)) n++;
            return n;
        }

        public string NewId()
        {
            // Also skips ids that already have a folder under ProfilesRoot. For example, if the
            // store holds twin1 and a folder twin2 exists, this returns twin3.
            int i = 1;
            while (Find("twin" + i) != null || Directory.Exists(Path.Combine(Paths.ProfilesRoot, "twin" + i))) i++;
            return "twin" + i;
        }
    }

    public class AppSettings
    {
        public string Lang { get; set; }

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(Paths.SettingsFile))
                    return Json.Deserialize<AppSettings>(File.ReadAllText(Paths.SettingsFile)) ?? new AppSettings();
            }
            catch { }
            return new AppSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Paths.Home);
            // Writes the file in place, without the temp-file swap that TwinStore uses.
            File.WriteAllText(Paths.SettingsFile, Json.Serialize(this));
        }
    }
}
