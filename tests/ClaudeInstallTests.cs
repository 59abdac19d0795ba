/*
 * Tests ClaudeInstall.Detect and TwinManager.Launch against files laid out under the temporary
 * LocalApplicationData that TestHome sets up. The theory builds one layout per install kind; the
 * facts copy a stub launcher into the standard installer's place and read back what it records in
 * each twin's data folder.
 */
using System;
using System.IO;
using DeskTwin.Core;
using Xunit;

namespace DeskTwin.Tests
{
    public class ClaudeInstallTests : TestHome
    {
        /// <summary>Each entry of the layout is a file under LocalApplicationData, or a folder when it ends in "/".</summary>
        [Theory]
        [InlineData(InstallKind.None)]
        [InlineData(InstallKind.StoreOnly, "Packages/Claude_pzs8sxrjxfjjc/")]
        [InlineData(InstallKind.StoreAlias, "Packages/Claude_pzs8sxrjxfjjc/", "Microsoft/WindowsApps/claude.exe")]
        [InlineData(InstallKind.Squirrel, "Microsoft/WindowsApps/claude.exe", "AnthropicClaude/claude.exe")]
        public void Detect_tells_the_kind_of_install(InstallKind kind, params string[] layout)
        {
            // Ends as the last file written, which each layout makes the one Detect should pick,
            // and stays null for None and StoreOnly.
            string launcher = null;
            foreach (var entry in layout)
            {
                var path = Path.Combine(Root, "local", entry);
                // For a folder entry the path ends in a slash, so GetDirectoryName yields the
                // entry itself and the package folder gets created.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (!entry.EndsWith("/")) File.WriteAllText(launcher = path, "");
            }

            var install = ClaudeInstall.Detect();
            Assert.Equal(kind, install.Kind);
            Assert.Equal(kind == InstallKind.Squirrel || kind == InstallKind.StoreAlias, install.CanLaunch);
            Assert.Equal(install.CanLaunch ? launcher : null, install.LauncherPath);
        }

        [Fact]
        public void Open_starts_claude_with_the_twins_folder_and_only_an_isolated_twin_gets_its_config()
        {
            var claude = Path.Combine(Dir("local", "AnthropicClaude"), "claude.exe");
            File.Copy(Stub("claude/claude.exe"), claude);
            // Set in this process, so the expectations show that only an isolated twin's launch
            // reports a CLAUDE_CONFIG_DIR, and that it is the twin's own.
            Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", Dir("inherited"));
            var mgr = new TwinManager();
            var isolated = new Twin { Id = "twin1", DataDir = Path.Combine(Root, "my twin") };
            var shared = new Twin { Id = "twin2", DataDir = Path.Combine(Root, "shared twin"), ModeValue = TwinMode.Shared };
            // An imported folder given with a trailing backslash (on Linux, the backslash is part of the name).
            var imported = new Twin { Id = "twin3", DataDir = Path.Combine(Root, "imported") + "\\", Imported = true, ModeValue = TwinMode.Shared };

            mgr.Launch(isolated);
            mgr.Launch(shared);
            mgr.Launch(imported);

            // WaitRead polls for up to about ten seconds while the stub writes its output.
            var started = WaitRead(Path.Combine(isolated.DataDir, "launch.txt"));
            Assert.Equal("args=--user-data-dir=" + isolated.DataDir + "\nCLAUDE_CONFIG_DIR=" + Path.Combine(isolated.DataDir, ".claude") + "\n", started);
            Assert.True(Directory.Exists(isolated.ConfigDir));
            started = WaitRead(Path.Combine(shared.DataDir, "launch.txt"));
            Assert.Equal("args=--user-data-dir=" + shared.DataDir + "\n", started);
            // The trailing backslash is kept in the argument as given.
            Assert.Equal("args=--user-data-dir=" + imported.DataDir + "\n", WaitRead(Path.Combine(imported.DataDir, "launch.txt")));
        }

        [Fact]
        public void Open_is_refused_without_an_install()
        {
            var twin = new Twin { Id = "twin1", DataDir = Path.Combine(Root, "twin1") };
            var e = Assert.Throws<InvalidOperationException>(() => new TwinManager().Launch(twin));
            Assert.Equal("claude-not-found", e.Message);
            // The refusal comes before the twin's data folder is made.
            Assert.False(Directory.Exists(twin.DataDir));
        }
    }
}
