/*
 * Finds running claude.exe processes through WMI and works out which data folder each belongs to,
 * from its --user-data-dir argument or from where its executable lives. Callers can take one Scan
 * and pass it to For, IsRunning or MainRunning to avoid repeated queries, while Stop rescans each
 * round.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace DeskTwin.Core
{
    public class ClaudeProc
    {
        public int Pid;
        public string ExePath;
        public string CommandLine;
        public string DataDir;     // normalized; null when not given on the command line
    }

    public static class ProcessScanner
    {
        /// <summary>
        /// Group 1 captures a quoted value, group 2 an unquoted one up to whitespace;
        /// --user-data-dir="C:\My Dir" yields C:\My Dir.
        /// </summary>
        static readonly Regex UserDataDir = new Regex(@"--user-data-dir=(?:""([^""]+)""|(\S+))", RegexOptions.IgnoreCase);

        public static List<ClaudeProc> Scan()
        {
            var list = new List<ClaudeProc>();
            // A WMI failure ends the scan quietly, returning whatever processes were collected
            // before it.
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process WHERE Name = 'claude.exe'"))
                using (var results = s.Get())
                foreach (ManagementObject o in results)
                using (o)
                {
                    var p = new ClaudeProc {
                        Pid = Convert.ToInt32(o["ProcessId"]),
                        ExePath = o["ExecutablePath"] as string ?? "",
                        CommandLine = o["CommandLine"] as string ?? ""
                    };
                    var m = UserDataDir.Match(p.CommandLine);
                    if (m.Success) p.DataDir = Paths.Normalize(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                    list.Add(p);
                }
            }
            catch { }
            return list;
        }

        public static List<ClaudeProc> For(string dataDir, List<ClaudeProc> scan = null)
        {
            scan = scan ?? Scan();
            string dir = Paths.Normalize(dataDir);
            // A process matches when its parsed data dir equals the folder or its executable sits
            // inside that folder.
            return scan.Where(p => p.DataDir == dir || Paths.IsInside(p.ExePath, dir)).ToList();
        }

        public static bool IsRunning(string dataDir, List<ClaudeProc> scan = null) { return For(dataDir, scan).Count > 0; }

        public static bool MainRunning(List<ClaudeProc> scan)
        {
            string main = Paths.Normalize(Paths.MainDataDir);
            // A process without a parsed data dir counts as main only if its command line never
            // mentions --user-data-dir and its executable is outside Home; scan must not be null
            // here.
            return scan.Any(p => p.DataDir == main || (p.DataDir == null && !p.CommandLine.Contains("--user-data-dir") && !Paths.IsInside(p.ExePath, Paths.Home)));
        }

        public static int Stop(string dataDir)
        {
            if (Paths.Same(dataDir, Paths.MainDataDir)) throw new InvalidOperationException("Refusing to stop the main Claude.");
            int stopped = 0;
            // Up to three rounds of rescan, kill and a 700 ms pause, ending early once nothing
            // matches. The count is of Kill calls that did not throw, so a process surviving a
            // round may be counted twice.
            for (int i = 0; i < 3; i++)
            {
                var live = For(dataDir);
                if (live.Count == 0) break;
                foreach (var p in live) { try { using (var pr = Process.GetProcessById(p.Pid)) { pr.Kill(); stopped++; } } catch { } }
                Thread.Sleep(700);
            }
            return stopped;
        }
    }
}
