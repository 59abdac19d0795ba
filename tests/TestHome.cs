using System;
using System.IO;
using System.Threading;
using DeskTwin.Core;
using Xunit;

// The tests set process environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskTwin.Tests
{
    /// <summary>
    /// The base of each test class: points Paths and LocalApplicationData (XDG_DATA_HOME under Mono) at a
    /// fresh folder for each test.
    /// </summary>
    public abstract class TestHome : IDisposable
    {
        static readonly string[] Vars = { "DESKTWIN_HOME", "DESKTWIN_DESKTOP", "DESKTWIN_MAIN_DATA", "DESKTWIN_MAIN_CONFIG", "XDG_DATA_HOME", "DESKTWIN_API", "CLAUDE_CONFIG_DIR" };
        readonly string[] _saved = Array.ConvertAll(Vars, Environment.GetEnvironmentVariable);
        public readonly string Root = Path.Combine(Path.GetTempPath(), "desktwin-" + Guid.NewGuid().ToString("N"));

        protected TestHome()
        {
            Environment.SetEnvironmentVariable("DESKTWIN_HOME", Dir("home"));
            Environment.SetEnvironmentVariable("DESKTWIN_DESKTOP", Dir("desktop"));
            Environment.SetEnvironmentVariable("DESKTWIN_MAIN_DATA", Dir("main-data"));
            Environment.SetEnvironmentVariable("DESKTWIN_MAIN_CONFIG", Dir("main-config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir("local"));
        }

        /// <summary>A folder under Root, made when missing.</summary>
        public string Dir(params string[] parts)
        {
            var d = Path.Combine(Root, Path.Combine(parts));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A file of the repository's stubs/ folder.</summary>
        public static string Stub(string path)
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs"))) return Path.Combine(d.FullName, "stubs", path);
            throw new DirectoryNotFoundException("stubs");
        }

        /// <summary>A file that another process writes, once it is there.</summary>
        public static string WaitRead(string file)
        {
            for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
            return File.ReadAllText(file);
        }

        /// <summary>A twin record as TwinManager.Create leaves it, short of the Windows shortcut.</summary>
        public Twin AddTwin(TwinManager mgr, string id, bool imported = false, TwinMode mode = TwinMode.Isolated)
        {
            var t = new Twin
            {
                Id = id, Name = id, Number = mgr.Store.NextNumber(), ModeValue = mode, Imported = imported,
                DataDir = imported ? Dir("mine", id) : Dir("home", "Profiles", id),
                IconPath = Path.Combine(Dir("home", "Icons"), id + ".ico"),
            };
            File.WriteAllText(t.IconPath, "");
            mgr.Store.Twins.Add(t);
            mgr.Store.Save();
            return t;
        }

        public void Dispose()
        {
            for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], _saved[i]);
            L.I.Set("en");
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
