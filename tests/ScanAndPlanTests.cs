/*
 * These tests call Addon.Scan, Planner.Plan and LuaTidy directly, without the command line. Scan
 * reads the folder into files, textures, models and lua entries, and marks each file with what it
 * is. Plan then excludes files, resizes textures and fills in the result totals. The tests check
 * the rules the command line depends on: which files count as junk or unused, which textures are
 * leftovers, how lua is tidied, and the plan's size limits. Plan recomputes the whole plan from
 * what Scan produced, so calling it again on the same Addon with new options gives a fresh plan.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GModAddonShrinker.Tests
{
    /// <summary>The rules the command line's jobs rest on: what the scan marks, lua tidying and the plan's limits.</summary>
    public class ScanAndPlanTests
    {
        [Fact]
        public void ScanMarksFilesTexturesAndModels()
        {
            var a = Addon.Scan(Make.PlayerAddon(), null);
            AddonFile F(string rel) => a.Files.Single(f => f.RelPath == rel);
            Assert.Equal("Hero", a.Title);
            // The dx80 mesh is unused only because the dx90 mesh sits beside it.
            Assert.True(F("models/player/hero.dx80.vtx").IsUnusedVtx);
            Assert.False(F("models/player/hero.dx90.vtx").IsUnusedVtx);
            Assert.True(F("source/hero.psd").IsJunk);
            Assert.True(F("Thumbs.db").IsJunk);
            Assert.False(F("models/player/hero.mdl").IsJunk);
            Assert.NotNull(F("lua/autorun/hero.lua").LuaText);

            TextureEntry T(string name) => a.Textures.Single(t => t.File.RelPath.EndsWith("/" + name));
            // Kinds come from how body.vmt names each texture: base texture, bump map (which also
            // marks it as a normal map) or light warp.
            Assert.Equal(TexKind.Colour, T("body.vtf").Kind);
            Assert.Equal(TexKind.Detail, T("body_n.vtf").Kind);
            Assert.True(T("body_n.vtf").IsNormalMap);
            Assert.Equal(TexKind.Warp, T("warp.vtf").Kind);
            Assert.Same(T("body.vtf"), F("materials/models/hero/body.vtf").Texture);

            var hero = a.Models.Single(m => m.Path == "models/player/hero.mdl");
            Assert.Equal(ModelRole.Player, hero.Role);
            Assert.Equal(ModelRole.Hands, a.Models.Single(m => m.Path.Contains("c_hero_arms")).Role);
            Assert.Equal(ModelRole.Npc, a.Models.Single(m => m.Path.Contains("hero_npc")).Role);
            Assert.Equal(1, a.Lua.NpcEntries);
            // The player model's files are its .mdl, .vvd and both .vtx files, grouped by the
            // shared base name.
            Assert.Equal(4, hero.Files.Count);
            // The backslash material folder is turned into forward slashes and joined to the
            // texture name, which gives models/hero/body.
            Assert.Equal(new[] { "models/hero/body" }, hero.Materials);
            Assert.True(hero.Parsed && a.ModelsReadable);
            // The model's textures are found through its material's file, so the bump map and the
            // light warp come along with the base texture.
            Assert.Equal(new[] { "body.vtf", "body_n.vtf", "warp.vtf" }, a.TexturesOf(hero).Select(t => System.IO.Path.GetFileName(t.File.RelPath)).OrderBy(n => n));
        }

        [Fact]
        public void AModelThatCantBeReadTurnsLeftoverDetectionOff()
        {
            var root = Make.PlayerAddon();
            Make.Text(root, "models/broken.mdl", "not a model");
            var a = Addon.Scan(root, null);
            // If any one model can't be parsed, the scan can't know every texture that is in use.
            // In that case it stops marking leftovers, so old_body is kept.
            Assert.False(a.Models.Single(m => m.Path == "models/broken.mdl").Parsed);
            Assert.False(a.ModelsReadable);
            Planner.Plan(a, new Options());
            Assert.False(a.Files.Single(f => f.RelPath.EndsWith("old_body.vtf")).Excluded);
        }

        [Fact]
        public void LeftoverTexturesSparedByLuaAndHdrNames()
        {
            var root = Make.PlayerAddon();
            Make.Write(root, "materials/models/hero/spare.vtf", Make.Vtf(64, 64, 0));
            // spare.vtf is named only by a Material() call in lua, and body.hdr.vtf takes its name
            // from a texture that is in use. Both are spared, and only old_body.vtf is marked as a
            // leftover.
            Make.Write(root, "materials/models/hero/body.hdr.vtf", Make.Vtf(64, 64, 0));
            Make.Text(root, "lua/autorun/extra.lua", "Material( 'models/hero/spare' )\n");
            var a = Addon.Scan(root, null);
            var r = Planner.Plan(a, new Options());
            var left = a.Files.Where(f => f.Excluded && f.Reason.StartsWith("leftover")).Select(f => f.RelPath).ToList();
            Assert.Equal(new[] { "materials/models/hero/old_body.vtf" }, left);
            Assert.Equal(1, r.UnusedMaterials);
        }

        [Fact]
        public void LuaTidyTakesOutWhatRegistersRemovedModels()
        {
            const string lua = "local x = 1\n" +
                "player_manager.AddValidHands( \"A\", \"models/weapons/c_a.mdl\", 0, \"0\" )\n" +
                "player_manager.AddValidModel(\"A\", \"models/player/a.mdl\")\n" +
                "list.Set(\"NPC\", \"npc_a\", {\n\tName = \"A (\",\n\tModel = \"models/npc/a.mdl\",\n})\n" +
                "print(\"done\")\n";
            // If none of the removed models is registered, Tidy returns null rather than the same
            // text.
            Assert.Null(LuaTidy.Tidy(lua, new List<string> { "models/other.mdl" }, false));
            // Only the hands line, whose model is in the removed list, is dropped. The NPC's
            // list.Set spans several lines and has a "(" inside a string, and it is left whole.
            Assert.Equal("local x = 1\nplayer_manager.AddValidModel(\"A\", \"models/player/a.mdl\")\n" +
                "list.Set(\"NPC\", \"npc_a\", {\n\tName = \"A (\",\n\tModel = \"models/npc/a.mdl\",\n})\nprint(\"done\")\n",
                LuaTidy.Tidy(lua, new List<string> { "models/weapons/c_a.mdl" }, false));
            // The final true takes out the NPC registration from list.Set to its closing bracket,
            // even though that bracket is several lines down, while the other lines stay.
            Assert.Equal("local x = 1\nplayer_manager.AddValidHands( \"A\", \"models/weapons/c_a.mdl\", 0, \"0\" )\n" +
                "player_manager.AddValidModel(\"A\", \"models/player/a.mdl\")\nprint(\"done\")\n",
                LuaTidy.Tidy(lua, new List<string>(), true));

            // The NPC's table filled first and handed on by name: its model is still the NPC's.
            var root = Make.PlayerAddon();
            Make.Write(root, "models/npc/testnpc.mdl", Make.Mdl(new[] { "body" }, new[] { "models/hero/" }));
            Make.Text(root, "lua/autorun/testnpc.lua", "local NPC = { Name = \"Test Guy NPC\", Class = \"npc_citizen\", Model = \"models/npc/testnpc.mdl\" }\n" +
                "list.Set( \"NPC\", \"npc_testguy\", NPC )\n");
            var a = Addon.Scan(root, null);
            Assert.Equal(ModelRole.Npc, a.Models.Single(m => m.Path == "models/npc/testnpc.mdl").Role);
            // The NPC table is defined in a local first and passed to list.Set by name. The model
            // is still found as an NPC model, but tidying removes only the list.Set line and keeps
            // the local.
            Planner.Plan(a, new Options { RemoveNpcs = true });
            Assert.Equal("NPC model", a.Files.Single(f => f.RelPath == "models/npc/testnpc.mdl").Reason);
            Assert.Equal("local NPC = { Name = \"Test Guy NPC\", Class = \"npc_citizen\", Model = \"models/npc/testnpc.mdl\" }\n",
                Addon.Latin1.GetString(a.Files.Single(f => f.RelPath == "lua/autorun/testnpc.lua").NewContent));
        }

        [Fact]
        public void PlanKeepsItsLimits()
        {
            // LimitBytes is LimitMB times 1,000,000, rounded down. The default is 24,900,000, and
            // 1.2345679 MB gives 1,234,567 rather than 1,234,568.
            Assert.Equal(24900000, new Options().LimitBytes);
            Assert.Equal(1234567, new Options { LimitMB = 1.2345679 }.LimitBytes);

            var a = Addon.Scan(Make.PlayerAddon(), null);
            var body = a.Textures.Single(t => t.File.RelPath.EndsWith("/body.vtf"));
            var r = Planner.Plan(a, new Options { LimitMB = 0.01, MinSize = 256, ConvertUncompressed = false });
            Assert.False(r.Fits);
            // Even when the limit can't be met, no texture is resized below MinSize on its longer
            // side. Body can go down at most 2 levels, from 1024 to 256.
            Assert.All(a.Textures.Where(t => t.PlannedLevels > 0), t => Assert.True(System.Math.Max(t.Info.Width, t.Info.Height) >> t.PlannedLevels >= 256));
            // The per-category totals must add up to the before and after totals.
            Assert.Equal(r.After, r.AfterBy.Sum());
            Assert.Equal(r.Before, r.BeforeBy.Sum());

            // Locked keeps body at full size although it is over MaxSize, and this second plan
            // resets the levels the first one set. The bump map goes down 2 levels, from 512 to
            // 128. The light warp keeps its full 256 width, because the plan never resizes light
            // warps.
            body.Locked = true;
            r = Planner.Plan(a, new Options { MaxSize = 128, ConvertUncompressed = false });
            Assert.True(r.Fits);
            Assert.Equal(0, body.PlannedLevels);
            Assert.Equal(2, a.Textures.Single(t => t.File.RelPath.EndsWith("/body_n.vtf")).PlannedLevels);
            Assert.Equal(0, a.Textures.Single(t => t.File.RelPath.EndsWith("/warp.vtf")).PlannedLevels);
        }
    }
}
