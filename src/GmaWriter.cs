/*
 * Produces a Garry's Mod .gma and checks which paths it may hold. Allowed matches a relative path
 * against the whitelist globs, and InfoJson builds the description text. Write streams the header,
 * then a file table with zero sizes and CRCs, then each entry's bytes. It loads each entry through
 * its delegate only when that entry's turn comes. It then seeks back and fills in each size and
 * CRC-32.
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
    /// Writes a .gma, the single file Garry's Mod publishes an addon as, in the layout GmaFile
    /// reads (version 3).
    /// </summary>
    public static class GmaWriter
    {
        // The paths Garry's Mod lets an addon hold; '*' matches anything, '/' included.
        static readonly string[] Whitelist = {
            "lua/*.lua", "scenes/*.vcd", "particles/*.pcf", "resource/fonts/*.ttf", "scripts/vehicles/*.txt",
            "resource/localization/*/*.properties", "maps/*.bsp", "maps/*.lmp", "maps/*.nav", "maps/*.ain", "maps/thumb/*.png",
            "sound/*.wav", "sound/*.mp3", "sound/*.ogg",
            "materials/*.vmt", "materials/*.vtf", "materials/*.png", "materials/*.jpg", "materials/*.jpeg", "materials/colorcorrection/*.raw",
            "models/*.mdl", "models/*.vtx", "models/*.phy", "models/*.ani", "models/*.vvd",
            "gamemodes/*/*.txt", "gamemodes/*/*.fgd", "gamemodes/*/logo.png", "gamemodes/*/icon24.png",
            "gamemodes/*/gamemode/*.lua", "gamemodes/*/entities/effects/*.lua", "gamemodes/*/entities/weapons/*.lua",
            "gamemodes/*/entities/entities/*.lua", "gamemodes/*/backgrounds/*.png", "gamemodes/*/backgrounds/*.jpg",
            "gamemodes/*/backgrounds/*.jpeg", "gamemodes/*/content/models/*.mdl", "gamemodes/*/content/models/*.vtx",
            "gamemodes/*/content/models/*.phy", "gamemodes/*/content/models/*.ani", "gamemodes/*/content/models/*.vvd",
            "gamemodes/*/content/materials/*.vmt", "gamemodes/*/content/materials/*.vtf", "gamemodes/*/content/materials/*.png",
            "gamemodes/*/content/materials/*.jpg", "gamemodes/*/content/materials/*.jpeg", "gamemodes/*/content/scenes/*.vcd",
            "gamemodes/*/content/particles/*.pcf", "gamemodes/*/content/resource/fonts/*.ttf",
            "gamemodes/*/content/scripts/vehicles/*.txt", "gamemodes/*/content/resource/localization/*/*.properties",
            "gamemodes/*/content/maps/*.bsp", "gamemodes/*/content/maps/*.nav", "gamemodes/*/content/maps/*.ain",
            "gamemodes/*/content/maps/thumb/*.png", "gamemodes/*/content/sound/*.wav", "gamemodes/*/content/sound/*.mp3",
            "gamemodes/*/content/sound/*.ogg", "data_static/*.txt", "data_static/*.dat", "data_static/*.json",
            "data_static/*.xml", "data_static/*.csv", "shaders/fxc/*.vcs",
        };

        static readonly Regex[] Patterns = Whitelist
            .Select(w => new Regex("^" + Regex.Escape(w).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)).ToArray();

        /// <summary>Whether Garry's Mod lets an addon .gma hold this path.</summary>
        public static bool Allowed(string relPath)
        {
            // Backslashes are turned into '/' first, so Windows-style paths match the same globs.
            var p = relPath.Replace('\\', '/');
            return Patterns.Any(r => r.IsMatch(p));
        }

        /// <summary>The addon.json-style text a .gma carries as its description.</summary>
        public static string InfoJson(string description, string type, List<string> tags)
        {
            // A null description becomes "" and null tags an empty list; type is written as given.
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "description", description ?? "" },
                { "type", type },
                { "tags", tags ?? new List<string>() }
            });
        }

        /// <summary>
        /// Writes the .gma, loading each entry once; progress gets (index, count, path) per file
        /// and (count, count, "Done") at the end. Returns the file's size in bytes.
        /// </summary>
        public static long Write(string output, string title, string infoJson, List<KeyValuePair<string, Func<byte[]>>> entries,
            Action<int, int, string> progress)
        {
            // UTF-8 without a byte order mark; BinaryWriter writes integers little-endian.
            var utf8 = new UTF8Encoding(false);
            using (var fs = new FileStream(output, FileMode.Create))
            using (var w = new BinaryWriter(fs, utf8))
            {
                // Every header and table string is UTF-8 followed by a NUL byte, and a null string
                // is written as empty.
                Action<string> str = s => { w.Write(utf8.GetBytes(s ?? "")); w.Write((byte)0); };
                w.Write(Encoding.ASCII.GetBytes("GMAD"));
                w.Write((byte)3);
                w.Write(0UL); // steamid
                // Seconds since the Unix epoch, cut to a whole number by the cast.
                w.Write((ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
                str(""); // no required content
                str(title);
                str(infoJson);
                str("Author Name");
                w.Write(1); // addon version
                // The table is written with sizes and CRCs of zero, then filled in once each
                // entry has been loaded and written after it.
                var slots = new long[entries.Count];
                for (int i = 0; i < entries.Count; i++)
                {
                    // Entry numbers start at 1 because a number of 0 marks the end of the table,
                    // written after the loop.
                    w.Write((uint)(i + 1));
                    str(entries[i].Key);
                    // Records where this entry's int64 size sits, with its uint32 CRC right after
                    // it, for the back-fill at the end.
                    slots[i] = fs.Position;
                    w.Write(0L);
                    w.Write(0U);
                }
                w.Write(0U);
                var sizes = new long[entries.Count];
                var crcs = new uint[entries.Count];
                for (int i = 0; i < entries.Count; i++)
                {
                    if (progress != null) progress(i, entries.Count, entries[i].Key);
                    // Each loader is called once, here, and its bytes are written straight after
                    // the table in entry order.
                    byte[] data = entries[i].Value();
                    w.Write(data);
                    sizes[i] = data.Length;
                    crcs[i] = Crc32(data);
                }
                w.Write(0U); // no CRC of the whole file
                // The length is taken before the back-fill moves Position, so it is the file's
                // full size.
                long length = fs.Position;
                for (int i = 0; i < entries.Count; i++)
                {
                    // Overwrites the zero size and CRC placeholders in place; the file's length
                    // does not change.
                    fs.Position = slots[i];
                    w.Write(sizes[i]);
                    w.Write(crcs[i]);
                }
                if (progress != null) progress(entries.Count, entries.Count, "Done");
                return length;
            }
        }

        /// <summary>
        /// Built on first use and reused for every later Crc32 call.
        /// </summary>
        static uint[] table;

        static uint Crc32(byte[] data)
        {
            if (table == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    // Builds the standard reflected CRC-32 table from polynomial 0xEDB88320, one
                    // entry per byte value.
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                table = t;
            }
            // Starting from all ones and inverting at the end gives the usual CRC-32 value that
            // zip and PNG also use.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data) crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }
    }
}
