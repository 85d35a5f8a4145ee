using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GModAddonShrinker
{
    /// <summary>Material paths and .vmt contents, the way models and materials name each other.</summary>
    public static class Mdl
    {
        /// <summary>
        /// A material or texture path as one key: lower case, '/' separators, without a leading
        /// "materials/" and without .vmt or .vtf. "Materials\Models\Body.VTF" gives "models/body".
        /// </summary>
        public static string Norm(string path)
        {
            var p = (path ?? "").Trim().Replace('\\', '/').ToLowerInvariant().TrimStart('/');
            if (p.StartsWith("materials/")) p = p.Substring(10);
            if (p.EndsWith(".vmt") || p.EndsWith(".vtf")) p = p.Substring(0, p.Length - 4);
            return p;
        }

        /// <summary>
        /// The key/value pairs of a .vmt, keys lower-cased, nested blocks (proxies) included in
        /// order; shader is the first word.
        /// </summary>
        public static List<KeyValuePair<string, string>> VmtKeys(string text, out string shader)
        {
            var tokens = new List<string>();
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                if (c == '{' || c == '}') { tokens.Add(c.ToString()); i++; continue; }
                int start;
                if (c == '"')
                {
                    start = ++i;
                    while (i < text.Length && text[i] != '"' && text[i] != '\n') i++;
                    tokens.Add(text.Substring(start, i - start));
                    i++;
                    continue;
                }
                start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '"' && text[i] != '{' && text[i] != '}') i++;
                tokens.Add(text.Substring(start, i - start));
            }
            shader = tokens.Count > 0 && tokens[0] != "{" ? tokens[0] : null;
            var pairs = new List<KeyValuePair<string, string>>();
            for (int i = shader != null ? 1 : 0; i + 1 < tokens.Count; i++)
            {
                if (tokens[i] == "{" || tokens[i] == "}" || tokens[i + 1] == "}") continue;
                if (tokens[i + 1] == "{") { i++; continue; }
                pairs.Add(new KeyValuePair<string, string>(tokens[i].ToLowerInvariant(), tokens[i + 1]));
                i++;
            }
            return pairs;
        }
    }

    /// <summary>Keeps an addon's lua in step with the models and NPCs the plan leaves out.</summary>
    public static class LuaTidy
    {
        /// <summary>One call of the lua that registers a model or an NPC.</summary>
        public sealed class Call
        {
            public int Start, End;
            public ModelRole Role;
            /// <summary>The .mdl paths it names, lower case with '/'.</summary>
            public List<string> ModelPaths = new List<string>();
        }

        static readonly Regex Registers = new Regex(
            @"player_manager\s*\.\s*AddValid(Model|Hands)\s*\(|list\s*\.\s*Set\s*\(\s*([""'])NPC\2");

        /// <summary>
        /// Every player_manager.AddValidModel, player_manager.AddValidHands and
        /// list.Set("NPC", …) call, from its first letter to its closing bracket (and ';').
        /// </summary>
        public static List<Call> Calls(string lua)
        {
            var calls = new List<Call>();
            foreach (Match m in Registers.Matches(lua))
            {
                if (calls.Count > 0 && m.Index < calls[calls.Count - 1].End) continue;
                int open = lua.IndexOf('(', m.Index);
                int end = Close(lua, open);
                if (end < 0) continue;
                var c = new Call
                {
                    Start = m.Index,
                    End = end < lua.Length && lua[end] == ';' ? end + 1 : end,
                    Role = m.Groups[1].Value == "Model" ? ModelRole.Player : m.Groups[1].Value == "Hands" ? ModelRole.Hands : ModelRole.Npc
                };
                string args = lua.Substring(open, end - open);
                AddPaths(c, args);
                // list.Set("NPC", "npc_x", NPC) hands on a table filled before it: the nearest NPC = { … } above.
                var name = Regex.Match(args, @",\s*([A-Za-z_]\w*)\s*\)$");
                if (c.Role == ModelRole.Npc && c.ModelPaths.Count == 0 && name.Success)
                {
                    var table = Regex.Matches(lua.Substring(0, m.Index), @"\b" + name.Groups[1].Value + @"\s*=\s*\{").Cast<Match>().LastOrDefault();
                    int tableEnd = table == null ? -1 : Close(lua, table.Index + table.Length - 1);
                    if (tableEnd > 0) AddPaths(c, lua.Substring(table.Index, tableEnd - table.Index));
                }
                calls.Add(c);
            }
            return calls;
        }

        static void AddPaths(Call c, string text)
        {
            foreach (Match s in Regex.Matches(text, @"[""']([^""'\n]+\.mdl)[""']", RegexOptions.IgnoreCase))
                c.ModelPaths.Add(s.Groups[1].Value.Replace('\\', '/').ToLowerInvariant().TrimStart('/'));
        }

        /// <summary>Index just past the bracket that closes the one at open, skipping strings and comments; -1 when it never closes.</summary>
        static int Close(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\'')
                {
                    for (i++; i < s.Length && s[i] != c && s[i] != '\n'; i++)
                        if (s[i] == '\\') i++;
                }
                else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                }
                else if (c == '(' || c == '{') depth++;
                else if ((c == ')' || c == '}') && --depth == 0) return i + 1;
            }
            return -1;
        }

        /// <summary>
        /// The lua without the calls that register the removed models and, with removeNpcs,
        /// without its NPC list entries; null when nothing changed.
        /// </summary>
        public static string Tidy(string luaText, List<string> removedModelKeys, bool removeNpcs)
        {
            var removed = new HashSet<string>(removedModelKeys.Select(k => k.Replace('\\', '/').ToLowerInvariant()));
            var sb = new StringBuilder(luaText);
            bool changed = false;
            var calls = Calls(luaText);
            for (int n = calls.Count - 1; n >= 0; n--)
            {
                var c = calls[n];
                if (!(removeNpcs && c.Role == ModelRole.Npc) && !c.ModelPaths.Any(removed.Contains)) continue;
                int start = c.Start, end = c.End;
                // A call alone on its line takes the whole line with it.
                int ls = start; while (ls > 0 && (luaText[ls - 1] == ' ' || luaText[ls - 1] == '\t')) ls--;
                int le = end; while (le < luaText.Length && (luaText[le] == ' ' || luaText[le] == '\t' || luaText[le] == '\r')) le++;
                if ((ls == 0 || luaText[ls - 1] == '\n') && (le == luaText.Length || luaText[le] == '\n'))
                {
                    start = ls;
                    end = le < luaText.Length ? le + 1 : le;
                }
                sb.Remove(start, end - start);
                changed = true;
            }
            return changed ? sb.ToString() : null;
        }
    }
}
