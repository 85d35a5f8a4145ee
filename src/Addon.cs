/*
 * Scans an addon folder in one pass of ordered phases and keeps what later planning needs. Scan
 * lists every file, reads addon.json for the title and ignore globs, and flags junk and unused
 * .vtx files. It then parses each .vmt for the paths it names and the kind of use of each texture,
 * reads each .vtf, and scans the lua for quoted strings and for the calls that register models.
 * Last, it reads each .mdl for its material names and sibling files. The order matters: texture
 * kinds need the .vmt phase, model roles need the lua phase, and model materials prefer paths with
 * a .vmt. TexturesOf later walks VmtRefs and byPath from a model's materials to its textures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GModAddonShrinker
{
    /// <summary>
    /// The scanned addon folder: every file in it, its textures, its models and what its lua
    /// registers.
    /// </summary>
    public sealed class Addon
    {
        /// <summary>Lua is read and written back byte for byte through ISO-8859-1.</summary>
        public static Encoding Latin1 { get { return Encoding.GetEncoding("iso-8859-1"); } }

        /// <summary>
        /// Root is the full path with no trailing separator, Name is its last folder, and Title
        /// stays null when addon.json is absent, damaged or has no string title.
        /// </summary>
        public string Root, Name, Title;
        /// <summary>
        /// Kept sorted ordinally by RelPath after listing, so every later phase sees files in that
        /// order.
        /// </summary>
        public List<AddonFile> Files = new List<AddonFile>();
        public List<TextureEntry> Textures = new List<TextureEntry>();
        public List<ModelInfo> Models = new List<ModelInfo>();
        /// <summary>
        /// Set to false when any .mdl fails to parse; that model is still listed, with Parsed false
        /// and no materials.
        /// </summary>
        public bool ModelsReadable = true;
        public LuaInfo Lua = new LuaInfo();
        /// <summary>Each material (as Mdl.Norm writes it) and the texture and material paths its .vmt names.</summary>
        public Dictionary<string, List<string>> VmtRefs = new Dictionary<string, List<string>>();

        /// <summary>
        /// Normalized .vtf key to its entry, in the same Mdl.Norm form as the values in VmtRefs, so
        /// TexturesOf can look refs up directly.
        /// </summary>
        readonly Dictionary<string, TextureEntry> byPath = new Dictionary<string, TextureEntry>();

        // Keys of a .vmt that name a texture used as a shading ramp, a bump or a shine map.
        static readonly string[] WarpKeys = { "$lightwarptexture", "$phongwarptexture" };
        static readonly string[] NormalKeys = { "$bumpmap", "$bumpmap2", "$normalmap", "$normalmap2" };
        static readonly string[] DetailKeys = { "$envmapmask", "$phongexponenttexture", "$selfillummask", "$detail", "$ambientoccltexture", "$blendmodulatetexture" };

        public static Addon Scan(string folder, Action<string> progress)
        {
            // Trimming the separator makes Root.Length + 1 the start of every relative path: root
            // "C:\a\x" and file "C:\a\x\lua\b.lua" give "lua/b.lua".
            var a = new Addon { Root = Path.GetFullPath(folder).TrimEnd('\\', '/') };
            a.Name = Path.GetFileName(a.Root);
            if (progress != null) progress("Listing files…");
            foreach (var path in Directory.EnumerateFiles(a.Root, "*", SearchOption.AllDirectories))
                a.Files.Add(new AddonFile
                {
                    FullPath = path,
                    RelPath = path.Substring(a.Root.Length + 1).Replace('\\', '/'),
                    Size = new FileInfo(path).Length
                });
            a.Files.Sort((x, y) => string.CompareOrdinal(x.RelPath, y.RelPath));

            var ignore = new List<Regex>();
            // Only an addon.json at the folder's root counts, matched without regard to case.
            var json = a.Files.FirstOrDefault(f => f.RelPath.Equals("addon.json", StringComparison.OrdinalIgnoreCase));
            if (json != null)
            {
                // A damaged addon.json is ignored: the folder still opens, without a title.
                try
                {
                    // For a JSON object the serializer yields Dictionary<string, object>, and for
                    // an array object[]; anything else makes d null and is skipped.
                    var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(json.FullPath)) as Dictionary<string, object>;
                    object v;
                    if (d != null && d.TryGetValue("title", out v)) a.Title = v as string;
                    // Each ignore string becomes an anchored, case-insensitive regex in which '*'
                    // matches anything, '/' included, and '?' matches one character, so "*.psd"
                    // matches "materials/a/b.psd". Entries that are not strings are dropped by
                    // OfType.
                    if (d != null && d.TryGetValue("ignore", out v) && v is object[])
                        foreach (var w in ((object[])v).OfType<string>())
                            ignore.Add(new Regex("^" + Regex.Escape(w.Replace('\\', '/')).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
                }
                catch { }
            }

            foreach (var f in a.Files)
            {
                string low = f.RelPath.ToLowerInvariant(), name = Path.GetFileName(low);
                // Only the .dx80.vtx and .sw.vtx variants are flagged; .dx90.vtx is not.
                f.IsUnusedVtx = low.EndsWith(".dx80.vtx") || low.EndsWith(".sw.vtx");
                // The fixed junk names are compared against the lower-cased file name, while
                // ignore globs are tested against the whole RelPath.
                f.IsJunk = name == "thumbs.db" || name == "desktop.ini" || ignore.Any(r => r.IsMatch(f.RelPath));
                // ISO-8859-1 maps each byte to one char, so writing the text back with Latin1
                // gives the same bytes.
                if (low.EndsWith(".lua")) f.LuaText = Latin1.GetString(File.ReadAllBytes(f.FullPath));
            }

            if (progress != null) progress("Reading materials…");
            // kinds maps a texture key to its strongest use across all .vmt files; normals holds
            // every key used under a bump or normal key.
            var kinds = new Dictionary<string, TexKind>();
            var normals = new HashSet<string>();
            foreach (var f in a.Files.Where(f => f.RelPath.EndsWith(".vmt", StringComparison.OrdinalIgnoreCase)))
            {
                var refs = new List<string>();
                string shader;
                // VmtKeys lower-cases keys, so the comparisons below against lower-case key names
                // hold.
                foreach (var kv in Mdl.VmtKeys(File.ReadAllText(f.FullPath), out shader))
                {
                    string p = Mdl.Norm(kv.Value);
                    // Only $ keys and include are kept; numbers, vectors and matrices are skipped
                    // by their first character. For example, "$color" "[1 1 1]" is skipped, while
                    // "$basetexture" "models/body" is kept. refs also keeps values that name no
                    // file, such as a surface property word.
                    if (!(kv.Key.StartsWith("$") || kv.Key == "include") || p.Length == 0 || p == "env_cubemap"
                        || "[{-.0123456789".IndexOf(p[0]) >= 0) continue;
                    refs.Add(p);
                    // Keys outside the three groups get kind -1, which the test below treats as no
                    // kind, so they add a ref but no kind.
                    TexKind kind = WarpKeys.Contains(kv.Key) ? TexKind.Warp
                        : kv.Key == "$basetexture" || kv.Key == "$basetexture2" ? TexKind.Colour
                        : NormalKeys.Contains(kv.Key) || DetailKeys.Contains(kv.Key) ? TexKind.Detail : (TexKind)(-1);
                    // Recorded whatever kind wins, so a texture used as $bumpmap in one material
                    // and $basetexture in another ends as Colour with IsNormalMap true.
                    if (NormalKeys.Contains(kv.Key)) normals.Add(p);
                    // A light warp always stays a warp; otherwise a colour use outranks a detail use.
                    if (kind >= 0 && (!kinds.TryGetValue(p, out var had) || kind == TexKind.Warp || (kind == TexKind.Colour && had == TexKind.Detail)))
                        kinds[p] = kind;
                }
                // Keyed by the .vmt's normalized path; a later file in sort order with the same
                // key replaces the earlier list.
                a.VmtRefs[Mdl.Norm(f.RelPath)] = refs;
            }

            if (progress != null) progress("Reading textures…");
            foreach (var f in a.Files.Where(f => f.RelPath.EndsWith(".vtf", StringComparison.OrdinalIgnoreCase)))
            {
                string key = Mdl.Norm(f.RelPath);
                var t = new TextureEntry { File = f, Info = VtfInfo.ReadFile(f.FullPath), IsNormalMap = normals.Contains(key) };
                t.AlphaUsed = VtfInfo.AlphaUsed(f.FullPath, t.Info);
                // A .vtf that no .vmt names with a known key counts as Colour.
                t.Kind = kinds.TryGetValue(key, out var k) ? k : TexKind.Colour;
                f.Texture = t;
                a.Textures.Add(t);
                a.byPath[key] = t;
            }

            if (progress != null) progress("Reading lua…");
            var roles = new Dictionary<string, ModelRole>();
            foreach (var f in a.Files.Where(f => f.LuaText != null))
            {
                // Matches a double- or single-quoted string on one line, allowing backslash
                // escapes; group 1 holds the double-quoted body and group 2 the single-quoted one.
                // Escapes are kept as written.
                foreach (Match m in Regex.Matches(f.LuaText, "\"((?:[^\"\\\\\\n]|\\\\.)*)\"|'((?:[^'\\\\\\n]|\\\\.)*)'"))
                {
                    // Every string is normalized as a material path, whether or not it is one.
                    string s = Mdl.Norm(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                    if (s.Length > 0) a.Lua.Strings.Add(s);
                }
                foreach (var c in LuaTidy.Calls(f.LuaText))
                {
                    // Counts every list.Set("NPC") call, including those where no model path was
                    // found.
                    if (c.Role == ModelRole.Npc) a.Lua.NpcEntries++;
                    foreach (var p in c.ModelPaths)
                        if (!roles.ContainsKey(p)) roles[p] = c.Role;
                }
            }

            if (progress != null) progress("Reading models…");
            foreach (var f in a.Files.Where(f => f.RelPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase)))
            {
                // For "models/a/gun.mdl" the stem is "models/a/gun.", which matches gun.mdl,
                // gun.vvd, gun.dx90.vtx and gun.phy. Files in subfolders are excluded because no
                // '/' may follow the stem.
                string stem = f.RelPath.Substring(0, f.RelPath.Length - 4) + ".";
                var m = new ModelInfo { Path = f.RelPath, Key = f.RelPath.ToLowerInvariant() };
                m.Files = a.Files.Where(x => x.RelPath.StartsWith(stem, StringComparison.OrdinalIgnoreCase) && x.RelPath.IndexOf('/', stem.Length) < 0).ToList();
                m.Size = m.Files.Sum(x => x.Size);
                m.Role = roles.TryGetValue(m.Key, out var role) ? role : ModelRole.Other;
                try
                {
                    // Each texture slot gets its first candidate that has a .vmt in this addon, or
                    // else its first candidate, which may name a material outside the addon.
                    foreach (var list in MdlMaterials(File.ReadAllBytes(f.FullPath)))
                        m.Materials.Add(list.FirstOrDefault(a.VmtRefs.ContainsKey) ?? list[0]);
                    m.Parsed = true;
                }
                catch (Exception) { a.ModelsReadable = false; }
                a.Models.Add(m);
            }
            return a;
        }

        /// <summary>
        /// For each texture name of a .mdl, the material paths it may live at: under each of the
        /// $cdmaterials folders, then the bare name, as StudioModel.MaterialCandidates tries them.
        /// </summary>
        static List<List<string>> MdlMaterials(byte[] d)
        {
            // Reads an int32 in machine byte order, and throws on any offset outside the data so
            // damaged tables end in Scan's catch.
            Func<long, int> i32 = o =>
            {
                if (o < 0 || o + 4 > d.Length) throw new InvalidDataException("the .mdl is damaged");
                return BitConverter.ToInt32(d, (int)o);
            };
            // Reads a NUL-terminated UTF-8 string; it returns "" for an out-of-range offset and
            // stops at the end of data when no NUL follows.
            Func<long, string> str = o =>
            {
                if (o < 0 || o >= d.Length) return "";
                int e = (int)o;
                while (e < d.Length && d[e] != 0) e++;
                return Encoding.UTF8.GetString(d, (int)o, e - (int)o);
            };
            // Requires the "IDST" magic and a header version from 44 to 49.
            if (d.Length < 4 || d[0] != 'I' || d[1] != 'D' || d[2] != 'S' || d[3] != 'T' || i32(4) < 44 || i32(4) > 49)
                throw new InvalidDataException("not a model file GMod reads");
            var m = new StudioModel();
            // Header fields at fixed offsets: the texture count and table offset, then the
            // $cdmaterials count and table offset.
            int nTex = i32(204), oTex = i32(208), nCd = i32(212), oCd = i32(216);
            if (nTex < 0 || nTex > 4096 || nCd < 0 || nCd > 512) throw new InvalidDataException("impossible material count");
            // Texture records are 64 bytes apart, and each begins with the name's offset from that
            // record, so a record at 1000 holding 64 names the string at 1064.
            for (int i = 0; i < nTex; i++) { long rec = oTex + i * 64L; m.Textures.Add(str(rec + i32(rec))); }
            // The $cdmaterials table holds absolute int32 offsets to strings.
            for (int i = 0; i < nCd; i++) m.CdMaterials.Add(str(i32(oCd + i * 4L)));
            return Enumerable.Range(0, nTex).Select(m.MaterialCandidates).ToList();
        }

        /// <summary>The textures a model's materials name, following the materials they include.</summary>
        public IEnumerable<TextureEntry> TexturesOf(ModelInfo m)
        {
            // Breadth-first walk; seen stops loops when materials include each other and stops
            // paths reached twice from being handled twice.
            var seen = new HashSet<string>();
            var queue = new Queue<string>(m.Materials);
            var found = new List<TextureEntry>();
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                if (!seen.Add(p)) continue;
                // A path can be both a texture and a .vmt key, so both lookups run. found keeps
                // first-reached order without duplicates.
                if (byPath.TryGetValue(p, out var t) && !found.Contains(t)) found.Add(t);
                if (VmtRefs.TryGetValue(p, out var refs))
                    foreach (var r in refs) queue.Enqueue(r);
            }
            return found;
        }

        /// <summary>The models that get a size of their own in the window: those with a texture that can be shrunk.</summary>
        public List<ModelInfo> SizeModels()
        {
            // Runs a full TexturesOf walk for every model on each call.
            return Models.Where(m => TexturesOf(m).Any(t => Planner.SideNow(t) > 0)).ToList();
        }

        /// <summary>The model's file name, or its path under models/ when another model shares that name.</summary>
        public string DisplayName(ModelInfo m)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(m.Path);
            // Names are compared without regard to case, so "Gun.mdl" and "gun.mdl" in different
            // folders count as shared.
            bool shared = Models.Any(o => o != m && System.IO.Path.GetFileNameWithoutExtension(o.Path).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (!shared) return name;
            // Shared names show their folder: "models/a/gun.mdl" gives "a/gun", and a path outside
            // models/ keeps its whole stem.
            string p = m.Path.Substring(0, m.Path.Length - 4);
            return p.StartsWith("models/", StringComparison.OrdinalIgnoreCase) ? p.Substring(7) : p;
        }
    }

    /// <summary>What the addon's lua holds that the plan cares about.</summary>
    public sealed class LuaInfo
    {
        /// <summary>Every quoted string of the lua, as Mdl.Norm writes a material path.</summary>
        public List<string> Strings = new List<string>();
        /// <summary>list.Set("NPC", …) entries.</summary>
        public int NpcEntries;
    }

    /// <summary>One .mdl of the addon with the files that belong to it.</summary>
    public sealed class ModelInfo
    {
        /// <summary>
        /// Key is Path lower-cased, the form lua roles are keyed by.
        /// </summary>
        public string Key, Path;
        public ModelRole Role;
        public List<AddonFile> Files = new List<AddonFile>();
        /// <summary>
        /// One chosen material path per texture slot, in .mdl order.
        /// </summary>
        public List<string> Materials = new List<string>();
        public long Size;
        public bool Parsed;
    }
}
