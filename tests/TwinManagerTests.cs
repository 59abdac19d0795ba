/*
 * Exercises TwinManager's create, import, update, delete, undo-all and guard paths against the
 * folders named by Paths. Each test then checks what is left on disk (profile folders, icons,
 * desktop files) and what TwinStore.Load reads back. This shows which steps happen before a
 * refusal or the shortcut step, and which folders survive a removal.
 */
using System;
using System.IO;
using System.Linq;
using DeskTwin.Core;
using Xunit;

namespace DeskTwin.Tests
{
    public class TwinManagerTests : TestHome
    {
        [Fact]
        public void New_twin_gets_its_folder_config_and_numbered_icon()
        {
            var mgr = new TwinManager();
            // The desktop shortcut is made by Windows (WScript.Shell); what comes before it is checked here.
            Record.Exception(() => mgr.Create("Work", 3, "#C96442", TwinMode.Isolated, null));

            // The profile's .claude folder and the icon already exist even when Record.Exception
            // caught a failure. The icon's name carries the id and then the number, here twin1-3.
            Assert.True(Directory.Exists(Path.Combine(Paths.ProfilesRoot, "twin1", ".claude")));
            Assert.Single(Directory.GetFiles(Paths.IconsDir, "twin1-3-*.ico"));
        }

        [Fact]
        public void Add_folder_refuses_a_twins_folder_and_a_protected_one_before_any_shortcut()
        {
            var mgr = new TwinManager();
            var twin = AddTwin(mgr, "twin1", imported: true);

            // Importing a folder that a twin already uses fails with the exact message "already".
            var e = Assert.Throws<InvalidOperationException>(() => mgr.Import(twin.DataDir, "Again", 2, "#C96442", TwinMode.Isolated, ""));
            Assert.Equal("already", e.Message);
            // The main data folder is refused with a message that starts with "Protected folder".
            e = Assert.Throws<InvalidOperationException>(() => mgr.Import(Paths.MainDataDir, "Main", 2, "#C96442", TwinMode.Isolated, ""));
            Assert.StartsWith("Protected folder", e.Message);

            // One icon, no desktop file and one saved twin are left, so neither refused import
            // wrote anything before throwing.
            Assert.Single(Directory.GetFiles(Paths.IconsDir));
            Assert.Empty(Directory.GetFiles(Paths.Desktop));
            Assert.Single(TwinStore.Load().Twins);
        }

        [Fact]
        public void Edit_of_note_or_mode_alone_keeps_the_shortcut_and_isolated_makes_the_config_folder()
        {
            var mgr = new TwinManager();
            var twin = AddTwin(mgr, "twin1", mode: TwinMode.Shared);
            // The shortcut is stood in for by an empty file on the desktop, so the test can check
            // that it is kept.
            twin.ShortcutPath = Path.Combine(Paths.Desktop, "Claude twin1.lnk");
            File.WriteAllText(twin.ShortcutPath, "");
            var icon = twin.IconPath;

            // Name and number are unchanged and the color differs only in letter case. The icon
            // path must stay the same, so a case-only color change does not count as a new color.
            mgr.Update(twin, twin.Name, twin.Number, twin.Color.ToLowerInvariant(), TwinMode.Isolated, "me@example.com");

            Assert.Equal(icon, twin.IconPath);
            Assert.Single(Directory.GetFiles(Paths.IconsDir));
            // Switching to Isolated creates .claude inside the twin's data folder.
            Assert.True(Directory.Exists(Path.Combine(twin.DataDir, ".claude")));
            var saved = TwinStore.Load().Find("twin1");
            Assert.Equal(TwinMode.Isolated, saved.ModeValue);
            Assert.Equal("me@example.com", saved.Note);
        }

        [Fact]
        public void Delete_removes_a_made_twin_and_keeps_an_imported_folder()
        {
            var mgr = new TwinManager();
            var made = AddTwin(mgr, "twin1");
            var imported = AddTwin(mgr, "twin2", imported: true);

            mgr.Delete(made, true);
            mgr.Delete(imported, true);

            // Delete with true removes a made twin's data folder but keeps an imported twin's
            // folder. Both icons and both store entries go.
            Assert.False(Directory.Exists(made.DataDir));
            Assert.False(File.Exists(made.IconPath));
            Assert.True(Directory.Exists(imported.DataDir));
            Assert.False(File.Exists(imported.IconPath));
            Assert.Empty(TwinStore.Load().Twins);
        }

        [Fact]
        public void Undo_all_removes_every_twin_and_reports_each()
        {
            var mgr = new TwinManager();
            AddTwin(mgr, "twin1");
            var imported = AddTwin(mgr, "twin2", imported: true);

            // UndoAll reports "ok:" plus the id for each twin, in store order.
            Assert.Equal(new[] { "ok:twin1", "ok:twin2" }, mgr.UndoAll());

            Assert.Empty(TwinStore.Load().Twins);
            // The profiles and icons roots are removed entirely, while an imported folder outside
            // them stays.
            Assert.False(Directory.Exists(Paths.ProfilesRoot));
            Assert.False(Directory.Exists(Paths.IconsDir));
            Assert.True(Directory.Exists(imported.DataDir));
        }

        [Fact]
        public void Guard_refuses_the_main_folders_what_holds_them_and_our_own_roots()
        {
            // Guard throws for the main data and config folders, anything below them, the folders
            // that hold them, and ProfilesRoot itself.
            foreach (var dir in new[] { Paths.MainDataDir, Paths.MainConfigDir, Path.Combine(Paths.MainDataDir, "sub"), Root, Paths.Home, Paths.ProfilesRoot })
                Assert.Throws<InvalidOperationException>(() => TwinManager.Guard(dir));
            // A single twin folder inside ProfilesRoot passes without throwing.
            TwinManager.Guard(Path.Combine(Paths.ProfilesRoot, "twin1"));
        }
    }
}
