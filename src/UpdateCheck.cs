using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GModAddonShrinker
{
    /// <summary>
    /// Asks the program's release feed whether a newer version is out. The feed's address is the
    /// environment variable GCFORGE_UPDATE_URL, else the program's own site.
    /// </summary>
    public static class UpdateCheck
    {
        public sealed class Release
        {
            public string Version, Page, Notes;
        }

        static string FeedUrl
        {
            get { return Environment.GetEnvironmentVariable("GCFORGE_UPDATE_URL") ?? "https://forge.example/latest.json"; }
        }

        static Version Current { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        /// <summary>The running version, as "1.2.3".</summary>
        public static string CurrentText { get { return Current.ToString(3); } }

        /// <summary>The newest release when it is newer than this one; null otherwise, offline or on a bad answer.</summary>
        public static async Task<Release> NewerAsync()
        {
            try
            {
                string json;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                    json = await http.GetStringAsync(FeedUrl).ConfigureAwait(false);
                var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object v, page, notes;
                Version latest;
                if (d == null || !d.TryGetValue("version", out v) || !System.Version.TryParse(v as string, out latest)) return null;
                if (latest <= Current) return null;
                d.TryGetValue("page", out page);
                d.TryGetValue("notes", out notes);
                return new Release { Version = (string)v, Page = page as string, Notes = notes as string };
            }
            catch (Exception) { return null; }
        }
    }
}
