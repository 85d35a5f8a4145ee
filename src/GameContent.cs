using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GModAddonShrinker {
	/// <summary>
	/// GMod's own base content, read from its VPK archives so that materials a model
	/// references can be found even when the pack doesn't ship them.
	///
	/// The VPK format:
	///   dir vpk    : magic, version(1|2), treeSize, [v2: 16 bytes of hashes], then a
	///                null-terminated tree: extension, directory, filename, 18-byte
	///                entry {crc, preload(u16), archive(u16), offset(u32), length(u32),
	///                terminator(u16)}, preload bytes inline.
	///   archive vpk_NNN: the bytes, no header.
	/// Entries in archive 0x7fff live in the dir file itself, after the tree. The map
	/// is built lazily, on first use.
	/// </summary>
	public static class GameContent {
		sealed class Entry { public string Archive; public long Offset; public int Length; public byte[] Preload; }

		static readonly object gate = new object();
		static Dictionary<string, Entry> index;   // lower-cased, "/" separated, with extension; null = not loaded yet
		static string gmod;

		public static void Load() {
			lock (gate) {
				// The index is built once. An empty index after a failed folder lookup also counts
				// as loaded and is never retried.
				if (index != null) return;
				index = new Dictionary<string, Entry>(StringComparer.Ordinal);
				// Failing to find the game is treated the same as the game being absent.
				try { gmod = Workshop.GModFolder(); } catch { gmod = null; }
				if (gmod == null) return;

				var roots = new[] { Path.Combine(gmod, "garrysmod"), Path.Combine(gmod, "sourceengine") };
				foreach (var root in roots.Where(Directory.Exists)) {
					// The fixed order, garrysmod before sourceengine and then by name, makes
					// "first VPK wins" repeatable.
					foreach (var dir in Directory.GetFiles(root, "*_dir.vpk").OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
						// Sound archives hold no models or materials, so they are not read.
						if (Path.GetFileName(dir).IndexOf("sound", StringComparison.OrdinalIgnoreCase) >= 0) continue;
						try { ReadVpk(dir); } catch { } // a locked or odd vpk costs us entries, never the run
					}
				}
			}
		}

		/// <summary>
		/// Reading this property triggers loading.
		/// </summary>
		public static bool Available { get { Load(); return gmod != null; } }

		// ---------------- VPK directory ----------------

		static string CStr(BinaryReader r) {
			var sb = new StringBuilder();
			// Each byte becomes one char, so names are read one byte per character.
			for (byte c = r.ReadByte(); c != 0; c = r.ReadByte()) sb.Append((char)c);
			return sb.ToString();
		}

		static void ReadVpk(string dirFile) {
			using (var fs = File.OpenRead(dirFile))
			using (var r = new BinaryReader(fs)) {
				if (r.ReadUInt32() != 0x55aa1234) return;
				uint version = r.ReadUInt32(), treeSize = r.ReadUInt32();
				if (version == 2) r.ReadBytes(16); else if (version != 1) return;
				// Entries stored in the dir file itself have offsets counted from the end of the
				// tree.
				long dataStart = fs.Position + treeSize;
				string basePath = dirFile.Substring(0, dirFile.Length - "_dir.vpk".Length);

				// Each level of the tree ends with an empty string.
				for (string ext = CStr(r); ext.Length > 0; ext = CStr(r)) {
					for (string dir = CStr(r); dir.Length > 0; dir = CStr(r)) {
						for (string file = CStr(r); file.Length > 0; file = CStr(r)) {
							r.ReadUInt32();            // crc
							int preloadLen = r.ReadUInt16();
							int archive = r.ReadUInt16();
							long offset = r.ReadUInt32();
							int length = (int)r.ReadUInt32();
							r.ReadUInt16();            // terminator 0xffff
							// Preload bytes are read even for skipped entries, so the reader stays
							// aligned with the next entry.
							byte[] pre = preloadLen > 0 ? r.ReadBytes(preloadLen) : null;

							string e = ext.ToLowerInvariant();
							if (e != "vmt" && e != "vtf") continue;   // only materials and textures are kept
							// A blank directory gives no prefix. Directory "materials/x", file "y"
							// and extension "vmt" give "materials/x/y.vmt".
							string key = ((dir.Trim() == "" ? "" : dir.Trim() + "/") + file + "." + e)
								.ToLowerInvariant().Replace('\\', '/');
							if (index.ContainsKey(key)) continue;      // first VPK wins
							index[key] = new Entry {
								Archive = archive == 0x7fff ? dirFile : basePath + "_" + archive.ToString("000") + ".vpk",
								Offset = archive == 0x7fff ? dataStart + offset : offset,
								Length = length, Preload = pre,
							};
						}
					}
				}
			}
		}

		// ---------------- lookup ----------------

		/// <summary>
		/// The loose-file path under garrysmod. A loose file wins over the VPK.
		/// </summary>
		static string Loose(string rel) {
			return gmod == null ? null : Path.Combine(gmod, "garrysmod", rel.Replace('/', '\\'));
		}

		public static bool Exists(string rel) {
			Load();
			if (gmod == null) return false;
			// The key must already be lower-case and "/" separated to match the index.
			if (index.ContainsKey(rel)) return true;
			try { return File.Exists(Loose(rel)); } catch { return false; }
		}

		public static byte[] Read(string rel) {
			Load();
			if (gmod == null) return null;
			try {
				string loose = Loose(rel);
				// A loose file wins over the VPK copy.
				if (File.Exists(loose)) return File.ReadAllBytes(loose);

				Entry e;
				if (!index.TryGetValue(rel, out e)) return null;
				// The whole file is its preload bytes followed by its archive bytes.
				int pre = e.Preload != null ? e.Preload.Length : 0;
				var b = new byte[pre + e.Length];
				if (pre > 0) Buffer.BlockCopy(e.Preload, 0, b, 0, pre);
				if (e.Length > 0) using (var f = File.OpenRead(e.Archive)) {
					f.Position = e.Offset;
					for (int got = 0; got < e.Length; ) {
						int n = f.Read(b, pre + got, e.Length - got);
						// A short archive gives null rather than a partial file.
						if (n <= 0) return null;
						got += n;
					}
				}
				return b;
			} catch { return null; }
		}
	}
}
