using System;
using System.Collections.Generic;
using System.Linq;

namespace GModAddonShrinker
{
    /// <summary>What the plan is asked to do. The defaults are what the command line does without flags.</summary>
    public sealed class Options
    {
        public double LimitMB = 24.9;
        /// <summary>The limit in bytes: SI megabytes, rounded down.</summary>
        public long LimitBytes { get { return (long)Math.Floor(LimitMB * 1e6); } }
        /// <summary>A tighter byte target from best fit; 0 = none.</summary>
        public long CapBytes;
        /// <summary>Textures are not cut below this side.</summary>
        public int MinSize = 512;
        /// <summary>Every texture is cut to at most this side; 0 = no side cap.</summary>
        public int MaxSize;
        public bool DetailFirst = true;
        public bool RemoveUnusedVtx = true;
        public bool RemoveJunk = true;
        public bool RemoveUnusedMaterials = true;
        public bool RemoveHands;
        public bool RemoveNpcs;
        public bool ConvertUncompressed = true;
        /// <summary>Model key -> the side its textures are set to; may be null.</summary>
        public Dictionary<string, int> ModelSides;
        /// <summary>Sides the textures of fixed-size models may not go past; may be null.</summary>
        public Dictionary<TextureEntry, int> SideLimits;

        public Options Copy()
        {
            var o = (Options)MemberwiseClone();
            if (ModelSides != null) o.ModelSides = new Dictionary<string, int>(ModelSides);
            if (SideLimits != null) o.SideLimits = new Dictionary<TextureEntry, int>(SideLimits);
            return o;
        }
    }

    /// <summary>What a plan comes to, in bytes and counts.</summary>
    public sealed class PlanResult
    {
        public long Before, After, Target, LuaGrowth, RemovedBytes;
        public bool Fits;
        public int ConvertedCount, ShrunkCount, RemovedCount, LuaEdited, UnusedMaterials, HandsLeftOut, NpcsLeftOut;
        /// <summary>Bytes by category: 0 models, 1 materials, 2 sounds, 3 everything else.</summary>
        public long[] BeforeBy = new long[4];
        public long[] AfterBy = new long[4];

        public static int CategoryOf(string relPath)
        {
            var p = relPath.Replace('\\', '/').ToLowerInvariant();
            return p.StartsWith("models/") ? 0 : p.StartsWith("materials/") ? 1 : p.StartsWith("sound/") ? 2 : 3;
        }
    }
}
