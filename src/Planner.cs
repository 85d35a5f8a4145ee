/*
 * Plans how an addon is cut down to a byte budget, working only on flags, reasons and planned mip
 * levels and formats stored on the addon's files and textures. Plan first runs LeaveOut, which
 * marks files to drop and rewrites lua, then resets every texture and subtracts bytes in a fixed
 * order: fixed-side cuts, DXT conversions, greedy one-mip cuts until the target is met, and
 * finally the MaxSize cap. Each Plan call overwrites that state on the shared Addon, so the
 * textures hold the outcome of the last call. Fit reruns Plan with ever smaller minimum sides, and
 * BestFit runs Fit for each combination of optional removals, feeding each run the sizes reached
 * by the smaller combinations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GModAddonShrinker
{
    // Decides which texture mips to cut and which files to leave out so the addon
    // fits its budget.
    public static class Planner
    {
        /// <summary>
        /// Caps the number of choices BestFit considers, so it plans at most 2^6 = 64 combinations.
        /// </summary>
        private const int MaxChoices = 6;

        /// <summary>
        /// Returns counts and sizes in r, but its main output is the PlannedLevels, PlannedFormat,
        /// Excluded and NewContent values left on the addon, which the caller reads afterwards.
        /// </summary>
        public static PlanResult Plan(Addon a, Options o)
        {
            var r = new PlanResult();
            LeaveOut(a, o, r);

            foreach (var t in a.Textures)
            {
                // Every run starts from an uncut texture, so repeated calls from Fit and BestFit
                // never stack cuts.
                t.PlannedLevels = 0;
                t.PlannedFormat = -1;
                t.FixedSide = 0;
            }

            // Running size of what would be written; each cut below subtracts the bytes it saves,
            // so no full recount is needed.
            var dest = a.Files.Where(f => !f.Excluded).Sum(f => f.OutSize);
            var budget = o.LimitBytes;
            // The cap is compared net of lua edits: BestFit records caps as After minus LuaGrowth,
            // so the growth is added back here. The hard budget still wins when it is smaller.
            var target = o.CapBytes > 0
                ? Math.Min(budget, o.CapBytes + r.LuaGrowth)
                : budget;
            r.Target = target;

            // Models with a fixed side: their textures get that side and take no part
            // in the normal cutting below.
            if (o.ModelSides != null)
                foreach (var m in a.Models)
                    if (o.ModelSides.TryGetValue(m.Key, out var fixedSide) && fixedSide > 0)
                        foreach (var t in a.TexturesOf(m))
                            t.FixedSide = Math.Max(t.FixedSide, fixedSide);

            // These limits only lower a side that is already fixed; textures without a fixed side
            // ignore them.
            if (o.SideLimits != null)
                foreach (var kv in o.SideLimits)
                    if (kv.Key.FixedSide > 0)
                        kv.Key.FixedSide = Math.Min(kv.Key.FixedSide, kv.Value);

            // Textures with a fixed side are cut down to that side.
            foreach (var t in a.Textures.Where(t => t.FixedSide > 0 && Shrinkable(t)))
                while (t.PlannedLevels + 1 < t.Info.Sizes &&
                       SideAt(t, t.PlannedLevels) > t.FixedSide)
                {
                    // The bytes of the mip being dropped at the current level are taken off before
                    // the level count moves on.
                    dest -= t.MipBytesOut(t.PlannedLevels);
                    t.PlannedLevels++;
                }

            // Uncompressed textures get packed into DXT before any mip is cut. The format
            // is decided here, so the measurements below already see the new sizes.
            if (o.ConvertUncompressed)
            {
                // Order matters because the loop stops once the target is met: plain textures come
                // before normal maps, larger savings first, and the path keeps ties in a stable
                // order.
                var converts = a.Textures
                    .Where(t => t.CanConvert && !t.Locked && !t.File.Excluded)
                    .OrderBy(t => t.IsNormalMap ? 1 : 0) // lock in what the plain ones gain first
                    .ThenByDescending(t => ConvertSaving(t))
                    .ThenBy(t => t.File.RelPath, StringComparer.Ordinal)
                    .ToList();

                foreach (var t in converts)
                {
                    if (dest <= target) break;
                    long gain = ConvertSaving(t);
                    // A conversion that saves nothing or grows the texture is skipped, and the
                    // format stays unchanged.
                    if (gain <= 0) continue;
                    t.PlannedFormat = t.ConvertTarget;
                    dest -= gain;
                    r.ConvertedCount++;
                }
            }

            // Candidates for the greedy loop, each with the deepest cut MaxLevels allows for
            // o.MinSize; textures with no room to cut are dropped up front.
            var items = a.Textures
                .Where(t => !t.Locked && !t.File.Excluded && t.Info.Problem == null
                            && t.Kind != TexKind.Warp && t.FixedSide == 0)
                .Select(t => new { T = t, Max = t.MaxLevels(o.MinSize) })
                .Where(x => x.Max > 0)
                .ToList();

            // Each pass cuts one mip from the texture with the biggest current side, so large
            // textures are halved before smaller ones. For example, 2048x1024 beats 1024x1024;
            // after its cut both stand at 1024, and the larger mip cost wins the tie.
            while (dest > target)
            {
                TextureEntry best = null;
                long bestHeight = -1, bestCost = -1;
                foreach (var x in items)
                {
                    var t = x.T;
                    if (t.PlannedLevels >= x.Max) continue;
                    long height = Math.Max(t.Info.Width >> t.PlannedLevels, t.Info.Height >> t.PlannedLevels);
                    // Doubling the side makes a detail texture win over any other texture up to
                    // twice its size.
                    if (o.DetailFirst && t.Kind == TexKind.Detail) height *= 2;
                    long cost = t.MipBytesOut(t.PlannedLevels);
                    if (height > bestHeight ||
                        (height == bestHeight && cost > bestCost) ||
                        (height == bestHeight && cost == bestCost && best != null &&
                         string.CompareOrdinal(t.File.RelPath, best.File.RelPath) < 0))
                    {
                        best = t; bestHeight = height; bestCost = cost;
                    }
                }
                if (best == null) break; // everything is at its limit; the rest is locked as-is
                best.PlannedLevels++;
                dest -= bestCost;
            }

            // A side cap must hold: cut every texture that is still above it.
            if (o.MaxSize > 0)
                foreach (var t in a.Textures.Where(t => Shrinkable(t) && t.FixedSide == 0))
                    while (t.PlannedLevels + 1 < t.Info.Sizes && SideAt(t, t.PlannedLevels) > o.MaxSize)
                    {
                        // Unlike the greedy loop, this ignores the target and MinSize, so the
                        // result can end up under the target; it stops only at the last mip.
                        dest -= t.MipBytesOut(t.PlannedLevels);
                        t.PlannedLevels++;
                    }

            r.After = dest;
            // Fits is judged against the hard budget, not the possibly lower target.
            r.Fits = dest <= budget;
            // Counts a texture cut by any of the three passes, fixed side and side cap included.
            r.ShrunkCount = a.Textures.Count(t => t.PlannedLevels > 0);
            foreach (var f in a.Files)
            {
                int c = PlanResult.CategoryOf(f.RelPath);
                r.BeforeBy[c] += f.Size;
                // Texture files count at their planned size; other files at OutSize. Left-out
                // files count only on the before side.
                if (!f.Excluded) r.AfterBy[c] += f.Texture != null ? f.Texture.SizeAfter(f.Texture.PlannedLevels) : f.OutSize;
            }
            return r;
        }

        // Everything that is cut regardless of budget. Kept in its own method so the
        // "best fit" goal can reuse it by flipping Options.RemoveHands / RemoveNpcs.
        private static void LeaveOut(Addon a, Options o, PlanResult r)
        {
            // Clears reasons and new content from any earlier run, so each plan decides removals
            // afresh. An unused .vtx reason takes precedence over the junk reason.
            foreach (var f in a.Files)
            {
                r.Before += f.Size;
                f.NewContent = null;
                f.Reason = o.RemoveUnusedVtx && f.IsUnusedVtx
                    ? "model file GMod never loads (.dx80 / .sw .vtx)"
                    : o.RemoveJunk && f.IsJunk ? "marked to skip (addon.json's ignore list, Thumbs.db, desktop.ini)" : null;
            }

            // First-person and NPC models: their files are marked here, the lua that
            // refers to them is tidied further down.
            var removedKeys = new List<string>();
            // A file shared with a hands or NPC model keeps whichever reason was set first.
            foreach (var m in a.Models)
            {
                bool hand = o.RemoveHands && m.Role == ModelRole.Hands;
                bool npc = o.RemoveNpcs && m.Role == ModelRole.Npc;
                if (!hand && !npc) continue;
                removedKeys.Add(m.Key);
                if (hand) r.HandsLeftOut++; else r.NpcsLeftOut++;
                foreach (var f in m.Files)
                    if (f.Reason == null)
                        f.Reason = hand ? "first-person hands model" : "NPC model";
            }

            // A reachability walk over material paths, done only when models were read; without
            // that it would flag every model material.
            if (o.RemoveUnusedMaterials && a.Models.Count > 0 && a.ModelsReadable)
            {
                var keep = new HashSet<string>();
                var queue = new Queue<string>();
                // keep.Add refuses duplicates, so each path is queued and expanded once and
                // reference cycles between .vmt files end; empty strings are ignored.
                Action<string> use = k =>
                {
                    if (k.Length > 0 && keep.Add(k)) queue.Enqueue(k);
                };
                // Only models with at least one file still kept act as roots, so materials used
                // only by removed models become leftovers.
                foreach (var m in a.Models)
                    if (m.Files.Any(f => f.Reason == null))
                        foreach (var p in m.Materials) use(p);
                foreach (var p in a.Lua.Strings) use(p);
                foreach (var p in a.VmtRefs.Keys)
                    if (!p.StartsWith("models/")) use(p); // models' own textures are covered by .vmt contents
                while (queue.Count > 0)
                {
                    // Follows what each reached .vmt refers to, so a texture used through a chain
                    // of materials stays kept.
                    if (a.VmtRefs.TryGetValue(queue.Dequeue(), out var refs))
                        foreach (var p in refs) use(p);
                }
                foreach (var f in a.Files)
                {
                    if (f.Reason != null) continue;
                    string low = f.RelPath.ToLowerInvariant();
                    // Only .vmt and .vtf files under materials/models/ are ever flagged; every
                    // other material stays regardless of use.
                    if (!low.StartsWith("materials/models/")) continue;
                    if (!low.EndsWith(".vmt") && !low.EndsWith(".vtf")) continue;
                    string rel = Mdl.Norm(f.RelPath);
                    if (keep.Contains(rel)) continue;
                    // A normalized path ending in .hdr is kept when the same path without those
                    // four characters was reached.
                    if (rel.EndsWith(".hdr") && keep.Contains(rel.Substring(0, rel.Length - 4))) continue;
                    f.Reason = "leftover texture (no model, material or lua uses it)";
                    r.UnusedMaterials++;
                }
            }

            foreach (var f in a.Files)
            {
                // Excluded is derived only from Reason, so every removal above takes effect here
                // in one place.
                f.Excluded = f.Reason != null;
                if (f.Excluded) { r.RemovedCount++; r.RemovedBytes += f.Size; }
            }

            // Keep the lua in step with the removed models.
            if (removedKeys.Count > 0 || o.RemoveNpcs)
                foreach (var f in a.Files.Where(f => !f.Excluded && f.LuaText != null))
                {
                    // LuaTidy returns null when it has nothing to change, which leaves that file's
                    // content untouched.
                    string tidied = LuaTidy.Tidy(f.LuaText, removedKeys, o.RemoveNpcs);
                    if (tidied != null)
                    {
                        f.NewContent = Addon.Latin1.GetBytes(tidied);
                        r.LuaEdited++;
                    }
                }
            // Net byte change of the rewritten lua files; it is negative when the edits shrink
            // them.
            r.LuaGrowth = a.Files.Where(f => !f.Excluded && f.NewContent != null)
                                 .Sum(f => (long)f.NewContent.Length - f.Size);
        }

        // "Best fit": the optional removals start switched off and every combination of
        // them is planned in turn. A combination is capped by the sizes reached without
        // each of its choices; the plan with every choice applied is returned.
        public static PlanResult BestFit(Addon a, Options o, out Options used)
        {
            // Caps and the side cap are cleared because this method sets caps itself from earlier
            // combinations.
            var o1 = o.Copy();
            o1.MaxSize = 0;
            o1.CapBytes = 0;

            var choices = new List<Choice>();
            if (o1.RemoveHands && a.Models.Any(m => m.Role == ModelRole.Hands))
            {
                o1.RemoveHands = false;
                choices.Add(new Choice { Apply = t => t.RemoveHands = true });
            }
            if (o1.RemoveNpcs && (a.Lua.NpcEntries > 0 || a.Models.Any(m => m.Role == ModelRole.Npc)))
            {
                o1.RemoveNpcs = false;
                choices.Add(new Choice { Apply = t => t.RemoveNpcs = true });
            }
            // Each model with a fixed side becomes a choice of its own, as long as it
            // has a texture that can still be shrunk.
            if (o1.ModelSides != null)
            {
                // A copy, so the caller's dictionary keeps all its entries while taken-out models
                // become choices.
                var keep = new Dictionary<string, int>(o1.ModelSides);
                foreach (var m in a.Models)
                {
                    // Hands and NPC choices are added first, so they always fit under MaxChoices;
                    // models past the limit keep their fixed side unconditionally.
                    if (choices.Count >= MaxChoices) break;
                    if (!keep.TryGetValue(m.Key, out int n) || n <= 0) continue;
                    if (!a.TexturesOf(m).Any(Shrinkable)) continue;
                    keep.Remove(m.Key);
                    string key = m.Key; int side = n;
                    choices.Add(new Choice { Model = m, Side = side,
                        Apply = t => { t.ModelSides = new Dictionary<string, int>(t.ModelSides); t.ModelSides[key] = side; } });
                }
                // Models left in keep have a fixed side in every combination.
                o1.ModelSides = keep;
            }

            var texList = a.Textures;
            var texIndex = new Dictionary<TextureEntry, int>();
            for (int i = 0; i < texList.Count; i++) texIndex[texList[i]] = i;
            // Textures of always-fixed models never get side limits.
            var fixedTextures = new HashSet<TextureEntry>();
            foreach (var m in a.Models)
                if (o1.ModelSides != null && o1.ModelSides.ContainsKey(m.Key))
                    fixedTextures.UnionWith(a.TexturesOf(m));

            // Bit b of a mask means choice b is applied; with two choices, masks 0 to 3 cover
            // none, each alone and both.
            int total = 1 << choices.Count;
            var bytesAt = new long[total];
            var gotSide = new int[total, choices.Count];
            var sideCap = new int[total][];
            PlanResult last = null;
            used = o1;

            // Masks run upwards, and clearing a bit always gives a smaller mask, so every
            // combination this one depends on is already planned.
            for (int mask = 0; mask < total; mask++)
            {
                var t = o1.Copy();
                for (int b = 0; b < choices.Count; b++)
                    if ((mask & (1 << b)) != 0) choices[b].Apply(t);

                // The combinations without one of the choices that limit this one, and
                // the textures that stay out of the side limits.
                var ok = new List<int>();
                var model = new List<ModelInfo>();
                var unlimited = new HashSet<TextureEntry>(fixedTextures);
                for (int b = 0; b < choices.Count; b++)
                {
                    if ((mask & (1 << b)) == 0) continue;
                    int mm = mask & ~(1 << b);
                    var ch = choices[b];
                    // If the model's fixed side is no smaller than the biggest side it reached
                    // without the choice, the choice shrinks nothing there; that model's textures
                    // stay unlimited and the smaller combination sets no cap.
                    if (ch.Model != null && ch.Side >= gotSide[mm, b])
                    {
                        unlimited.UnionWith(a.TexturesOf(ch.Model));
                        continue;
                    }
                    ok.Add(mm);
                    if (ch.Model != null) model.Add(ch.Model);
                    // The size reached without this choice becomes the cap.
                    long c = bytesAt[mm];
                    // Zero means no cap, so a zero result sets none; several limiting combinations
                    // keep the smallest. For example, mask 3 is capped by the smaller of the
                    // results of masks 1 and 2.
                    if (c > 0) t.CapBytes = t.CapBytes == 0 ? c : Math.Min(t.CapBytes, c);
                }
                if (model.Count > 0)
                {
                    // A model's textures may not end up larger than they were in the
                    // combinations without it.
                    t.SideLimits = new Dictionary<TextureEntry, int>();
                    foreach (var tex in model.SelectMany(m => a.TexturesOf(m)).Distinct())
                    {
                        if (unlimited.Contains(tex)) continue;
                        int side = int.MaxValue;
                        // Each texture's limit is the smallest side it reached in any limiting
                        // combination without the model.
                        foreach (int mm in ok) side = Math.Min(side, sideCap[mm][texIndex[tex]]);
                        t.SideLimits[tex] = side;
                    }
                }

                // used ends up as the options of the last combination, the one with every choice
                // applied.
                last = Fit(a, t, out used);
                // Stored net of lua growth, matching how Plan adds LuaGrowth back to a cap.
                bytesAt[mask] = last.After - last.LuaGrowth;
                for (int b = 0; b < choices.Count; b++)
                    if (choices[b].Model != null)
                        gotSide[mask, b] = BiggestSide(a, choices[b].Model);
                var cap = new int[texList.Count];
                for (int i = 0; i < texList.Count; i++)
                    cap[i] = SideAt(texList[i], texList[i].PlannedLevels);
                sideCap[mask] = cap;
            }
            return last;
        }

        // Halve the minimum side until the plan fits its target.
        private static PlanResult Fit(Addon a, Options o, out Options used)
        {
            // used is a copy, so lowering MinSize never changes the caller's options.
            used = o.Copy();
            var planResult = Plan(a, used);
            if (planResult.After <= planResult.Target) return planResult;
            // With MinSize 512 the tries are 512, 256, 128 and 64; nothing below 64 is tried.
            for (int start = o.MinSize / 2; start >= 64; start /= 2)
            {
                used.MinSize = start;
                planResult = Plan(a, used);
                if (planResult.After <= planResult.Target) return planResult;
            }
            // Still too large: drop the cap and try again.
            if (o.CapBytes > 0)
            {
                var o2 = o.Copy();
                o2.CapBytes = 0;
                // The recursion repeats the whole halving without a cap, and its options come back
                // through used.
                return Fit(a, o2, out used);
            }
            // Nothing fits: the plan is rebuilt at the original MinSize and returned with After
            // above Target.
            used.MinSize = o.MinSize;
            return Plan(a, used);
        }

        /// <summary>
        /// Largest planned side among a model's shrinkable textures; 0 when none can be shrunk.
        /// </summary>
        public static int BiggestSide(Addon a, ModelInfo m)
        {
            int best = 0;
            foreach (var t in a.TexturesOf(m))
                if (Shrinkable(t)) best = Math.Max(best, SideAt(t, t.PlannedLevels));
            return best;
        }

        public static bool Shrinkable(TextureEntry t)
        {
            return !t.Locked && !t.File.Excluded && t.Info.Problem == null
                   && t.Kind != TexKind.Warp && t.Info.Sizes > 1;
        }

        private static int SideAt(TextureEntry t, int levels)
        {
            // Side in pixels after a number of halvings; 1024x512 after one level gives max(512,
            // 256) = 512.
            return Math.Max(t.Info.Width >> levels, t.Info.Height >> levels);
        }

        private static long ConvertSaving(TextureEntry t)
        {
            // Bytes saved by switching to ConvertTarget at the already planned level; zero or
            // negative means no gain.
            return t.SizeAfter(t.PlannedLevels) - t.Info.SizeAs(t.PlannedLevels, t.ConvertTarget);
        }

        // Biggest side among shrinkable textures without a fixed side.
        public static int LargestSide(Addon a, bool planned)
        {
            // With planned false this measures the uncut sizes, level 0.
            int best = 0;
            foreach (var t in a.Textures)
                if (Shrinkable(t) && t.FixedSide == 0) best = Math.Max(best, SideAt(t, planned ? t.PlannedLevels : 0));
            return best;
        }

        public static int SideNow(TextureEntry t)
        {
            // Non-shrinkable textures report 0 rather than their real size.
            if (!Shrinkable(t)) return 0;
            return SideAt(t, 0);
        }

        /// <summary>
        /// One optional removal for BestFit; Model and Side are only set for fixed-side model
        /// choices, and Apply switches the removal on in a copy of the options.
        /// </summary>
        private sealed class Choice
        {
            public Action<Options> Apply;
            public ModelInfo Model;
            public int Side;
        }
    }
}
