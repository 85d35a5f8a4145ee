using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace GModAddonShrinker
{
    /// <summary>One Workshop item, as Steam's web API describes it.</summary>
    public sealed class WorkshopItem
    {
        public ulong Id;
        /// <summary>The id that was looked up: a collection's id for its members.</summary>
        public ulong SourceId;
        public string Name, Url, Collection, PreviewUrl;
        /// <summary>Why it can't go into a pack; null when it can.</summary>
        public string Problem;
        /// <summary>The downloaded .gma (or .bin).</summary>
        public string DownloadPath;
        public long Size;
    }

    /// <summary>What PackBuilder made.</summary>
    public sealed class PackResult
    {
        public string Folder;
        public int Items, FileCount, SharedCount;
        public long Bytes;
        public List<string> Clashes = new List<string>();
        public List<string> Skipped = new List<string>();
    }

    /// <summary>Workshop links, Steam's web API and where Steam keeps Garry's Mod and its downloads.</summary>
    public static class Workshop
    {
        /// <summary>Steam's web API; the environment variable GCFORGE_STEAM_WEB_API points it elsewhere.</summary>
        static string WebApi
        {
            get { return (Environment.GetEnvironmentVariable("GCFORGE_STEAM_WEB_API") ?? "https://api.steampowered.com").TrimEnd('/'); }
        }

        static readonly Regex LinkId = new Regex(@"^https?://(www\.)?steamcommunity\.com/(sharedfiles|workshop)/filedetails/?\?(.*&)?id=(\d+)", RegexOptions.IgnoreCase);

        /// <summary>The Workshop ids in pasted text: item links and bare ids, each once, in order.</summary>
        public static List<ulong> ParseIds(string text)
        {
            var ids = new List<ulong>();
            foreach (var word in (text ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var w = word.Trim('"', '\'', '<', '>', '(', ')');
                var m = LinkId.Match(w.StartsWith("steamcommunity.com", StringComparison.OrdinalIgnoreCase) ? "https://" + w : w);
                ulong id;
                if (ulong.TryParse(m.Success ? m.Groups[4].Value : w, out id) && (m.Success || w.All(char.IsDigit)) && id > 0 && !ids.Contains(id))
                    ids.Add(id);
            }
            return ids;
        }

        static Dictionary<string, object> Post(string call, string countName, IList<ulong> ids)
        {
            var form = new NameValueCollection { { countName, ids.Count.ToString() } };
            for (int i = 0; i < ids.Count; i++) form.Add("publishedfileids[" + i + "]", ids[i].ToString());
            try
            {
                using (var web = new WebClient())
                {
                    var bytes = web.UploadValues(WebApi + "/ISteamRemoteStorage/" + call + "/v1/", "POST", form);
                    var d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(Encoding.UTF8.GetString(bytes)) as Dictionary<string, object>;
                    object r;
                    if (d == null || !d.TryGetValue("response", out r) || !(r is Dictionary<string, object>))
                        throw new InvalidDataException("Steam's answer made no sense.");
                    return (Dictionary<string, object>)r;
                }
            }
            catch (WebException ex) { throw new Exception("Couldn't reach the Steam Workshop (" + ex.Message.TrimEnd('.') + ")."); }
        }

        static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> d, string name)
        {
            object v;
            return d.TryGetValue(name, out v) && v is object[] ? ((object[])v).OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
        }

        static string Str(Dictionary<string, object> d, string name)
        {
            object v;
            return d.TryGetValue(name, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        static ulong Num(Dictionary<string, object> d, string name)
        {
            ulong n;
            return ulong.TryParse(Str(d, name), out n) ? n : 0;
        }

        /// <summary>
        /// Looks the ids up in one batch: a collection gives its members, in its own order. An
        /// item that can't go into a pack carries its Problem. A failed request throws.
        /// </summary>
        public static List<WorkshopItem> Lookup(IList<ulong> ids)
        {
            var members = new Dictionary<ulong, List<ulong>>();
            foreach (var c in List(Post("GetCollectionDetails", "collectioncount", ids), "collectiondetails"))
                if (Num(c, "result") == 1 && List(c, "children").Any())
                    members[Num(c, "publishedfileid")] = List(c, "children").Where(x => Num(x, "filetype") == 0)
                        .OrderBy(x => Num(x, "sortorder")).Select(x => Num(x, "publishedfileid")).ToList();

            var all = ids.Concat(members.Values.SelectMany(v => v)).Distinct().ToList();
            var details = new Dictionary<ulong, Dictionary<string, object>>();
            foreach (var d in List(Post("GetPublishedFileDetails", "itemcount", all), "publishedfiledetails"))
                details[Num(d, "publishedfileid")] = d;

            var items = new List<WorkshopItem>();
            foreach (var id in ids)
            {
                List<ulong> children;
                if (!members.TryGetValue(id, out children)) { items.Add(Item(id, id, null, details)); continue; }
                Dictionary<string, object> c;
                string title = details.TryGetValue(id, out c) ? Str(c, "title") : null;
                foreach (var child in children) items.Add(Item(child, id, title ?? "collection " + id, details));
            }
            return items;
        }

        static WorkshopItem Item(ulong id, ulong source, string collection, Dictionary<ulong, Dictionary<string, object>> details)
        {
            var it = new WorkshopItem { Id = id, SourceId = source, Collection = collection, Url = WorkshopUpload.ItemUrl(id), Name = "Workshop item " + id };
            Dictionary<string, object> d;
            if (!details.TryGetValue(id, out d) || Num(d, "result") != 1) { it.Problem = "not found on the Workshop (removed, or not public)"; return it; }
            it.Name = Str(d, "title");
            it.Size = (long)Num(d, "file_size");
            var preview = Str(d, "preview_url");
            it.PreviewUrl = string.IsNullOrEmpty(preview) ? null : preview;
            var tags = List(d, "tags").Select(t => Str(t, "tag")).ToList();
            if (Num(d, "consumer_app_id") != 4000) it.Problem = "not a Garry's Mod item";
            else if (Num(d, "banned") != 0) it.Problem = "banned from the Workshop";
            else if (!tags.Contains("Addon", StringComparer.OrdinalIgnoreCase)) it.Problem = "not an addon (" + (tags.Count > 0 ? string.Join(", ", tags) : "no type") + ")";
            return it;
        }

        /// <summary>Garry's Mod's folder in the Steam libraries that Steam records, or null.</summary>
        public static string GModFolder()
        {
            string steam;
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                steam = key == null ? null : key.GetValue("SteamPath") as string;
            if (string.IsNullOrEmpty(steam) || !Directory.Exists(steam)) return null;
            var libraries = new List<string> { steam };
            var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""(?:path|\d+)""\s+""([^""]+)"""))
                    libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            foreach (var lib in libraries)
            {
                var gmod = Path.Combine(lib, "steamapps", "common", "GarrysMod");
                if (Directory.Exists(gmod)) return gmod;
            }
            return null;
        }

        /// <summary>The copy Steam keeps of an item in Garry's Mod's library, or null.</summary>
        public static string FindCached(ulong id)
        {
            var gmod = GModFolder();
            if (gmod == null) return null;
            // GarrysMod sits in steamapps/common, and the downloads in steamapps/workshop.
            var steamapps = Path.GetDirectoryName(Path.GetDirectoryName(gmod));
            return FindDownloadIn(Path.Combine(steamapps, "workshop", "content", "4000", id.ToString()));
        }

        /// <summary>The .gma, or else the .bin, in a download folder; null when there's none.</summary>
        public static string FindDownloadIn(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
            return Directory.GetFiles(folder, "*.gma").OrderBy(p => p, StringComparer.Ordinal).FirstOrDefault()
                ?? Directory.GetFiles(folder, "*.bin").OrderBy(p => p, StringComparer.Ordinal).FirstOrDefault();
        }
    }
}
