/*
 * Builds the inputs the tests run on and runs the built program. Every addon goes into its own
 * random folder under the system temp directory, so tests never collide and can write their output
 * next to the addon. Vtf and Mdl write just enough binary header and data for the program's
 * scanners to read them back. PlayerAddon puts these together into one addon that exercises every
 * plan rule, and Run starts the program under Mono and collects everything it printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace GModAddonShrinker.Tests
{
    /// <summary>Writes the addon files the tests run on: VTF textures, .mdl headers, materials and lua.</summary>
    static class Make
    {
        public static string TempDir(string name)
        {
            // The random eight-character folder keeps each call apart. The addon folder itself is
            // still called exactly name, because tests expect that name as the zip's root folder
            // and as the addon's name.
            var d = Path.Combine(Path.GetTempPath(), "gcf-" + Guid.NewGuid().ToString("N").Substring(0, 8), name);
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Write(string root, string rel, byte[] data)
        {
            var p = Path.Combine(root, rel);
            // Parent folders are created first, so callers can pass nested paths like
            // materials/models/hero/body.vtf.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, data);
        }

        public static void Text(string root, string rel, string text) { Write(root, rel, Encoding.UTF8.GetBytes(text)); }

        /// <summary>A version 7.2 VTF with every mip down to 1x1 (or one image), each pixel (r, g, b, a).</summary>
        public static byte[] Vtf(int w, int h, int format, bool mips = true, byte r = 200, byte g = 100, byte b = 50, byte a = 255)
        {
            int count = 1;
            // The number of mip levels is counted until the longer side shifts down to zero. For
            // 1024x1024 that gives 11 levels, 1024 down to 1. For 256x16 it gives 9 levels, and
            // the short side stays clamped at 1 from level 4 on.
            if (mips) while (Math.Max(w >> count, h >> count) >= 1) count++;
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(Encoding.ASCII.GetBytes("VTF\0"));
            bw.Write(7); bw.Write(2); bw.Write(80);
            bw.Write((ushort)w); bw.Write((ushort)h);
            bw.Write(0u); bw.Write((ushort)1); bw.Write((ushort)0);
            bw.Write(new byte[4]); bw.Write(new byte[12]); bw.Write(new byte[4]);
            bw.Write(1f); bw.Write(format); bw.Write((byte)count); bw.Write(-1);
            bw.Write((byte)0); bw.Write((byte)0); bw.Write((ushort)1);
            // The header is padded with zeros up to 80 bytes, the same header size written
            // earlier, so the image data starts right where the reader looks for it.
            bw.Write(new byte[80 - ms.Position]);
            // Levels are written smallest first and the full-size image last, the order in which
            // the reader expects them.
            for (int l = count - 1; l >= 0; l--)
            {
                int lw = Math.Max(1, w >> l), lh = Math.Max(1, h >> l);
                // Format 14 is written as zero-filled 16-byte blocks, each covering 4x4 pixels and
                // rounded up. So a 1x1 level still takes one whole block, and 64x64 takes 16x16
                // blocks, which is 4096 bytes.
                if (format == 14) { bw.Write(new byte[((lw + 3) / 4) * ((lh + 3) / 4) * 16]); continue; }
                for (int i = 0; i < lw * lh; i++)
                    switch (format)
                    {
                        // Formats 0, 2 and 12 differ only in which channels are written and in
                        // what order. Any other format throws, so a test can't quietly write a
                        // texture the reader would misjudge.
                        case 0: bw.Write(new[] { r, g, b, a }); break;
                        case 2: bw.Write(new[] { r, g, b }); break;
                        case 12: bw.Write(new[] { b, g, r, a }); break;
                        default: throw new ArgumentException("format");
                    }
            }
            return ms.ToArray();
        }

        /// <summary>A .mdl header that names textures and material folders (enough for the scan).</summary>
        public static byte[] Mdl(string[] textures, string[] cdMaterials)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(Encoding.ASCII.GetBytes("IDST")); bw.Write(48); bw.Write(1234);
            bw.Write(new byte[408 - 12]);
            // The texture records begin at 408 and are 64 bytes each. The material-folder table
            // follows with 4 bytes per entry, then the names. For one texture and one folder that
            // puts them at 408, 472 and 476.
            int oTex = 408, oCd = oTex + textures.Length * 64, oNames = oCd + cdMaterials.Length * 4;
            var names = new MemoryStream();
            var texOffsets = new List<int>();
            foreach (var t in textures) { texOffsets.Add(oNames + (int)names.Length); names.Write(Encoding.ASCII.GetBytes(t + "\0"), 0, t.Length + 1); }
            var cdOffsets = new List<int>();
            foreach (var c in cdMaterials) { cdOffsets.Add(oNames + (int)names.Length); names.Write(Encoding.ASCII.GetBytes(c + "\0"), 0, c.Length + 1); }
            // Each texture record stores its name's position relative to the record's own start.
            // The first record points at 476 - 408 = 68, while the folder table stores absolute
            // positions, such as 481 for the second name.
            for (int i = 0; i < textures.Length; i++) { bw.Write(texOffsets[i] - (oTex + i * 64)); bw.Write(new byte[60]); }
            foreach (var o in cdOffsets) bw.Write(o);
            bw.Write(names.ToArray());
            var d = ms.ToArray();
            // The counts and table offsets are patched into the header only after the body is
            // built, because that is when the offsets are known.
            BitConverter.GetBytes(textures.Length).CopyTo(d, 204); BitConverter.GetBytes(oTex).CopyTo(d, 208);
            BitConverter.GetBytes(cdMaterials.Length).CopyTo(d, 212); BitConverter.GetBytes(oCd).CopyTo(d, 216);
            return d;
        }

        /// <summary>
        /// A player model addon: models/player/hero (its .mdl, .vvd, .dx90.vtx, .dx80.vtx), its
        /// hands, an NPC, a 1024 colour texture with a 512 bump map, a leftover texture, a light
        /// warp, junk, and the lua that registers them.
        /// </summary>
        public static string PlayerAddon(string name = "hero_pm")
        {
            var root = TempDir(name);
            Text(root, "addon.json", "{ \"title\": \"Hero\", \"type\": \"model\", \"ignore\": [\"*.psd\"] }");
            // The player model's material folder uses backslashes and a trailing separator, while
            // the other models use forward slashes, so the scan's path handling is tested with
            // both forms.
            Write(root, "models/player/hero.mdl", Mdl(new[] { "body" }, new[] { "models\\hero\\" }));
            Write(root, "models/player/hero.vvd", new byte[3000]);
            Write(root, "models/player/hero.dx90.vtx", new byte[2000]);
            Write(root, "models/player/hero.dx80.vtx", new byte[2000]);
            Write(root, "models/weapons/c_hero_arms.mdl", Mdl(new[] { "arms" }, new[] { "models/hero/" }));
            Write(root, "models/weapons/c_hero_arms.vvd", new byte[1000]);
            Write(root, "models/npc/hero_npc.mdl", Mdl(new[] { "body" }, new[] { "models/hero/" }));
            // The body material links the bump map and the light warp by path, which is how they
            // get their texture kinds. arms.vmt is unquoted key-value text, so the reader's
            // tolerance for that is tested too.
            Text(root, "materials/models/hero/body.vmt", "\"VertexLitGeneric\"\n{\n\t\"$basetexture\" \"models/hero/body\"\n\t\"$bumpmap\" \"models/hero/body_n\"\n\t\"$lightwarptexture\" \"models/hero/warp\"\n}\n");
            Text(root, "materials/models/hero/arms.vmt", "VertexLitGeneric { $basetexture models/hero/arms }");
            Write(root, "materials/models/hero/body.vtf", Vtf(1024, 1024, 0));
            Write(root, "materials/models/hero/body_n.vtf", Vtf(512, 512, 0));
            Write(root, "materials/models/hero/arms.vtf", Vtf(256, 256, 0));
            Write(root, "materials/models/hero/warp.vtf", Vtf(256, 16, 0));
            // Nothing names old_body, so it is the leftover texture. addon.json ignores the .psd,
            // and Thumbs.db counts as junk.
            Write(root, "materials/models/hero/old_body.vtf", Vtf(512, 512, 0));
            Write(root, "source/hero.psd", new byte[5000]);
            Write(root, "Thumbs.db", new byte[100]);
            // The lua registers the player model, its hands and the NPC, one statement per line.
            // The final print line is unrelated and has to survive any tidying.
            Text(root, "lua/autorun/hero.lua",
                "player_manager.AddValidModel( \"Hero\", \"models/player/hero.mdl\" )\n" +
                "player_manager.AddValidHands( \"Hero\", \"models/weapons/c_hero_arms.mdl\", 0, \"00000000\" )\n" +
                "list.Set( \"NPC\", \"npc_hero\", { Name = \"Hero\", Class = \"npc_citizen\", Model = \"models/npc/hero_npc.mdl\" } )\n" +
                "print( \"loaded\" )\n");
            return root;
        }

        /// <summary>The built program.</summary>
        public static string Exe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GC Forge.exe"); } }

        /// <summary>Runs the built program under Mono as the README starts it; returns its exit code.</summary>
        public static int Run(out string output, IDictionary<string, string> env, params string[] args)
        {
            // Every argument is quoted and its inner quotes escaped, so values with spaces, such
            // as the "as folder" output path, reach the program as one argument.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The optional variables are added to the inherited environment, not used in its
            // place.
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                // Standard error is read in the background while standard output is read to its
                // end. Without that, the child could fill one pipe and block while this side waits
                // on the other.
                var err = p.StandardError.ReadToEndAsync();
                // The two streams are joined, stdout first, so assertions can't tell which stream
                // a message came from.
                output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static int Run(out string output, params string[] args) { return Run(out output, null, args); }
    }
}
