/*
 * Runs the program and the Steam-facing classes end to end against the Workshop folder and Steam
 * install named in Stubs, then checks the files they leave behind. Downloads are compared byte for
 * byte with the Workshop's .gma. Uploads are checked by reading the uploaded .gma back through
 * GmaFile and reading the item.json beside it. The status line is checked by polling
 * rich_presence.txt. ReadGma is the shared helper that turns a .gma into its header plus a map
 * from entry name to text. GmaWriter is also checked on its own, for which paths it admits and
 * whether what it writes reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace GModAddonShrinker.Tests
{
    /// <summary>Downloads, uploads and the status line through SteamSession, against the Steam client stand-in.</summary>
    public class SteamTests
    {
        [Fact]
        public void WorkshopItemsDownloadThroughARunningSteam()
        {
            // No SteamNotRunning variables are passed, so the run takes the running-Steam path.
            // The test expects no "Steam:" message, and expects the .gma to land in Steam's
            // content folder under the item's id.
            var id = Stubs.Item("Downloaded", "model", "lua/autorun/dl.lua");
            var parent = Make.TempDir("packs");
            Assert.Equal(0, Make.Run(out var text, "--workshop", Stubs.Link(id), "--pack-dir", parent, "--plan-only"));
            Assert.DoesNotContain("Steam:", text);
            Assert.Contains("Made pack", text);
            var got = Path.Combine(Stubs.SteamRoot, "steamapps", "workshop", "content", "4000", id.ToString(), "item.gma");
            Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs.Workshop, id.ToString(), "item.gma")), File.ReadAllBytes(got));
        }

        /// <summary>
        /// Opens the .gma once and reads every entry through that same stream, since ReadEntry
        /// takes the open stream. The map is keyed by entry name, so ToDictionary throws if two
        /// entries share a name.
        /// </summary>
        static GmaFile ReadGma(string path, out Dictionary<string, string> files)
        {
            using (var s = File.OpenRead(path))
            {
                var g = GmaFile.Read(s);
                files = g.Entries.ToDictionary(e => e.Name, e => Encoding.UTF8.GetString(g.ReadEntry(s, e)));
                return g;
            }
        }

        [Fact]
        public void UploadsANewItemThenAnUpdateAndListsTheAccountsItems()
        {
            var addon = Addon.Scan(Make.PlayerAddon("upload_me"), null);
            Planner.Plan(addon, new Options());
            var folder = Make.TempDir("gma");
            var gma = Path.Combine(folder, "Upload me.gma");
            var built = Builder.BuildGma(addon, gma, "Upload me", GmaWriter.InfoJson("Shrunk", "model", new List<string> { "fun" }));
            // The picture is written one level above the content folder, so that folder holds only
            // the built .gma.
            var picture = Path.Combine(folder, "..", "picture.jpg");
            File.WriteAllBytes(picture, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });

            UploadResult made;
            using (var steam = WorkshopUpload.Open())
                made = steam.Upload(new UploadRequest { Title = "Upload me", Description = "Shrunk\r\nto fit", ContentFolder = folder, PreviewFile = picture,
                    Tags = new List<string> { "Fun" }, Visibility = WorkshopVisibility.Unlisted }, null, CancellationToken.None);
            // An upload without UpdateId creates a new item. What it wrote is then read back from
            // the Workshop folder under the returned id.
            Assert.True(made.Created);
            var item = Path.Combine(Stubs.Workshop, made.Id.ToString());
            var g = ReadGma(Path.Combine(item, "Upload me.gma"), out var files);
            Assert.Equal("Upload me", g.Title);
            Assert.Equal("model", g.Type);
            Assert.Equal(built.FileCount, files.Count);
            Assert.Contains("lua/autorun/hero.lua", files.Keys);
            // Every file Builder counted must reach the .gma, while Thumbs.db and addon.json must
            // not; GmaWriter.Allowed below rejects addon.json as well.
            Assert.DoesNotContain("Thumbs.db", files.Keys);
            Assert.DoesNotContain("addon.json", files.Keys);
            var meta = File.ReadAllText(Path.Combine(item, "item.json"));
            Assert.Contains("\"title\": \"Upload me\"", meta);
            Assert.Contains("\"visibility\": 3", meta);
            // The tags begin with Addon and the capitalised addon type, ahead of the user's Fun
            // tag. Unlisted visibility is expected to be stored as the number 3.
            Assert.Contains("\"tags\": [\"Addon\", \"Model\", \"Fun\"]", meta);
            Assert.True(File.Exists(Path.Combine(item, "preview.jpg")));
            Assert.Equal(0, Make.Run(out var text, "--workshop", Stubs.Link(made.Id), "--pack-name", "v1", "--pack-dir", Make.TempDir("packs"), "--plan-only"));

            // Deleting the first .gma and writing v2.gma leaves the content folder with a single,
            // different file, so the update can be told apart from the first upload.
            File.Delete(gma);
            GmaWriter.Write(Path.Combine(folder, "v2.gma"), "Upload me", "{}",
                new List<KeyValuePair<string, Func<byte[]>>> { new KeyValuePair<string, Func<byte[]>>("lua/autorun/v2.lua", () => Encoding.UTF8.GetBytes("v2")) }, null);
            using (var steam = WorkshopUpload.Open())
            {
                // UpdateId is set while Title, Description and visibility are left unset. MyItems
                // and item.json below show that the item keeps the values from the first upload.
                var updated = steam.Upload(new UploadRequest { UpdateId = made.Id, ContentFolder = folder, ChangeNote = "v2" }, null, CancellationToken.None);
                Assert.False(updated.Created);
                Assert.Equal(made.Id, updated.Id);
                var mine = steam.MyItems().Single(i => i.Id == made.Id);
                Assert.Equal("Upload me", mine.Title);
                Assert.Equal(WorkshopVisibility.Unlisted, mine.Visibility);
                Assert.True(DateTime.Now - mine.Updated < TimeSpan.FromMinutes(5));
            }
            // The update replaces the item's files: the old .gma is gone rather than sitting next
            // to v2.gma.
            Assert.False(File.Exists(Path.Combine(item, "Upload me.gma")));
            ReadGma(Path.Combine(item, "v2.gma"), out files);
            Assert.Equal(new[] { "lua/autorun/v2.lua" }, files.Keys);
            Assert.Contains("\"description\": \"Shrunk\\u000d\\nto fit\"", File.ReadAllText(Path.Combine(item, "item.json")));

            // Made again from its link, the pack holds the update alone.
            var parent = Make.TempDir("packs");
            Assert.Equal(0, Make.Run(out text, "--workshop", Stubs.Link(made.Id), "--pack-name", "v2", "--pack-dir", parent, "--plan-only"));
            Assert.True(File.Exists(Path.Combine(parent, "v2", "lua", "autorun", "v2.lua")), text);
            Assert.False(File.Exists(Path.Combine(parent, "v2", "lua", "autorun", "hero.lua")));
        }

        [Fact]
        public void SteamStatusSetsAndClearsTheStatusLine()
        {
            var file = Path.Combine(Stubs.SteamRoot, "rich_presence.txt");
            SteamStatus.Start();
            // The file is polled up to 100 times at 50 ms, about five seconds, until it holds
            // generic=, before its contents are checked.
            for (int i = 0; i < 100 && !(File.Exists(file) && File.ReadAllText(file).Contains("generic=")); i++) Thread.Sleep(50);
            Assert.Contains("steam_display=#Status_Generic", File.ReadAllText(file));
            SteamStatus.Stop();
            // Stop empties the file rather than deleting it.
            Assert.Equal("", File.ReadAllText(file));
        }

        [Fact]
        public void GmaWriterAllowsWhatGModAllowsAndWritesWhatGmaFileReads()
        {
            Assert.True(GmaWriter.Allowed("models/player/a.mdl"));
            Assert.True(GmaWriter.Allowed("materials/models/a/b.vtf"));
            Assert.True(GmaWriter.Allowed("lua/autorun/x.lua"));
            Assert.True(GmaWriter.Allowed("sound/a/b.wav"));
            // A path passes only when both its folder and its extension are allowed. A top-level
            // addon.json, a source folder, a .txt under lua and a .dll under models are all
            // refused.
            Assert.False(GmaWriter.Allowed("addon.json"));
            Assert.False(GmaWriter.Allowed("source/hero.psd"));
            Assert.False(GmaWriter.Allowed("lua/autorun/x.txt"));
            Assert.False(GmaWriter.Allowed("models/a.dll"));

            var path = Path.Combine(Make.TempDir("gma"), "t.gma");
            int loads = 0;
            var progress = new List<int>();
            // Entry i holds i*3 x characters, so the first entry is empty. Each loader counts its
            // call, which shows that every entry is loaded exactly once.
            var entries = new[] { "lua/a.lua", "materials/b.vmt", "sound/empty.wav" }
                .Select((n, i) => new KeyValuePair<string, Func<byte[]>>(n, () => { loads++; return Encoding.UTF8.GetBytes(new string('x', i * 3)); })).ToList();
            long size = GmaWriter.Write(path, "Title", GmaWriter.InfoJson("About \"it\"", "model", new List<string> { "fun", "build" }), entries, (i, n, name) => progress.Add(i));
            Assert.Equal(new FileInfo(path).Length, size);
            Assert.Equal(3, loads);
            // Progress reports the indexes 0 to 3 for three entries, one more index than there are
            // entries.
            Assert.Equal(new[] { 0, 1, 2, 3 }, progress);
            var g = ReadGma(path, out var files);
            Assert.Equal("Title", g.Title);
            Assert.Equal("About \"it\"", g.Description);
            Assert.Equal(new[] { "fun", "build" }, g.Tags);
            Assert.Equal(new[] { "", "xxx", "xxxxxx" }, files.Values);
            // A zero-length entry is kept in the archive with size 0, not dropped.
            Assert.Equal(0, g.Entries[0].Size);
        }
    }
}
