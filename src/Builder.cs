using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GModAddonShrinker
{
    /// <summary>
    /// Writes an addon's non-excluded files out as a folder, a zip or a .gma. No output may sit
    /// inside the addon's own root.
    /// </summary>
    public static class Builder
    {
        /// <summary>Where the zip goes when you don't pick one: beside the addon folder, named for it.</summary>
        public static string DefaultZipPath(Addon a)
        {
            return Path.Combine(Path.GetDirectoryName(a.Root), a.Name + ".zip");
        }

        /// <summary>Is this folder a GarrysMod\garrysmod\addons?</summary>
        public static bool IsGModAddonsFolder(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            // Relative paths are resolved against the current directory before the folder names
            // are compared.
            var d = new DirectoryInfo(Path.GetFullPath(dir));
            return d.Name.Equals("addons", StringComparison.OrdinalIgnoreCase)
                && d.Parent != null
                && d.Parent.Name.Equals("garrysmod", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Where the shrunk folder comes out by default: a new folder beside the addon,
        /// or the Desktop if the addon sits in GarrysMod\garrysmod\addons.</summary>
        public static string DefaultFolderPath(Addon a)
        {
            var where = Path.GetDirectoryName(a.Root);
            if (IsGModAddonsFolder(where))
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                where = string.IsNullOrEmpty(desktop) ? Path.GetDirectoryName(where) : desktop;
            }
            var dir = Path.Combine(where, a.Name + " (shrunk)");
            // The first free name wins: "X (shrunk)", then "X (shrunk 2)", "X (shrunk 3)" and so
            // on. A plain file with that name also counts as taken.
            for (int i = 2; Directory.Exists(dir) || File.Exists(dir); i++)
                dir = Path.Combine(where, a.Name + " (shrunk " + i + ")");
            return dir;
        }

        public static bool IsInside(string path, string folder)
        {
            // Both paths get a trailing separator, so "C:\a\addon2" doesn't count as inside
            // "C:\a\addon". A folder counts as inside itself. The comparison ignores case.
            var f = Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var d = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return f.StartsWith(d, StringComparison.OrdinalIgnoreCase);
        }

        public static BuildResult Build(Addon a, string output, bool asZip, bool includeRootFolder,
            Action<int, int, string> progress = null, string rootName = null)
        {
            // This holds for zips and folders alike, including an output equal to the root.
            if (IsInside(output, a.Root))
                throw new InvalidOperationException("The output can't be inside the addon folder itself.");

            // A null or empty rootName falls back to the addon's name for the zip's top folder.
            string root = string.IsNullOrEmpty(rootName) ? a.Name : rootName;
            // FileCount counts only the files that are kept, so progress totals match what is
            // written.
            var files = a.Files.Where(f => !f.Excluded).ToList();
            var res = new BuildResult { OutputPath = output, FileCount = files.Count };

            if (asZip)
            {
                // Build beside the destination so the final move is a rename on the same volume.
                string tmp = output + ".partial";
                // This clears a leftover from an earlier failed run, which would otherwise make
                // CreateNew throw.
                if (File.Exists(tmp)) File.Delete(tmp);
                try
                {
                    using (var fs = new FileStream(tmp, FileMode.CreateNew))
                    using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        if (includeRootFolder)
                            zip.CreateEntry(root + "/"); // GMod zips carry their folder entry
                        for (int i = 0; i < files.Count; i++)
                        {
                            var f = files[i];
                            if (progress != null) progress(i, files.Count, f.RelPath);
                            byte[] data = Load(f);
                            // Entry names are RelPath as it stands, with '/' separators, under the
                            // root folder when one is included.
                            var e = zip.CreateEntry((includeRootFolder ? root + "/" : "") + f.RelPath,
                                CompressionLevel.Optimal);
                            // The source file's time is kept even when the bytes come from a
                            // converted texture.
                            e.LastWriteTime = File.GetLastWriteTime(f.FullPath);
                            using (var s = e.Open()) s.Write(data, 0, data.Length);
                            // ContentBytes sums uncompressed bytes, while ZipBytes is the
                            // archive's size on disk.
                            res.ContentBytes += data.Length;
                        }
                    }
                    // File.Move won't overwrite an existing file, so any old output is removed
                    // first.
                    if (File.Exists(output)) File.Delete(output);
                    File.Move(tmp, output);
                }
                catch
                {
                    // A failure while cleaning up is swallowed, so the original exception is the
                    // one rethrown.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    throw;
                }
                res.ZipBytes = new FileInfo(output).Length;
            }
            else
            {
                // An existing empty folder is accepted. A non-empty one is refused, so no file
                // gets overwritten or mixed in.
                if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
                    throw new InvalidOperationException("The output folder already exists and isn't empty.");
                for (int i = 0; i < files.Count; i++)
                {
                    var f = files[i];
                    if (progress != null) progress(i, files.Count, f.RelPath);
                    // Load before creating the file, so a failure doesn't leave an empty file behind.
                    byte[] data = Load(f);
                    var dest = Path.Combine(output, f.RelPath.Replace('/', Path.DirectorySeparatorChar));
                    // This also creates the output folder itself when the first file is written.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.WriteAllBytes(dest, data);
                    res.ContentBytes += data.Length;
                }
            }

            // One last call with index equal to the total marks completion, and it is made even
            // when there are no files.
            if (progress != null) progress(files.Count, files.Count, "Done");
            return res;
        }

        /// <summary>
        /// NewContent takes priority over the bytes on disk. Otherwise the texture plan, if there
        /// is one, is applied to the disk bytes.
        /// </summary>
        static byte[] Load(AddonFile f)
        {
            if (f.NewContent != null) return f.NewContent;
            byte[] data = File.ReadAllBytes(f.FullPath);
            var t = f.Texture;
            // A texture is reworked only when a format is planned (PlannedFormat of 0 or more) or
            // when PlannedLevels is non-zero.
            if (t != null && (t.PlannedFormat >= 0 || t.PlannedLevels != 0))
            {
                data = Rework(data, t, t.PlannedLevels, t.PlannedFormat);
                // Stop if the plan no longer matches the file on disk, rather than ship a
                // texture that wasn't shrunk as planned.
                if (data.Length != t.SizeAfter(t.PlannedLevels))
                    throw new InvalidDataException(f.RelPath + " changed on disk since it was scanned. Please re-open the folder.");
            }
            return data;
        }

        /// <summary>
        /// A texture's bytes with the given levels cut and format (-1 = its own) applied; the
        /// bytes themselves when neither is planned. The preview reads textures through this too.
        /// </summary>
        internal static byte[] Rework(byte[] data, TextureEntry t, int levels, int format)
        {
            if (t == null || (format < 0 && levels == 0)) return data;
            // lin is true only for colour textures that aren't normal maps.
            bool lin = t.Kind == TexKind.Colour && !t.IsNormalMap;
            if (t.Info.Single)
                return VtfInfo.Resize(data, levels, format >= 0 ? format : t.Info.Format, lin, t.IsNormalMap);
            if (format >= 0)
                return VtfInfo.ConvertToDxt(data, levels, format == 15, lin);
            return VtfInfo.DropTopMips(data, levels);
        }
        /// <summary>Files the Workshop build would leave out: paths it doesn't allow, and
        /// paths that repeat another one apart from case.</summary>
        public static List<string> NotForWorkshop(Addon a)
        {
            var seen = new HashSet<string>();
            var flagged = new List<string>();
            foreach (var f in a.Files.Where(f => !f.Excluded))
            {
                // addon.json is never flagged here and never takes a slot in seen.
                if (f.RelPath.Equals("addon.json", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Because of the short-circuit, a disallowed path never claims its lowercase name.
                // Of several allowed paths that differ only in case, the first is kept and the
                // rest are flagged, which matches the filter in BuildGma.
                if (!GmaWriter.Allowed(f.RelPath) || !seen.Add(f.RelPath.ToLowerInvariant()))
                    flagged.Add(f.RelPath);
            }
            return flagged;
        }

        /// <summary>Writes the addon's allowed files as a single .gma for the Steam Workshop,
        /// skipping paths that repeat another one apart from case.</summary>
        public static BuildResult BuildGma(Addon a, string output, string title, string infoJson,
            Action<int, int, string> progress = null)
        {
            if (IsInside(output, a.Root))
                throw new InvalidOperationException("The output can't be inside the addon folder itself.");
            var seen = new HashSet<string>();
            // seen.Add comes last, so only allowed files claim a name, and the first one in
            // a.Files order wins.
            var files = a.Files.Where(f => !f.Excluded && GmaWriter.Allowed(f.RelPath)
                && seen.Add(f.RelPath.ToLowerInvariant())).ToList();
            if (files.Count == 0)
                throw new InvalidOperationException(
                    "There's nothing in this addon that the Workshop allows.");

            var res = new BuildResult { OutputPath = output, FileCount = files.Count };
            // Loading is deferred so each file is read only when GmaWriter calls for it.
            // ContentBytes grows with each call, so it is complete only after Write returns.
            var entries = files.Select(f => new KeyValuePair<string, Func<byte[]>>(f.RelPath, () => {
                byte[] data = Load(f);
                res.ContentBytes += data.Length;
                return data;
            })).ToList();
            res.ZipBytes = GmaWriter.Write(output, title, infoJson, entries, progress);
            return res;
        }
    }
}
