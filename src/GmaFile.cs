using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace GModAddonShrinker
{
    /// <summary>One file in a .gma's table.</summary>
    public sealed class GmaEntry
    {
        public string Name;
        public long Size;
        public uint Crc;
        public long Offset; // from the start of the file data
    }

    /// <summary>
    /// A .gma's header and file table. Entry offsets count from DataStart.
    /// </summary>
    public sealed class GmaFile
    {
        public string Title;
        public string Description;
        public string Author;
        public string Type;
        // Filled from the description when it holds JSON.
        public List<string> Tags = new List<string>();
        public long DataStart;
        public List<GmaEntry> Entries = new List<GmaEntry>();

        /// <summary>Validates the whole table before the caller trusts the offsets.</summary>
        public static GmaFile Read(Stream s)
        {
            // A file cut short anywhere in the header surfaces as this one readable message.
            try { return ReadHeader(s); }
            catch (EndOfStreamException) { throw new InvalidDataException("The .gma file is cut short (an incomplete download?)."); }
        }

        static GmaFile ReadHeader(Stream s)
        {
            var br = new BinaryReader(s, Encoding.UTF8, leaveOpen: true);
            var magic = br.ReadBytes(4);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, hence
            // the length check.
            if (magic.Length < 4 || magic[0] != 'G' || magic[1] != 'M' || magic[2] != 'A' || magic[3] != 'D')
                throw new InvalidDataException("This isn't a GMod addon (.gma) file.");
            int version = br.ReadByte();
            // Versions 0 to 3 are accepted.
            if (version > 3)
                throw new InvalidDataException("This .gma uses a newer format (version " + version + ") than this app understands.");
            br.ReadUInt64(); // steamid
            br.ReadUInt64(); // timestamp
            if (version > 1)
                while (ReadString(br).Length > 0) { } // v2+: required content list, ended by an empty string
            var g = new GmaFile();
            g.Title = ReadString(br);
            g.Description = ReadString(br);
            g.Author = ReadString(br);
            br.ReadInt32(); // addon version, unused
            long pos = 0;
            while (true)
            {
                // A zero ends the table. Any other value is read and not used.
                uint num = br.ReadUInt32();
                if (num == 0) break;
                // Entries sit back to back in table order. Sizes 10 and 20 give offsets 0 and 10,
                // with 30 bytes of data in all.
                var e = new GmaEntry { Name = ReadString(br), Size = br.ReadInt64(), Crc = br.ReadUInt32(), Offset = pos };
                // A negative size would move every later offset backwards.
                if (e.Size < 0) throw new InvalidDataException("The .gma file table is damaged.");
                pos += e.Size;
                g.Entries.Add(e);
            }
            g.DataStart = s.Position;
            // This check runs only when the stream can report its length.
            if (s.CanSeek && g.DataStart + pos > s.Length)
                throw new InvalidDataException("The .gma file is cut short (an incomplete download?).");
            // When the description is JSON, its inner "description" replaces the raw text.
            g.ReadInfoJson();
            return g;
        }

        void ReadInfoJson()
        {
            string t = (Description ?? "").Trim();
            if (!t.StartsWith("{")) return;
            try
            {
                // Bad JSON is ignored, and fields of the wrong type are skipped, leaving the
                // values as read.
                var d = new JavaScriptSerializer().DeserializeObject(t) as Dictionary<string, object>;
                if (d == null) return;
                object v;
                if (d.TryGetValue("type", out v) && v is string) Type = (string)v;
                if (d.TryGetValue("tags", out v) && v is object[]) Tags = ((object[])v).OfType<string>().ToList();
                if (d.TryGetValue("description", out v) && v is string) Description = (string)v;
            }
            catch { }
        }

        static string ReadString(BinaryReader br)
        {
            // The rest of the header can't be trusted once a string runs on, so cap it and
            // fail loudly rather than wandering the rest of the file.
            var buf = new List<byte>();
            while (true)
            {
                byte b = br.ReadByte();
                if (b == 0) break;
                buf.Add(b);
                // Strings are capped at just over 1 MiB.
                if (buf.Count > 1024 * 1024) throw new InvalidDataException("The .gma header is damaged.");
            }
            // Invalid UTF-8 becomes replacement characters rather than an error.
            return Encoding.UTF8.GetString(buf.ToArray());
        }

        /// <summary>The entry's bytes, copied in pieces so the whole file isn't in memory.</summary>
        public void CopyEntry(Stream gma, GmaEntry e, Stream dest)
        {
            // The gma stream must be seekable, and its position is left at the end of the entry.
            gma.Position = DataStart + e.Offset;
            var buf = new byte[81920];
            long left = e.Size;
            while (left > 0)
            {
                // The cast can't overflow because the count is capped at the buffer's length.
                int n = gma.Read(buf, 0, (int)Math.Min(buf.Length, left));
                if (n <= 0) throw new EndOfStreamException("The .gma file is cut short.");
                dest.Write(buf, 0, n);
                left -= n;
            }
        }

        public byte[] ReadEntry(Stream gma, GmaEntry e)
        {
            using (var ms = new MemoryStream((int)e.Size)) { CopyEntry(gma, e, ms); return ms.ToArray(); }
        }

        // What Windows won't let a file be called, and names with extra dots before the real
        // extension still can't be made.
        static readonly string[] Reserved = {
            "con","prn","aux","nul","com1","com2","com3","com4","com5","com6","com7","com8","com9",
            "lpt1","lpt2","lpt3","lpt4","lpt5","lpt6","lpt7","lpt8","lpt9" };

        /// <summary>The entry's path as it'd appear on disk, or null when it's unusable.</summary>
        public static string SafeRelPath(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var p = name.Replace('\\', '/');
            if (p.StartsWith("/") || p.Contains(":")) return null; // absolute, or C:\ on Windows
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (var part in p.Split('/'))
            {
                // Empty parts (from "a//b" or a trailing slash), "." and ".." are rejected, so a
                // path can't climb out of its folder.
                if (part.Length == 0 || part == "." || part == "..") return null;
                if (part.EndsWith(".") || part.EndsWith(" ")) return null; // Windows treats these as the same folder as the one without them
                if (part.IndexOfAny(bad) >= 0) return null;
                // The stem runs up to the first dot, so "con.txt" and "con.tar.gz" both match
                // "con".
                var stem = part.Split('.')[0];
                if (Reserved.Contains(stem, StringComparer.OrdinalIgnoreCase)) return null;
            }
            return p;
        }

        /// <summary>The .gma behind a download: a .bin is LZMA-decompressed into a temp file
        /// that is deleted when the stream closes; anything else is opened as it is.</summary>
        public static Stream OpenDownload(string path)
        {
            if (!path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                return File.OpenRead(path);
            // A fresh random name keeps concurrent opens apart, and CreateNew never overwrites an
            // existing file.
            string tmp = Path.Combine(Path.GetTempPath(), "gc-forge-" + Guid.NewGuid().ToString("N") + ".gma");
            try
            {
                using (var src = File.OpenRead(path))
                using (var dest = new FileStream(tmp, FileMode.CreateNew))
                    Lzma.Decode(src, dest);
                // The temp file lives only as long as this stream, so the caller must dispose it.
                return new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                    4096, FileOptions.DeleteOnClose);
            }
            catch
            {
                // A failed delete is swallowed so the decode error is the one that propagates.
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }
    }
}
