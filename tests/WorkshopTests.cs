/*
 * Drives the --workshop option and the Workshop class with items and collections made by Stubs.
 * Most runs report Steam as not running, so items must come from Steam's cached copies. Runs are
 * judged by their exit code and printed text: 0 when a pack is made, 2 when nothing usable could
 * be downloaded. ParseIds and Lookup are also called directly. Lookup is checked for the order,
 * source and problem of each result, and for a clear error when the web API can't be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GModAddonShrinker.Tests
{
    /// <summary>Workshop links into a pack (--workshop), against the web API and Steam install stand-ins.</summary>
    public class WorkshopTests
    {
        [Fact]
        public void MakesAPackFromSteamsCachedCopiesWhenSteamIsNotRunning()
        {
            // Both items hold materials/shared.vmt, so two items with four files between them make
            // a pack counted as 3 files, with the shared one included once.
            var a = Stubs.Item("Alpha", "model", "lua/autorun/alpha.lua", "materials/shared.vmt");
            var b = Stubs.Item("Beta", "model", "lua/autorun/beta.lua", "materials/shared.vmt");
            Stubs.Cache(a); Stubs.Cache(b);
            var parent = Make.TempDir("packs");
            var zip = Path.Combine(parent, "pack.zip");
            // The two links are joined by a newline, which the --workshop text accepts as a
            // separator.
            Assert.Equal(0, Make.Run(out var text, Stubs.SteamNotRunning, "--workshop", Stubs.Link(a) + "\n" + Stubs.Link(b),
                "--pack-name", "My pack", "--pack-dir", parent, "--out", zip));
            Assert.Contains("Steam isn't running", text);
            Assert.Contains("download   " + a + "  Alpha", text);
            Assert.Contains("Made pack " + Path.Combine(parent, "My pack") + ": 2 items, 3 files", text);
            Assert.Contains("(1 shared files included once)", text);
            var json = File.ReadAllText(Path.Combine(parent, "My pack", "addon.json"));
            Assert.Contains("\"title\": \"My pack\"", json);
            Assert.True(File.Exists(Path.Combine(parent, "My pack", "lua", "autorun", "beta.lua")));
            Assert.True(File.Exists(zip));
        }

        [Fact]
        public void ACollectionBringsInItsMembers()
        {
            var a = Stubs.Item("First");
            var b = Stubs.Item("Second");
            Stubs.Cache(a); Stubs.Cache(b);
            // Members are listed b before a, and the downloads must follow that order rather than
            // the order the items were made.
            var c = Stubs.Collection("Set", b, a);
            var parent = Make.TempDir("packs");
            Assert.Equal(0, Make.Run(out var text, Stubs.SteamNotRunning, "--workshop", Stubs.Link(c), "--pack-dir", parent, "--plan-only"));
            Assert.True(text.IndexOf("download   " + b) < text.IndexOf("download   " + a) && text.IndexOf("download   " + b) >= 0);
            Assert.Contains(": 2 items", text);
        }

        [Fact]
        public void UnusableAndUncachedItemsAreLeftOut()
        {
            var save = Stubs.Item("A save", "save");
            var gone = Stubs.NewId();
            // A save-type item is refused as not an addon, and an id with no folder as not found.
            // With neither usable, the run exits with 2 and nothing is downloaded.
            Assert.Equal(2, Make.Run(out var text, Stubs.SteamNotRunning, "--workshop", save + " " + gone));
            Assert.Contains("can't use  " + save + "  not an addon", text);
            Assert.Contains("can't use  " + gone + "  not found on the Workshop", text);
            Assert.Contains("Nothing to download.", text);

            var uncached = Stubs.Item("Not cached");
            // This item exists but was never cached. With Steam not running it can't be fetched,
            // so it is left out and the run exits with 2.
            Assert.Equal(2, Make.Run(out text, Stubs.SteamNotRunning, "--workshop", uncached.ToString(), "--pack-dir", Make.TempDir("packs")));
            Assert.Contains("not available, left out", text);
            Assert.Contains("Nothing could be downloaded.", text);
        }

        [Fact]
        public void ParseIdsFindsLinksAndBareIdsOnce()
        {
            // Ids come from links and bare numbers in the order first seen, and the repeats of
            // 123456 and 42 are dropped. An id= parameter is found even after another parameter.
            Assert.Equal(new ulong[] { 123456, 42, 777 }, Workshop.ParseIds(
                "see https://steamcommunity.com/sharedfiles/filedetails/?id=123456 and 42,\n" +
                "steamcommunity.com/workshop/filedetails/?searchtext=&id=777 again 123456 https://steamcommunity.com/sharedfiles/filedetails/?id=42"));
            // A link to another site yields no id, and neither do digits inside a word such as v2.
            Assert.Empty(Workshop.ParseIds("no ids here, just v2 text and https://example.com/?id=5"));
        }

        [Fact]
        public void LookupAnswersEachIdAndFailsLoudly()
        {
            var a = Stubs.Item("Gun pack");
            var other = Stubs.Item("Other game");
            // An app_id.txt holding a different app id makes Lookup report the item as not
            // belonging to the game.
            File.WriteAllText(Path.Combine(Stubs.Workshop, other.ToString(), "app_id.txt"), "440");
            var coll = Stubs.Collection("Favourites", a, other);
            var gone = Stubs.NewId();
            // A collection expands in place into its members, in order. Each member keeps the
            // collection's id as SourceId and its title as Collection. An id that fails still gets
            // an entry, carrying a Problem instead of an exception.
            var items = Workshop.Lookup(new List<ulong> { a, coll, gone });
            Assert.Equal(new[] { a, a, other, gone }, items.Select(i => i.Id));
            Assert.Equal(new[] { a, coll, coll, gone }, items.Select(i => i.SourceId));
            Assert.Equal("Gun pack", items[0].Name);
            Assert.Null(items[0].Collection);
            Assert.Equal("Favourites", items[1].Collection);
            Assert.Equal(new FileInfo(Path.Combine(Stubs.Workshop, a.ToString(), "item.gma")).Length, items[0].Size);
            Assert.Equal(WorkshopUpload.ItemUrl(a), items[0].Url);
            Assert.Null(items[0].Problem);
            Assert.Equal("not a Garry's Mod item", items[2].Problem);
            Assert.StartsWith("not found", items[3].Problem);
            Assert.Equal("Workshop item " + gone, items[3].Name);

            var api = Environment.GetEnvironmentVariable("GCFORGE_STEAM_WEB_API");
            try
            {
                // When the web API address doesn't answer, Lookup must throw with a message for
                // the user, unlike a missing item, which only gets a Problem.
                Environment.SetEnvironmentVariable("GCFORGE_STEAM_WEB_API", "http://127.0.0.1:9");
                var ex = Assert.ThrowsAny<Exception>(() => Workshop.Lookup(new List<ulong> { a }));
                Assert.StartsWith("Couldn't reach the Steam Workshop", ex.Message);
            }
            finally { Environment.SetEnvironmentVariable("GCFORGE_STEAM_WEB_API", api); }
        }
    }
}
