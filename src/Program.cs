/*
 * Chooses between a windowed mode and a command-line mode from the arguments; in command-line mode
 * it parses options, can first build a pack from Workshop items, then scans the addon folder,
 * plans texture and file reductions, prints the plan and writes the output. Main sends no
 * arguments, or a single existing folder, to RunWindow, and everything else to RunCli. RunCli
 * fills an Options object and local flags in one pass. It then calls Addon.Scan, Planner.BestFit
 * (only without --min), Planner.Plan and Builder.Build in that order, with MakeWorkshopPack
 * supplying the folder first when Workshop ids were given. The exit code reports whether the
 * planned size fits the limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace GModAddonShrinker
{
    internal static class Program
    {
        /// <summary>
        /// RunCli passes -1, meaning the parent process, so the executable can print to the console
        /// it was started from.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);

        /// <summary>
        /// WPF windows need a single-threaded apartment thread, so Main carries this attribute even
        /// when it takes the command-line path.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // A single argument naming an existing folder still opens the window with that folder
            // loaded. Any other arguments, such as a folder plus --folder, or one path that
            // doesn't exist, go to the command line.
            if (args.Length > 0 && !(args.Length == 1 && System.IO.Directory.Exists(args[0])))
                return RunCli(args);

            return RunWindow(args);
        }

        private static int RunWindow(string[] args)
        {
            var app = Ui.EnsureApp();
            // Every unhandled UI-thread exception is marked handled so the application keeps
            // running, and only its message is shown. A failure while showing the dialog is
            // swallowed so the handler can't throw again.
            app.DispatcherUnhandledException += (s, e) =>
            {
                e.Handled = true;
                try { Dialog.Error(app.MainWindow, "Something went wrong", e.Exception.Message); } catch { }
            };
            var window = new MainWindow();
            if (args.Length == 1)
            {
                // Opening waits for Loaded so the window exists before the folder is read.
                window.Loaded += async (s, e) =>
                {
                    await window.OpenFolderAsync(args[0], null);
                };
            }
            // Run blocks until the window closes, and the window path always returns 0.
            app.Run(window);
            return 0;
        }

        private static int RunCli(string[] args)
        {
            // AttachConsole exists only on Windows, so the call is guarded by platform and any
            // failure is ignored. Output then goes wherever the standard streams already point.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try { AttachConsole(-1); }
                catch { }
            }
            try
            {
                string addonPath = null, outPath = null, packName = "Workshop pack";
                string packParent = PackBuilder.DefaultParent();
                bool asFolder = false, planOnly = false, keepRoot = true, hasMin = false;
                var opts = new Options();
                var keep = new List<string>();
                var workshop = new List<ulong>();
                // Options that take a value read the next argument by advancing i. A missing value
                // at the end therefore throws and lands in the catch with exit code 3. Any
                // unrecognised argument becomes the addon path, so the last one wins.
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i].ToLowerInvariant())
                    {
                        // The limit is parsed with the invariant culture so 24.9 reads the same on
                        // any locale. --min and --max use the current culture, and a malformed
                        // number throws into the catch.
                        case "--limit": opts.LimitMB = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                        // hasMin records that the user fixed the minimum size, which later skips
                        // the BestFit search.
                        case "--min": opts.MinSize = int.Parse(args[++i]); hasMin = true; break;
                        case "--max": opts.MaxSize = int.Parse(args[++i]); break;
                        case "--out": outPath = args[++i]; break;
                        case "--folder": asFolder = true; break;
                        case "--no-detail-first": opts.DetailFirst = false; break;
                        case "--keep-vtx": opts.RemoveUnusedVtx = false; break;
                        case "--keep-junk": opts.RemoveJunk = false; break;
                        case "--keep-unused-materials": opts.RemoveUnusedMaterials = false; break;
                        case "--remove-hands": opts.RemoveHands = true; break;
                        case "--remove-npcs": opts.RemoveNpcs = true; break;
                        case "--no-dxt": opts.ConvertUncompressed = false; break;
                        case "--no-root": keepRoot = false; break;
                        case "--keep": keep.Add(args[++i]); break;
                        case "--plan-only": planOnly = true; break;
                        // --workshop may be repeated, and each value may hold several ids; all of
                        // them accumulate in order.
                        case "--workshop": workshop.AddRange(Workshop.ParseIds(args[++i])); break;
                        case "--pack-name": packName = args[++i]; break;
                        case "--pack-dir": packParent = args[++i]; break;
                        // Help prints usage and exits with 0 at once, even if other options came
                        // before it.
                        case "-h": case "--help": case "/?":
                            Console.WriteLine("\"GC Forge.exe\" \"addon folder\" [--limit 24.9] [--min 256] [--max 1024] [--out path] [--folder] [--no-detail-first] [--keep-vtx] [--keep-junk] [--keep-unused-materials] [--remove-hands] [--remove-npcs] [--no-dxt] [--no-root] [--keep texture.vtf] [--plan-only]");
                            Console.WriteLine("\"GC Forge.exe\" --workshop \"links or ids\" [--pack-name name] [--pack-dir folder] [same options as above]");
                            return 0;
                        default: addonPath = args[i]; break;
                    }
                }

                // A Workshop pack replaces any addon path given on the command line. A failed pack
                // exits with 2, the same code as a missing folder.
                if (workshop.Count > 0)
                {
                    addonPath = MakeWorkshopPack(workshop, packName, packParent);
                    if (addonPath == null) return 2;
                }
                if (addonPath == null || !System.IO.Directory.Exists(addonPath))
                {
                    Console.Error.WriteLine("Addon folder not found.");
                    return 2;
                }

                var addon = Addon.Scan(addonPath, null);
                foreach (var k in keep)
                {
                    // Keys are normalised to forward slashes without a leading slash, then matched
                    // case-insensitively either as the whole relative path or as a suffix after a
                    // slash. For example, \materials\a.vtf becomes materials/a.vtf and matches
                    // both materials/a.vtf and models/x/materials/a.vtf, so one key can lock
                    // several textures.
                    var key = k.Replace('\\', '/').TrimStart('/');
                    var hits = addon.Textures.Where(t => t.File.RelPath.Equals(key, StringComparison.OrdinalIgnoreCase)
                                                      || t.File.RelPath.EndsWith("/" + key, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (hits.Count == 0) Console.Error.WriteLine("Warning: --keep " + k + " didn't match any texture.");
                    // Locks are set before any planning call runs.
                    foreach (var h in hits) h.Locked = true;
                }

                // Without --min, BestFit picks the minimum size, a byte cap and per-side limits,
                // which are copied into opts before Plan. With --min, the user's values reach Plan
                // unchanged.
                if (!hasMin)
                {
                    Planner.BestFit(addon, opts, out var fit);
                    opts.MinSize = fit.MinSize;
                    opts.CapBytes = fit.CapBytes;
                    opts.SideLimits = fit.SideLimits;
                }
                var result = Planner.Plan(addon, opts);

                Console.WriteLine($"{addon.Name}: {addon.Files.Count} files, {addon.Textures.Count} textures, {addon.Models.Count} models");
                foreach (var m in addon.Models)
                    Console.WriteLine($"  model      {m.Path}  ({m.Role}, {Fmt.Size(m.Size)}, {m.Materials.Count} materials" + (m.Parsed ? "" : ", couldn't read") + ")");
                foreach (var x in addon.Files.Where(f => f.Excluded))
                    Console.WriteLine($"  leave out  {x.RelPath}  ({x.Reason})");
                foreach (var l in addon.Files.Where(f => f.NewContent != null))
                    Console.WriteLine($"  tidy lua   {l.RelPath}");
                foreach (var t in addon.Textures.OrderBy(t => t.File.RelPath))
                {
                    // Each texture prints at most one line, chosen in this order: a planned format
                    // of 0 or more means compress; otherwise planned levels above zero mean
                    // shrink; otherwise a warp texture is reported as kept; otherwise a problem is
                    // reported as skipped. A texture matching none of these prints nothing.
                    if (t.PlannedFormat >= 0) Console.WriteLine($"  compress   {t.File.RelPath}  {t.DimsNow} {VtfInfo.FormatName(t.Info.Format)} -> {t.DimsAfter(t.PlannedLevels)} {VtfInfo.FormatName(t.PlannedFormat)}  ({t.Kind})");
                    else if (t.PlannedLevels > 0) Console.WriteLine($"  shrink     {t.File.RelPath}  {t.DimsNow} -> {t.DimsAfter(t.PlannedLevels)}  ({t.Kind})");
                    else if (t.Kind == TexKind.Warp) Console.WriteLine($"  keep       {t.File.RelPath}  (light warp)");
                    else if (t.Info.Problem != null) Console.WriteLine($"  skip       {t.File.RelPath}  ({t.Info.Problem})");
                }
                Console.WriteLine($"Before {Fmt.MB(result.Before)} -> after {Fmt.MB(result.After)} (limit {opts.LimitMB} MB) {(result.Fits ? "FITS" : "STILL OVER")}");
                // Exit codes are 0 when the plan fits, 1 when it is still over, 2 for a missing
                // folder or empty pack, and 3 for any exception. --plan-only stops here without
                // writing anything.
                if (planOnly) return result.Fits ? 0 : 1;

                // An explicit --out wins; otherwise the default path depends on whether a folder
                // or a zip is written.
                outPath = outPath ?? (asFolder ? Builder.DefaultFolderPath(addon) : Builder.DefaultZipPath(addon));
                // The check looks at the parent directory of the full output path and only warns;
                // the build still goes ahead.
                if (asFolder && Builder.IsGModAddonsFolder(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(outPath))))
                    Console.Error.WriteLine("Warning: " + outPath + " is inside Garry's Mod's addons folder, so GMod will load it alongside the original.");
                // The zip flag is the inverse of --folder, and keepRoot is cleared by --no-root.
                var br = Builder.Build(addon, outPath, !asFolder, keepRoot, null, null);
                Console.WriteLine($"Saved {br.OutputPath}: {br.FileCount} files, {Fmt.MB(br.ContentBytes)} content" + (asFolder ? "" : $", {Fmt.MB(br.ZipBytes)} zip"));
                return result.Fits ? 0 : 1;
            }
            catch (Exception ex)
            {
                // Any exception from parsing, scanning, planning or building ends here with exit
                // code 3, and only its message is printed.
                Console.Error.WriteLine("Error: " + ex.Message);
                return 3;
            }
        }

        /// <summary>Download and collect a set of Workshop items, ready to be shrunk like any folder.</summary>
        private static string MakeWorkshopPack(List<ulong> ids, string name, string parent)
        {
            // Items with a Problem are reported and dropped. When none remain, null is returned,
            // which RunCli turns into exit code 2.
            var items = Workshop.Lookup(ids);
            foreach (var bad in items.Where(i => i.Problem != null))
                Console.Error.WriteLine($"  can't use  {bad.Id}  {bad.Problem}");
            var good = items.Where(i => i.Problem == null).ToList();
            if (good.Count == 0) { Console.Error.WriteLine("Nothing to download."); return null; }

            SteamSession steam = null;
            // If a Steam session can't be opened, every item falls back to FindCached instead of
            // failing the whole pack.
            try { steam = SteamSession.Open(); }
            catch (Exception ex) { Console.Error.WriteLine("Steam: " + ex.Message + " Using Steam's cached copies instead."); }
            // The session is disposed in finally once the loop ends, even if a step inside it
            // throws.
            try
            {
                foreach (var it in good)
                {
                    Console.WriteLine($"  download   {it.Id}  {it.Name}  ({Fmt.Size(it.Size)})");
                    // When Download or FindCached throws, the assignment is skipped and the loop
                    // moves on. The item is then left out unless DownloadPath already held a
                    // value.
                    try { it.DownloadPath = steam != null
                            ? steam.Download(it, null, System.Threading.CancellationToken.None)
                            : Workshop.FindCached(it.Id); }
                    catch (Exception ex) { Console.Error.WriteLine("    failed: " + ex.Message); }
                    if (it.DownloadPath == null) Console.Error.WriteLine("    not available, left out");
                }
            }
            finally { steam?.Dispose(); }

            good = good.Where(i => i.DownloadPath != null).ToList();
            if (good.Count == 0) { Console.Error.WriteLine("Nothing could be downloaded."); return null; }

            // The new pack folder is named from the parent and name before Build fills it. The
            // returned folder becomes the addon path that RunCli scans next.
            string folder = PackBuilder.NewPackFolder(parent, name);
            var result = PackBuilder.Build(good, folder, name, null, System.Threading.CancellationToken.None);
            // Clashes and skipped files are only reported on standard error; they don't stop the
            // pack.
            foreach (var c in result.Clashes) Console.Error.WriteLine("  clash      " + c);
            foreach (var s in result.Skipped) Console.Error.WriteLine("  unsafe     " + s);
            Console.WriteLine($"Made pack {folder}: {result.Items} items, {result.FileCount} files, {Fmt.MB(result.Bytes)} ({result.SharedCount} shared files included once)");
            return folder;
        }
    }
}
