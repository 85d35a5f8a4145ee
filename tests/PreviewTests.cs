/*
 * These tests check PreviewSource, which takes an addon that has been scanned and planned and
 * answers what the 3D preview would show. It reports which models the plan keeps, where each
 * material of a model is found, and what each texture becomes at its planned size and format.
 * Planned runs Addon.Scan and then Planner.Plan, which marks the same Addon object, and
 * PreviewSource then reads those marks. GameVpk writes a game content archive into the Garry's Mod
 * folder under Stubs.SteamRoot, so materials missing from the addon can still be found as game
 * content.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GModAddonShrinker.Tests
{
    /// <summary>The 3D preview's source, read as PreviewWindow reads it, on addons planned as the window plans them.</summary>
    public class PreviewTests
    {
        // Garry's Mod's content is read once per run, so it is in place before any test reads it.
        public PreviewTests()
        {
            // xUnit makes a new instance for every test, so this rewrites the archive before each
            // one.
            GameVpk(new Dictionary<string, string> {
                { "materials/models/shared/metal.vmt", "\"VertexLitGeneric\" { \"$basetexture\" \"models/shared/metal\" \"$alphatest\" 1 }" },
                { "materials/models/shared/metal.vtf", "game texture" } });
        }

        static Addon Planned(string root, Options o)
        {
            // The Addon object is changed in place, since Plan sets levels and exclusions on the
            // scanned files.
            var a = Addon.Scan(root, null);
            Planner.Plan(a, o);
            return a;
        }

        [Fact]
        public void ListsTheModelsThePlanKeeps()
        {
            var root = Make.PlayerAddon();
            // With the dx90 mesh gone, only the dx80 one is left, so the preview has no mesh to
            // use. It reports that through the note instead.
            File.Delete(Path.Combine(root, "models", "player", "hero.dx90.vtx"));
            var a = Planned(root, new Options { RemoveHands = true });
            var src = new PreviewSource(a);
            Assert.Equal(new[] { "models/npc/hero_npc.mdl", "models/player/hero.mdl" }, src.Models.Select(m => m.Key).OrderBy(k => k));
            // RemoveHands leaves out the hands model, which is counted here. Reading the hands
            // model's file then gives null, because left-out files are not part of what the
            // preview sees.
            Assert.Equal(1, src.LeftOutModels);
            Assert.Equal("hero_pm", src.AddonName);
            var hero = src.Models.Single(m => m.Name == "hero");
            Assert.Equal(ModelRole.Player, hero.Role);
            Assert.Null(hero.Vtx);
            Assert.Contains("hero.dx80.vtx", hero.VtxNote);
            Assert.NotNull(src.Read(hero.Mdl));
            Assert.Null(src.Read("models/weapons/c_hero_arms.mdl"));

            // The signature is the same for the same plan, and it changes both when a texture's
            // planned size changes and when the set of kept models changes.
            Assert.Equal(src.Signature, new PreviewSource(Planned(root, new Options { RemoveHands = true })).Signature);
            Assert.NotEqual(src.Signature, new PreviewSource(Planned(root, new Options { RemoveHands = true, MaxSize = 128 })).Signature);
            Assert.NotEqual(src.Signature, new PreviewSource(Planned(root, new Options())).Signature);
        }

        /// <summary>A VPK of Garry's Mod's own content in the stand-in install, its files as preload bytes.</summary>
        static void GameVpk(Dictionary<string, string> files)
        {
            var path = Path.Combine(Stubs.SteamRoot, "steamapps", "common", "GarrysMod", "garrysmod", "gcf_test_dir.vpk");
            var tree = new MemoryStream();
            var w = new BinaryWriter(tree);
            // Each file gets its own extension, directory and name entries, followed by its
            // metadata fields and then its bytes inline. The two empty strings after it close the
            // name and directory lists, and the byte written after the loop ends the whole tree.
            foreach (var f in files)
            {
                string ext = Path.GetExtension(f.Key).Substring(1), dir = Path.GetDirectoryName(f.Key).Replace('\\', '/'), name = Path.GetFileNameWithoutExtension(f.Key);
                var data = Encoding.UTF8.GetBytes(f.Value);
                foreach (var s in new[] { ext, dir, name }) w.Write(Encoding.ASCII.GetBytes(s + "\0"));
                // The inline length is written as a ushort, so no file given here can be longer
                // than 65535 bytes.
                w.Write(0u); w.Write((ushort)data.Length); w.Write((ushort)0x7fff); w.Write(0u); w.Write(0u); w.Write((ushort)0xffff);
                w.Write(data);
                w.Write(new byte[2]);
            }
            w.Write((byte)0);
            var head = new BinaryWriter(File.Create(path));
            // The header gives the tree's length so the reader knows where the tree ends.
            head.Write(0x55aa1234u); head.Write(1u); head.Write((uint)tree.Length); head.Write(tree.ToArray());
            head.Close();
        }

        [Fact]
        public void ChecksWhereEachMaterialIsFoundAndWhatItLacks()
        {
            var root = Make.PlayerAddon();
            // Replacing addon.json drops the *.psd rule and makes tint.vtf ignored. tint's
            // material is then in the pack, but its base texture is left out.
            Make.Text(root, "addon.json", "{ \"ignore\": [\"materials/models/hero/tint.vtf\"] }");
            Make.Text(root, "materials/models/hero/tint.vmt", "VertexLitGeneric { $basetexture models/hero/tint $nocull 1 $bumpmap models/hero/nothere }");
            Make.Write(root, "materials/models/hero/tint.vtf", Make.Vtf(64, 64, 0));
            Make.Write(root, "models/player/hero.mdl", Make.Mdl(new[] { "body", "tint" }, new[] { "models/hero/" }));
            var a = Planned(root, new Options { RemoveHands = true });
            var src = new PreviewSource(a);
            var model = new StudioModel();
            // The index order sets up the five cases checked below: found in the pack, left out
            // with the hands, missing everywhere, found in game content, and in the pack with its
            // base texture ignored.
            model.Textures.AddRange(new[] { "body", "arms", "gone", "metal", "tint" });
            // The first folder is the backslash form, which must still find the pack's materials.
            // Only the second folder leads to metal.
            model.CdMaterials.AddRange(new[] { "models\\hero\\", "models/shared/" });
            var c = Enumerable.Range(0, 5).Select(i => src.CheckMaterial(model, i)).ToList();

            Assert.Equal(FoundIn.Pack, c[0].Where);
            Assert.Equal("models/hero/body", c[0].Material);
            Assert.Equal("VertexLitGeneric", c[0].Shader);
            Assert.Equal("models/hero/body", c[0].BaseTexture);
            Assert.Equal(FoundIn.Pack, c[0].BaseWhere);
            Assert.Empty(c[0].Problems);

            Assert.Equal(FoundIn.LeftOut, c[1].Where);
            Assert.Single(c[1].Problems);
            // The arms material was in the addon until removing the hands left it out, so the
            // problem is counted as caused by the pack. The missing material in the next case
            // counts 0.
            Assert.Equal(1, c[1].CausedByPack);

            Assert.Equal(FoundIn.Missing, c[2].Where);
            Assert.Equal("models/hero/gone", c[2].Material);
            Assert.Single(c[2].Problems);
            Assert.Equal(0, c[2].CausedByPack);

            Assert.Equal(FoundIn.Game, c[3].Where);
            Assert.Equal(FoundIn.Game, c[3].BaseWhere);
            // The game material sets $alphatest, which is why it counts as translucent.
            Assert.True(c[3].Translucent);

            Assert.Equal(FoundIn.Pack, c[4].Where);
            Assert.Equal(FoundIn.LeftOut, c[4].BaseWhere);
            Assert.True(c[4].NoCull);
            Assert.Equal(1, c[4].CausedByPack);
            Assert.Single(c[4].Notes);
        }

        [Fact]
        public void TexturesComeAtTheirPlannedSizeAndFormat()
        {
            var root = Make.PlayerAddon();
            Make.Write(root, "materials/models/hero/dxt3.vtf", Make.Vtf(64, 64, 14));
            // Unused materials are kept, so dxt3.vtf stays in the plan even though nothing names
            // it. MaxSize takes body from 1024 down to 256.
            var a = Planned(root, new Options { MaxSize = 256, LimitMB = 1, RemoveUnusedMaterials = false });
            var src = new PreviewSource(a);
            var t = src.Texture("models/hero/body");
            Assert.Null(t.Problem);
            // The planned format differs from the original format 0, and the decoded output is
            // 256*256*4 bytes of BGRA.
            Assert.Equal(new[] { 256, 256, 13 }, new[] { t.OutWidth, t.OutHeight, t.OutFormat });
            Assert.Equal(new[] { 1024, 1024, 0 }, new[] { t.OrigWidth, t.OrigHeight, t.OrigFormat });
            Assert.Equal(256 * 256 * 4, t.Bgra.Length);
            // Make.Vtf filled every pixel with r=200, g=100, b=50, which shows up here in B, G, R
            // order. The ranges allow for the loss from changing format.
            Assert.InRange(t.Bgra[0], 40, 60);
            Assert.InRange(t.Bgra[1], 90, 110);
            Assert.InRange(t.Bgra[2], 190, 210);
            // Every source pixel had an alpha of 255, so the output is reported as having none.
            Assert.False(t.HasAlpha);

            var limited = src.Texture("models/hero/dxt3");
            Assert.NotNull(limited.Problem);
            // The format-14 texture can't be previewed, so it comes back with a problem and marked
            // as Limited. A texture name that doesn't exist also comes back with a problem rather
            // than null.
            Assert.True(limited.Limited);
            Assert.NotNull(src.Texture("models/hero/nothing").Problem);
        }
    }
}
