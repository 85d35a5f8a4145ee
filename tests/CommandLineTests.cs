/*
 * These tests run the built program as a separate process through Make.Run and check its exit code
 * and the text it prints. Each test builds a fresh player addon with Make.PlayerAddon, so runs
 * never share files. The assertions match exact plan lines, including their column padding, so any
 * change to how the plan is printed must be made here too. Exit codes covered are 0 when the plan
 * fits or a job succeeds, 1 when the addon is still over the limit, 2 for a missing folder and 3
 * for an option with no value.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace GModAddonShrinker.Tests
{
    /// <summary>The command line's jobs, run as the README starts it: the built program under Mono.</summary>
    public class CommandLineTests
    {
        [Fact]
        public void PlanOnlyPrintsThePlanAndExitsOnWhetherItFits()
        {
            var root = Make.PlayerAddon();
            // The count is 18 because every file Make.PlayerAddon writes is counted, junk and lua
            // included; 5 is the number of .vtf files and 3 the number of .mdl files. With a 3 MB
            // limit and texture compression allowed, the plan fits, so the exit code is 0.
            Assert.Equal(0, Make.Run(out var fits, root, "--plan-only", "--limit", "3"));
            Assert.Contains("hero_pm: 18 files, 5 textures, 3 models", fits);
            Assert.Contains("model      models/player/hero.mdl  (Player,", fits);
            Assert.Contains("leave out  models/player/hero.dx80.vtx", fits);
            Assert.Contains("leave out  source/hero.psd", fits);
            Assert.Contains("leave out  materials/models/hero/old_body.vtf  (leftover texture", fits);
            Assert.Contains("keep       materials/models/hero/warp.vtf  (light warp)", fits);
            Assert.Contains("compress   materials/models/hero/body.vtf  1024x1024 RGBA8888 -> 1024x1024 DXT1", fits);
            Assert.Contains("FITS", fits);

            // A 0.01 MB limit with --no-dxt can't be met by any amount of shrinking, so the plan
            // still shows a resize step but ends STILL OVER with exit code 1.
            Assert.Equal(1, Make.Run(out var over, root, "--plan-only", "--limit", "0.01", "--no-dxt"));
            Assert.Contains("shrink     materials/models/hero/body.vtf  1024x1024 -> 512x512", over);
            Assert.Contains("STILL OVER", over);
        }

        [Fact]
        public void SavesAZipWithShrunkTexturesAndWithoutLeftOutFiles()
        {
            var root = Make.PlayerAddon();
            var zip = Path.Combine(Path.GetDirectoryName(root), "out.zip");
            // At a 1 MB limit without compression, the 1024 body texture has to be resized, and
            // the saved zip holds that smaller copy.
            Assert.Equal(0, Make.Run(out var text, root, "--limit", "1", "--no-dxt", "--out", zip));
            Assert.Contains("Saved " + zip, text);
            using (var z = ZipFile.OpenRead(zip))
            {
                var names = z.Entries.Select(e => e.FullName).ToList();
                // Zip entries are nested under the addon folder's name, and the folder itself has
                // an entry of its own.
                Assert.Contains("hero_pm/", names);
                Assert.Contains("hero_pm/models/player/hero.mdl", names);
                Assert.DoesNotContain("hero_pm/models/player/hero.dx80.vtx", names);
                Assert.DoesNotContain("hero_pm/Thumbs.db", names);
                var body = z.GetEntry("hero_pm/materials/models/hero/body.vtf");
                byte[] data;
                using (var s = body.Open()) using (var ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
                // The texture read back from the zip must still parse with no problem, be square,
                // and be narrower than the 1024 it started at.
                var v = VtfInfo.Read(data, data.Length);
                Assert.Null(v.Problem);
                Assert.True(v.Width < 1024 && v.Width == v.Height);
            }

            var folder = Path.Combine(Path.GetDirectoryName(root), "as folder");
            // --folder writes the same contents as a plain directory tree, and left-out junk such
            // as Thumbs.db is not copied.
            Assert.Equal(0, Make.Run(out text, root, "--folder", "--out", folder));
            Assert.True(File.Exists(Path.Combine(folder, "models", "player", "hero.mdl")));
            Assert.False(File.Exists(Path.Combine(folder, "Thumbs.db")));

            // This run overwrites the zip written above; with --no-root the entries sit at the top
            // level, with no hero_pm/ prefix.
            Assert.Equal(0, Make.Run(out text, root, "--no-root", "--out", zip));
            using (var z = ZipFile.OpenRead(zip))
                Assert.Contains("models/player/hero.mdl", z.Entries.Select(e => e.FullName));
        }

        [Fact]
        public void EachOptionChangesThePlan()
        {
            var root = Make.PlayerAddon();
            // Every option is switched on in one run. The remove options add entries to the plan,
            // the keep options take the usual leave-out lines away, --no-dxt stops all compress
            // lines, and --keep body.vtf locks that texture against resizing. A --keep that
            // matches nothing still lets the plan run but prints a warning.
            Make.Run(out var text, root, "--plan-only", "--remove-hands", "--remove-npcs", "--keep-vtx", "--keep-junk",
                "--keep-unused-materials", "--no-dxt", "--keep", "body.vtf", "--keep", "nothing.vtf", "--limit", "0.5");
            Assert.Contains("leave out  models/weapons/c_hero_arms.mdl  (first-person hands model)", text);
            Assert.Contains("leave out  models/npc/hero_npc.mdl  (NPC model)", text);
            Assert.Contains("tidy lua   lua/autorun/hero.lua", text);
            Assert.DoesNotContain("hero.dx80.vtx", text);
            Assert.DoesNotContain("hero.psd", text);
            Assert.DoesNotContain("old_body.vtf  (leftover", text);
            Assert.DoesNotContain("compress", text);
            Assert.DoesNotContain("shrink     materials/models/hero/body.vtf", text);
            Assert.Contains("Warning: --keep nothing.vtf didn't match any texture.", text);

            // With a 256 floor and a 2.5 MB limit, the default order shrinks both the colour
            // texture and its bump map by one step each.
            Make.Run(out text, root, "--plan-only", "--no-dxt", "--min", "256", "--limit", "2.5");
            Assert.Contains("shrink     materials/models/hero/body.vtf  1024x1024 -> 512x512", text);
            Assert.Contains("shrink     materials/models/hero/body_n.vtf  512x512 -> 256x256", text);
            // With --no-detail-first, the colour texture takes two steps, down to 256, and the
            // bump map is left at full size.
            Make.Run(out text, root, "--plan-only", "--no-dxt", "--min", "256", "--limit", "2.5", "--no-detail-first");
            Assert.Contains("shrink     materials/models/hero/body.vtf  1024x1024 -> 256x256", text);
            Assert.DoesNotContain("body_n.vtf  512x512 ->", text);

            // --max caps the 512 bump map at 256 even though the default limit puts no pressure on
            // the plan.
            Make.Run(out text, root, "--plan-only", "--max", "256");
            Assert.Contains("shrink     materials/models/hero/body_n.vtf  512x512 -> 256x256", text);
        }

        [Fact]
        public void MissingFolderAndMissingValueHaveTheirExitCodes()
        {
            Assert.Equal(2, Make.Run(out var text, "/no/such/addon", "--plan-only"));
            Assert.Contains("Addon folder not found.", text);
            // --limit is the last argument and has no value after it, which gives exit code 3 even
            // though the folder exists.
            Assert.Equal(3, Make.Run(out text, Make.PlayerAddon(), "--limit"));
            Assert.Equal(0, Make.Run(out text, "--help"));
            Assert.Contains("--workshop", text);
        }
    }
}
