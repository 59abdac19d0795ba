/*
 * Checks that TwinStore keeps twins in Paths.ConfigFile, survives a corrupt file, and picks the
 * lowest free number and id.
 */
using System;
using System.IO;
using System.Linq;
using DeskTwin.Core;
using Xunit;

namespace DeskTwin.Tests
{
    public class TwinStoreTests : TestHome
    {
        [Fact]
        public void Twins_and_their_mode_are_kept_in_twins_json()
        {
            var store = TwinStore.Load();
            store.Twins.Add(new Twin { Id = "twin1", Name = "Work", Number = 2, ModeValue = TwinMode.Shared });
            // Save writes the whole list each time, so the second save keeps Work and adds Home in
            // order.
            store.Save();
            store.Twins.Add(new Twin { Id = "twin2", Name = "Home", Number = 5 });
            store.Save();

            var back = TwinStore.Load();
            Assert.Equal(new[] { "Work", "Home" }, back.Twins.Select(t => t.Name));
            Assert.Equal(TwinMode.Shared, back.Find("twin1").ModeValue);
            // twin2 was saved without a mode and loads as Isolated.
            Assert.Equal(TwinMode.Isolated, back.Find("twin2").ModeValue);
            Assert.Equal(5, back.Find("twin2").Number);
        }

        [Fact]
        public void A_broken_twins_json_loads_as_an_empty_list()
        {
            // The JSON is cut off mid-object, and Load yields an empty list instead of throwing.
            File.WriteAllText(Paths.ConfigFile, "{\"Twins\": [ {");
            Assert.Empty(TwinStore.Load().Twins);
        }

        [Fact]
        public void New_numbers_and_ids_take_the_lowest_free_one()
        {
            var store = new TwinStore();
            foreach (var n in new[] { 1, 2, 4 }) store.Twins.Add(new Twin { Id = "twin" + n, Number = n });
            // Numbers 1, 2 and 4 are taken, so the gap 3 is returned.
            Assert.Equal(3, store.NextNumber());

            // twin3 is not in the list, but its folder was left in Profiles.
            Dir("home", "Profiles", "twin3");
            // twin1, twin2 and twin4 are in the list and twin3's folder exists on disk, so NewId
            // skips all four and gives twin5.
            Assert.Equal("twin5", store.NewId());
        }
    }
}
