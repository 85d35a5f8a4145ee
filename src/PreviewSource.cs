using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GModAddonShrinker
{
    /// <summary>
    /// What the 3D preview reads: the pack as the plan leaves it, taken when it is made, so that
    /// worker threads can read it while the plan moves on.
    /// </summary>
    public sealed class PreviewSource
    {
        sealed class Kept { public AddonFile File; public int Levels, Format; }

        // Lower-case relative path -> the file as the pack holds it; left out -> the files the settings drop.
        readonly Dictionary<string, Kept> pack = new Dictionary<string, Kept>();
        readonly HashSet<string> leftOut = new HashSet<string>();

        public string Signature, AddonName;
        public int LeftOutModels;
        public List<PreviewModel> Models = new List<PreviewModel>();

        public PreviewSource(Addon a)
        {
            AddonName = a.Name;
            var sig = new StringBuilder();
            foreach (var f in a.Files)
            {
                string key = f.RelPath.ToLowerInvariant();
                if (f.Excluded) { leftOut.Add(key); sig.Append("-" + key + "\n"); continue; }
                var k = new Kept { File = f, Levels = f.Texture != null ? f.Texture.PlannedLevels : 0, Format = f.Texture != null ? f.Texture.PlannedFormat : -1 };
                pack[key] = k;
                if (f.Texture != null || key.StartsWith("models/")) sig.Append(key + ":" + k.Levels + ":" + k.Format + "\n");
            }
            foreach (var m in a.Models)
            {
                string mdl = m.Path.ToLowerInvariant();
                if (!pack.ContainsKey(mdl)) { LeftOutModels++; continue; }
                string stem = m.Path.Substring(0, m.Path.Length - 4);
                var pm = new PreviewModel { Key = m.Key, Name = Path.GetFileNameWithoutExtension(m.Path), Path = m.Path, Role = m.Role, Mdl = m.Path, Vvd = stem + ".vvd" };
                if (pack.ContainsKey((stem + ".dx90.vtx").ToLowerInvariant())) pm.Vtx = stem + ".dx90.vtx";
                else
                {
                    var dropped = m.Files.FirstOrDefault(f => f.Excluded && f.RelPath.EndsWith(".vtx", StringComparison.OrdinalIgnoreCase));
                    if (dropped != null)
                        pm.VtxNote = "Your settings leave out " + Path.GetFileName(dropped.RelPath) + ", and the model has no .dx90.vtx in its place, so GMod can't draw it";
                }
                Models.Add(pm);
            }
            using (var sha = SHA1.Create())
                Signature = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sig.ToString()))).Replace("-", "");
        }

        /// <summary>The bytes the pack will hold for a file, or null when it isn't in the pack.</summary>
        public byte[] Read(string path)
        {
            Kept k;
            if (path == null || !pack.TryGetValue(path.Replace('\\', '/').ToLowerInvariant(), out k)) return null;
            try { return k.File.NewContent ?? Builder.Rework(File.ReadAllBytes(k.File.FullPath), k.File.Texture, k.Levels, k.Format); }
            catch (IOException) { return null; }
        }

        FoundIn Where(string rel)
        {
            rel = rel.ToLowerInvariant();
            if (pack.ContainsKey(rel)) return FoundIn.Pack;
            if (GameContent.Exists(rel)) return FoundIn.Game;
            return leftOut.Contains(rel) ? FoundIn.LeftOut : FoundIn.Missing;
        }

        byte[] ReadAny(string rel)
        {
            return Read(rel) ?? GameContent.Read(rel.ToLowerInvariant());
        }

        /// <summary>Where material i of a model is found, what its .vmt says, and what GMod would show wrong.</summary>
        public MaterialCheck CheckMaterial(StudioModel model, int material)
        {
            var c = new MaterialCheck { Where = FoundIn.Missing };
            var candidates = model.MaterialCandidates(material);
            foreach (var cand in candidates)
            {
                var w = Where("materials/" + cand + ".vmt");
                // The pack and the game win over a copy the settings leave out, as GMod looks in both.
                if (w == FoundIn.Pack || w == FoundIn.Game) { c.Material = cand; c.Where = w; break; }
                if (w == FoundIn.LeftOut && c.Where == FoundIn.Missing) { c.Material = cand; c.Where = w; }
            }
            if (c.Material == null) c.Material = candidates[0];
            if (c.Where == FoundIn.LeftOut)
            {
                c.Problems.Add("Its material " + c.Material + " is left out by your settings, so it shows as a purple checkerboard in GMod");
                c.CausedByPack++;
                return c;
            }
            if (c.Where == FoundIn.Missing)
            {
                c.Problems.Add("Its material " + c.Material + " isn't in the pack or in GMod, so it shows as a purple checkerboard");
                return c;
            }

            var keys = VmtPairs("materials/" + c.Material + ".vmt", out c.Shader);
            Func<string, string> get = k => keys.LastOrDefault(kv => kv.Key == k).Value;
            c.Translucent = get("$translucent") == "1" || get("$alphatest") == "1";
            c.NoCull = get("$nocull") == "1";
            var bt = get("$basetexture");
            if (!string.IsNullOrEmpty(bt))
            {
                c.BaseTexture = Mdl.Norm(bt);
                c.BaseWhere = Where("materials/" + c.BaseTexture + ".vtf");
                if (c.BaseWhere == FoundIn.LeftOut)
                {
                    c.Problems.Add("Its colour texture " + c.BaseTexture + " is left out by your settings, so it shows as a purple checkerboard in GMod");
                    c.CausedByPack++;
                }
                else if (c.BaseWhere == FoundIn.Missing)
                    c.Problems.Add("Its colour texture " + c.BaseTexture + " isn't in the pack or in GMod, so it shows as a purple checkerboard");
            }
            foreach (var k in new[] { "$bumpmap", "$normalmap", "$envmapmask", "$phongexponenttexture", "$lightwarptexture", "$detail" })
            {
                var v = get(k);
                if (string.IsNullOrEmpty(v)) continue;
                var where = Where("materials/" + Mdl.Norm(v) + ".vtf");
                if (where == FoundIn.Pack || where == FoundIn.Game) continue;
                c.Notes.Add("Its " + k + " " + Mdl.Norm(v) + " isn't there, so that effect is lost; the rest of the material still shows");
            }
            return c;
        }

        // A patch material's keys come after the ones of the material it includes.
        List<KeyValuePair<string, string>> VmtPairs(string rel, out string shader)
        {
            var bytes = ReadAny(rel);
            shader = null;
            var keys = bytes == null ? new List<KeyValuePair<string, string>>() : Mdl.VmtKeys(Encoding.UTF8.GetString(bytes), out shader);
            var include = keys.FirstOrDefault(kv => kv.Key == "include").Value;
            if (shader != null && shader.Equals("patch", StringComparison.OrdinalIgnoreCase) && include != null)
            {
                var inner = VmtPairs("materials/" + Mdl.Norm(include) + ".vmt", out shader);
                inner.AddRange(keys);
                return inner;
            }
            return keys;
        }

        /// <summary>A texture as the pack will hold it, decoded for showing.</summary>
        public DecodedTexture Texture(string path)
        {
            string rel = "materials/" + Mdl.Norm(path) + ".vtf";
            Kept k;
            VtfInfo orig = pack.TryGetValue(rel, out k) && k.File.Texture != null ? k.File.Texture.Info : null;
            var bytes = ReadAny(rel);
            if (bytes == null) return new DecodedTexture { Problem = "it isn't in the pack or in GMod" };
            return Decode(bytes, orig);
        }

        // Beyond this side the preview shows a texture smaller.
        const int ShowSide = 1024;

        /// <summary>
        /// Decodes the biggest mip of a VTF to BGRA. orig is the texture before the plan (null when
        /// it is the same as data).
        /// </summary>
        public static DecodedTexture Decode(byte[] data, VtfInfo orig)
        {
            var v = VtfInfo.Read(data, data.Length);
            var d = new DecodedTexture { OutWidth = v.Width, OutHeight = v.Height, OutFormat = v.Format };
            orig = orig ?? v;
            d.OrigWidth = orig.Width; d.OrigHeight = orig.Height; d.OrigFormat = orig.Format;
            // A texture without mipmaps in a format that can't be scaled is still shown.
            bool readable = v.Problem == null || v.Problem.StartsWith("no mipmaps");
            if (!readable)
            {
                d.Problem = v.Problem;
                d.Limited = v.Problem.StartsWith("unsupported format") || v.Problem == "volume texture" || v.Problem == "extra data after the image";
                return d;
            }
            int f = v.Format;
            if (!(VtfInfo.IsConvertible(f) || f == 13 || f == 15))
            {
                d.Problem = VtfInfo.FormatName(f) + " isn't a format this preview can show";
                d.Limited = true;
                return d;
            }
            byte[] rgba = VtfInfo.Pixels(data, v.MipOffset(0), f, v.Width, v.Height);
            int w = v.Width, h = v.Height;
            if (Math.Max(w, h) > ShowSide)
            {
                int dw = Math.Max(1, (int)((long)w * ShowSide / Math.Max(w, h))), dh = Math.Max(1, (int)((long)h * ShowSide / Math.Max(w, h)));
                rgba = VtfInfo.Downscale(rgba, w, h, dw, dh, false);
                w = dw; h = dh;
            }
            d.Width = w; d.Height = h;
            d.Bgra = new byte[rgba.Length];
            for (int i = 0; i < rgba.Length; i += 4)
            {
                d.Bgra[i] = rgba[i + 2]; d.Bgra[i + 1] = rgba[i + 1]; d.Bgra[i + 2] = rgba[i]; d.Bgra[i + 3] = rgba[i + 3];
                if (rgba[i + 3] != 255) d.HasAlpha = true;
            }
            return d;
        }
    }

    /// <summary>One model the preview shows, with the files it is read from.</summary>
    public sealed class PreviewModel
    {
        public string Key, Name, Path;
        public ModelRole Role;
        public string Mdl, Vvd, Vtx;
        /// <summary>Null, or a sentence without its full stop about a .vtx file the settings take from it.</summary>
        public string VtxNote;
    }

    /// <summary>What checking one material of a model found.</summary>
    public sealed class MaterialCheck
    {
        /// <summary>The material path, without materials/ and .vmt.</summary>
        public string Material;
        public string Shader;
        public FoundIn Where;
        public string BaseTexture;
        public FoundIn BaseWhere;
        public bool Translucent, NoCull;
        /// <summary>How many of the problems come from files the settings leave out.</summary>
        public int CausedByPack;
        public List<string> Problems = new List<string>();
        public List<string> Notes = new List<string>();
    }
}
