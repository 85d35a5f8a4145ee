/*
 * Builds Workshop items and collections as files in the folder named by GCFORGE_WORKSHOP, and
 * copies them into the Steam install named by GCFORGE_STEAM_ROOT, for the tests to run the program
 * against. Every helper goes through these two paths, so Need fails the calling test with a hint
 * when a variable is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GModAddonShrinker.Tests
{
    /// <summary>The Workshop folder and Steam install of the stand-ins that stubs/run.sh starts.</summary>
    static class Stubs
    {
        static readonly Random random = new Random();

        public static string Workshop { get { return Need("GCFORGE_WORKSHOP"); } }
        public static string SteamRoot { get { return Need("GCFORGE_STEAM_ROOT"); } }

        static string Need(string name)
        {
            var v = Environment.GetEnvironmentVariable(name);
            Assert.False(string.IsNullOrEmpty(v), name + " isn't set: run the tests through stubs/run.sh, as the README says.");
            return v;
        }

        /// <summary>
        /// Random isn't thread-safe, hence the lock. Next(1, int.MaxValue) gives 1 to
        /// int.MaxValue-1, so ids start at 2000000001. NewId alone makes an id with no folder,
        /// which tests use as a missing item.
        /// </summary>
        public static ulong NewId() { lock (random) return 2000000000UL + (ulong)random.Next(1, int.MaxValue); }

        /// <summary>A Workshop item: its .gma in the Workshop folder, holding the given files.</summary>
        public static ulong Item(string title, string type = "model", params string[] files)
        {
            var id = NewId();
            var dir = Path.Combine(Workshop, id.ToString());
            Directory.CreateDirectory(dir);
            // With no files given, the item gets a single Lua file named after its id, for example
            // lua/autorun/2000000123.lua. Each file holds a one-line comment giving its own path.
            var entries = (files.Length > 0 ? files : new[] { "lua/autorun/" + id + ".lua" })
                .Select(f => new KeyValuePair<string, Func<byte[]>>(f, () => Encoding.UTF8.GetBytes("-- " + f + "\n"))).ToList();
            GmaWriter.Write(Path.Combine(dir, "item.gma"), title, GmaWriter.InfoJson("about " + title, type, new List<string> { "fun" }), entries, null);
            return id;
        }

        public static ulong Collection(string title, params ulong[] members)
        {
            var id = NewId();
            var dir = Path.Combine(Workshop, id.ToString());
            Directory.CreateDirectory(dir);
            // The title is pasted into the JSON unescaped, so it must not contain quotes. Members
            // keep the order they are passed in, which ACollectionBringsInItsMembers relies on.
            File.WriteAllText(Path.Combine(dir, "collection.json"), "{\"title\": \"" + title + "\", \"children\": [" + string.Join(", ", members) + "]}");
            return id;
        }

        /// <summary>Puts an item's .gma where Steam keeps its downloads, as if Steam had it already.</summary>
        public static void Cache(ulong id)
        {
            var dir = Path.Combine(SteamRoot, "steamapps", "workshop", "content", "4000", id.ToString());
            Directory.CreateDirectory(dir);
            // The copy is saved as the id plus .gma, not as item.gma. Overwrite is on, so caching
            // the same id twice succeeds.
            File.Copy(Path.Combine(Workshop, id.ToString(), "item.gma"), Path.Combine(dir, id + ".gma"), true);
        }

        public static string Link(ulong id) { return "https://steamcommunity.com/sharedfiles/filedetails/?id=" + id; }

        /// <summary>
        /// Passed to Make.Run as extra environment, so that the program behaves as if Steam were
        /// not running.
        /// </summary>
        public static readonly Dictionary<string, string> SteamNotRunning = new Dictionary<string, string> { { "GCFORGE_STEAM_RUNNING", "0" } };
    }
}
