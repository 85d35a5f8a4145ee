using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GModAddonShrinker {
	/// <summary>
	/// Merges a list of workshop downloads into one folder Garry's Mod can publish,
	/// together with a generated <c>addon.json</c>.
	/// </summary>
	public static class PackBuilder {
		/// <summary>Where auto-named packs get built; when unset, a folder under Documents.</summary>
		public static string OutputParent;
		public static string DefaultParent() {
			// When no output parent has been set, packs go to a "GC Forge" folder under the user's
			// Documents folder.
			return OutputParent ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GC Forge");
		}

		/// <summary>A collection's name made into a folder name.</summary>
		public static string SafeFolderName(string name) {
			var bad = Path.GetInvalidFileNameChars();
			// Each invalid file-name character becomes an underscore, then trailing dots and
			// spaces are trimmed. For example "A:B. " becomes "A_B". A null name counts as empty.
			var s = new string((name ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
			// A name with nothing left after cleaning still gets a usable folder name.
			return s.Length > 0 ? s : "Workshop pack";
		}

		public static string NewPackFolder(string parent, string name) {
			var safe = SafeFolderName(name);
			var candidate = Path.Combine(parent, safe);
			// Numbering starts at 2, so the first duplicate of "Pack" is "Pack (2)".
			var n = 2;
			// A new pack never reuses an existing folder or file name.
			while (Directory.Exists(candidate) || File.Exists(candidate))
				candidate = Path.Combine(parent, safe + " (" + (n++) + ")");
			return candidate;
		}

		/// <summary>
		/// Merge every item in <paramref name="items"/> into <paramref name="folder"/>.
		/// First copy of a path wins, and every differing loser is recorded as a clash.
		/// </summary>
		public static PackResult Build(IList<WorkshopItem> items, string folder, string packName, Action<int, string> status, CancellationToken cancel) {
			// Whether this call created the folder decides whether a failure may delete it.
			var fresh = !Directory.Exists(folder);
			// Merging into a folder that already has files would mix old and new content, so a
			// non-empty folder is refused.
			if (!fresh && Directory.EnumerateFileSystemEntries(folder).Any())
				throw new InvalidOperationException("The pack folder already exists and isn't empty.");
			Directory.CreateDirectory(folder);

			try {
				var r = new PackResult { Folder = folder, Items = items.Count };
				// Keys are compared case-insensitively, so two paths that differ only in case
				// count as the same file.
				var owner = new Dictionary<string, WorkshopItem>(StringComparer.OrdinalIgnoreCase);
				string type = null; List<string> tags = null;

				for (var i = 0; i < items.Count; i++) {
					var it = items[i];
					if (status != null) status(i, it.Name);

					using (var src = GmaFile.OpenDownload(it.DownloadPath)) {
						var gma = GmaFile.Read(src);
						// The pack takes its type and tags from the first item that has a type.
						if (type == null && !string.IsNullOrEmpty(gma.Type)) { type = gma.Type; tags = gma.Tags; }

						foreach (var e in gma.Entries) {
							// Cancellation is checked on every entry. The exception reaches the
							// catch below, which removes a folder this call created.
							cancel.ThrowIfCancellationRequested();
							var rel = GmaFile.SafeRelPath(e.Name);
							var target = rel == null ? null : Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar));
							// The item's own addon.json is excluded because the pack writes its
							// own one at the end.
							if (rel == null || rel.Equals("addon.json", StringComparison.OrdinalIgnoreCase) || !Builder.IsInside(target, folder)) {
								// An unsafe path or the item's own addon.json: recorded rather than silently dropped.
								r.Skipped.Add(e.Name + "  (in " + it.Name + ")");
								continue;
							}

							if (owner.TryGetValue(rel, out var winner)) {
								// An identical copy is shared content, not a clash. Only a difference is a clash.
								if (new FileInfo(target).Length == e.Size && File.ReadAllBytes(target).SequenceEqual(gma.ReadEntry(src, e)))
									r.SharedCount++;
								else
									r.Clashes.Add(rel + "  (kept the one from " + winner.Name + ", left out the one from " + it.Name + ")");
								continue;
							}

							Directory.CreateDirectory(Path.GetDirectoryName(target));
							// CreateNew never overwrites; a file already at the target makes the
							// build fail.
							using (var outs = new FileStream(target, FileMode.CreateNew))
								gma.CopyEntry(src, e, outs);
							// The owner is recorded only after the copy succeeds.
							owner[rel] = it;
							r.FileCount++; r.Bytes += e.Size;
						}
					}
				}

				// The manifest is written last, after every entry is in place, as UTF-8 without a
				// byte order mark.
				File.WriteAllText(Path.Combine(folder, "addon.json"), AddonJson(packName, type, tags, items), new UTF8Encoding(false));
				return r;
			} catch {
				// A folder this very call created is removed again; one that already existed is left alone.
				if (fresh) { try { Directory.Delete(folder, true); } catch { } }
				throw;
			}
		}

		static string AddonJson(string title, string type, List<string> tags, IList<WorkshopItem> items) {
			var desc = new StringBuilder("Includes:");
			foreach (var it in items) desc.Append("\n- " + it.Name + " (" + it.Url + ")");
			// A missing type becomes "model", and only the first two tags are kept. For example,
			// tags [a, b, c] give ["a", "b"].
			return "{\n\t\"title\": " + Json(title) + ",\n\t\"type\": " + Json(string.IsNullOrEmpty(type) ? "model" : type) +
				",\n\t\"tags\": [" + string.Join(", ", (tags ?? new List<string>()).Take(2).Select(Json)) + "],\n" +
				"\t\"ignore\": [\"*.psd\", \"*.vcproj\", \"*.svn*\"],\n\t\"description\": " + Json(desc.ToString()) + "\n}\n";
		}

		/// <summary>Rewrite a pack's title without touching the rest of its addon.json.</summary>
		public static bool SetTitle(string folder, string title) {
			var f = Path.Combine(folder, "addon.json");
			if (!File.Exists(f)) return false;
			var t = File.ReadAllText(f);
			// Group 1 holds the "title" key, the colon and any whitespace. The value that follows
			// may contain escaped quotes, such as \".
			var rx = new Regex(@"(""title""\s*:\s*)""(?:[^""\\]|\\.)*""");
			if (!rx.IsMatch(t)) return false;
			var safe = Json(title);
			// Only the first match is replaced, and the key part is kept exactly as it was
			// written.
			t = rx.Replace(t, m => m.Groups[1].Value + safe, 1);
			File.WriteAllText(f, t, new UTF8Encoding(false));
			return true;
		}

		static string Json(string s) {
			var sb = new StringBuilder("\"");
			foreach (var c in s ?? "")
				switch (c) {
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default: if (c < ' ') sb.Append("\\u" + ((int)c).ToString("x4")); else sb.Append(c); break;
				}
			return sb.Append('"').ToString();
		}
	}
}
