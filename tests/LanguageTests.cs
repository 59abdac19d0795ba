/*
 * Tests the L translator: switching language, fallbacks, Arabic counting forms for chats, and
 * keeping the choice in AppSettings; TestHome's Dispose sets English back after each test.
 */
using System;
using DeskTwin.Core;
using Xunit;

namespace DeskTwin.Tests
{
    public class LanguageTests : TestHome
    {
        [Fact]
        public void Switch_to_Arabic_and_back_as_the_language_button_does()
        {
            L.I.Set("ar");
            Assert.True(L.I.IsArabic);
            Assert.Equal("افتح", L.T("btn.open"));
            Assert.Equal("في نسخة ثانية مستعملة الرقم 4.", L.F("err.numberTaken", 4));
            // An unknown key comes back as itself.
            Assert.Equal("no.such.key", L.T("no.such.key"));

            L.I.Set("fr");
            // An unsupported language falls back to English.
            Assert.Equal("en", L.I.Lang);
            Assert.Equal("Open", L.T("btn.open"));
        }

        [Fact]
        public void Chats_are_counted_in_both_languages()
        {
            Assert.Equal("1 chat", L.Chats(1));
            Assert.Equal("2 chats", L.Chats(2));
            L.I.Set("ar");
            Assert.Equal("محادثة وحدة", L.Chats(1));
            Assert.Equal("محادثتين", L.Chats(2));
            // Arabic has its own forms for one and two chats, one plural for 3 to 10 and another
            // from 11.
            Assert.Equal("3 محادثات", L.Chats(3));
            Assert.Equal("10 محادثات", L.Chats(10));
            Assert.Equal("11 محادثة", L.Chats(11));
        }

        [Fact]
        public void The_chosen_language_is_kept_for_the_next_start()
        {
            L.I.Set("ar");
            var s = AppSettings.Load();
            s.Lang = L.I.Lang;
            s.Save();
            L.I.Set("en");

            // Stands for the next start: the saved language, or L.Default() when none is stored.
            L.I.Set(AppSettings.Load().Lang ?? L.Default());
            Assert.True(L.I.IsArabic);
        }
    }
}
