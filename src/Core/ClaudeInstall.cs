using System;
using System.IO;

namespace DeskTwin.Core
{
    /// <summary>Where the Claude desktop app is installed, and whether twins can be started from it.</summary>
    public class ClaudeInstall
    {
        public InstallKind Kind { get; private set; }
        /// <summary>claude.exe to start; null when nothing launchable was found.</summary>
        public string LauncherPath { get; private set; }
        public bool CanLaunch { get { return Kind == InstallKind.Squirrel || Kind == InstallKind.StoreAlias; } }

        /// <summary>
        /// The standard installer wins over the Store version when both are there; the Store
        /// package without its execution alias cannot be started with --user-data-dir.
        /// </summary>
        public static ClaudeInstall Detect()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var squirrel = Path.Combine(local, "AnthropicClaude", "claude.exe");
            if (File.Exists(squirrel)) return new ClaudeInstall { Kind = InstallKind.Squirrel, LauncherPath = squirrel };
            var alias = Path.Combine(local, "Microsoft", "WindowsApps", "claude.exe");
            if (File.Exists(alias)) return new ClaudeInstall { Kind = InstallKind.StoreAlias, LauncherPath = alias };
            var packages = Path.Combine(local, "Packages");
            if (Directory.Exists(packages) && Directory.GetDirectories(packages, "Claude_*").Length > 0)
                return new ClaudeInstall { Kind = InstallKind.StoreOnly };
            return new ClaudeInstall { Kind = InstallKind.None };
        }
    }
}
