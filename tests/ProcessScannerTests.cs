/*
 * Tests ProcessScanner on a hand-built list of ClaudeProc entries instead of real processes, and
 * Stop's refusal to touch the main data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DeskTwin.Core;
using Xunit;

namespace DeskTwin.Tests
{
    public class ProcessScannerTests : TestHome
    {
        [Fact]
        public void Running_status_comes_from_each_process_data_folder()
        {
            var twinDir = Path.Combine(Paths.ProfilesRoot, "twin1");
            var scan = new List<ClaudeProc>
            {
                new ClaudeProc { Pid = 10, ExePath = "/apps/claude.exe", CommandLine = "claude.exe --user-data-dir=\"" + twinDir + "\"", DataDir = Paths.Normalize(twinDir) },
                // Started from under DeskTwin's home, so not the main app.
                new ClaudeProc { Pid = 11, ExePath = Path.Combine(Paths.Home, "claude.exe"), CommandLine = "claude.exe" },
            };

            // Only pid 10 has this data folder; pid 11 has none.
            Assert.Equal(10, Assert.Single(ProcessScanner.For(twinDir, scan)).Pid);
            // Upper case and a trailing slash don't stop the match.
            Assert.True(ProcessScanner.IsRunning(twinDir.ToUpperInvariant() + "/", scan));
            Assert.False(ProcessScanner.IsRunning(Path.Combine(Paths.ProfilesRoot, "twin2"), scan));
            // Pid 10 belongs to a twin and pid 11 runs from under DeskTwin's home, so neither
            // counts as the main app.
            Assert.False(ProcessScanner.MainRunning(scan));

            // A launcher outside the home with no data folder is the main app.
            scan.Add(new ClaudeProc { Pid = 12, ExePath = "/apps/claude.exe", CommandLine = "claude.exe" });
            Assert.True(ProcessScanner.MainRunning(scan));
        }

        [Fact]
        public void Close_never_stops_the_main_app()
        {
            var e = Assert.Throws<InvalidOperationException>(() => ProcessScanner.Stop(Paths.MainDataDir));
            Assert.Equal("Refusing to stop the main Claude.", e.Message);
        }
    }
}
