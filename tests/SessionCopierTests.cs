/*
 * Tests SessionCopier on session files written under the temporary main data folder and twin
 * folders, at claude-code-sessions/org/account/local_*.json. List reads them across accounts,
 * CanShare decides whether two hosts may share, and Copy puts new ones into one account folder of
 * the target.
 */
using System;
using System.IO;
using System.Linq;
using DeskTwin.Core;
using Xunit;

namespace DeskTwin.Tests
{
    public class SessionCopierTests : TestHome
    {
        /// <summary>
        /// The account folder org1/acct1 under main-data, which TestHome sets as
        /// DESKTWIN_MAIN_DATA.
        /// </summary>
        string MainAccount() => Dir("main-data", "claude-code-sessions", "org1", "acct1");

        static void Write(string folder, string name, string json) => File.WriteAllText(Path.Combine(folder, name), json);

        [Fact]
        public void List_reads_the_sessions_of_each_account_newest_first()
        {
            var acct = MainAccount();
            // Of these five files only local_a and local_b are listed: local_c isn't JSON,
            // other.json lacks the local_ prefix and local_d sits one level above an account.
            Write(acct, "local_a.json", "{\"title\":\"Older\",\"cwd\":\"/work\",\"lastActivityAt\":100}");
            Write(acct, "local_b.json", "{\"title\":\" \",\"lastActivityAt\":300,\"isArchived\":true}");
            Write(acct, "local_c.json", "not json");
            Write(acct, "other.json", "{\"title\":\"Not a session\"}");
            Write(Dir("main-data", "claude-code-sessions", "org1"), "local_d.json", "{\"title\":\"Too high\"}");

            var list = SessionCopier.List(SessionCopier.MainHost());

            // Newest first by lastActivityAt, 300 before 100; a blank title falls back to the file
            // name without .json.
            Assert.Equal(new[] { "local_b", "Older" }, list.Select(i => i.Title));
            Assert.True(list[0].Archived);
            Assert.False(list[1].Archived);
            Assert.Equal("/work", list[1].Cwd);
            Assert.Equal(acct, list[1].AccountFolder);
        }

        [Fact]
        public void Sharing_needs_the_same_config_and_two_data_folders()
        {
            var main = SessionCopier.MainHost();
            var dir = Path.Combine(Paths.ProfilesRoot, "twin1");
            // A shared twin in its own folder can share with the main app; an isolated twin has
            // another config, and a shared twin on the main data folder isn't a second folder.
            Assert.True(SessionCopier.CanShare(main, SessionCopier.HostOf(new Twin { DataDir = dir, ModeValue = TwinMode.Shared })));
            Assert.False(SessionCopier.CanShare(main, SessionCopier.HostOf(new Twin { DataDir = dir })));
            Assert.False(SessionCopier.CanShare(main, SessionCopier.HostOf(new Twin { DataDir = Paths.MainDataDir, ModeValue = TwinMode.Shared })));
        }

        [Fact]
        public void Copy_adds_new_chats_never_overwrites_and_writes_only_into_the_targets_sessions()
        {
            var acct = MainAccount();
            Write(acct, "local_a.json", "{\"title\":\"A\"}");
            Write(acct, "local_b.json", "{\"title\":\"B\"}");
            var target = SessionCopier.HostOf(new Twin { DataDir = Path.Combine(Paths.ProfilesRoot, "twin1"), ModeValue = TwinMode.Shared });
            // The target's only account folder, so AccountFolders(target).Single() finds it.
            var targetAcct = Dir("home", "Profiles", "twin1", "claude-code-sessions", "org1", "acct2");
            Write(targetAcct, "local_b.json", "mine");
            var items = SessionCopier.List(SessionCopier.MainHost());

            var r = SessionCopier.Copy(items, target, SessionCopier.AccountFolders(target).Single());

            // local_a is new and copied; local_b already exists in the target and is skipped,
            // keeping its content.
            Assert.Equal(1, r.Copied);
            Assert.Equal(1, r.Skipped);
            Assert.Empty(r.Errors);
            Assert.Equal("{\"title\":\"A\"}", File.ReadAllText(Path.Combine(targetAcct, "local_a.json")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(targetAcct, "local_b.json")));
            // A folder outside the target's sessions is refused.
            var e = Assert.Throws<InvalidOperationException>(() => SessionCopier.Copy(items, target, Dir("elsewhere")));
            Assert.Equal("Bad target folder.", e.Message);
        }
    }
}
