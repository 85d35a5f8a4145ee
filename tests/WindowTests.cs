/*
 * Checks what the window code depends on without opening any WPF window. The update check runs
 * against a local HTTP server that answers one request with a given feed; GCFORGE_UPDATE_URL
 * points at that server and is restored afterwards. The shipped views are read from the program's
 * manifest resources and cross-checked against the window sources. Every element the code looks up
 * by name must exist with the expected type, and every brush and style key must be present. The
 * main view's starting toggles must match a fresh Options.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace GModAddonShrinker.Tests
{
    /// <summary>What the window needs that can be checked without WPF: the update check and the shipped views.</summary>
    public class WindowTests
    {
        static UpdateCheck.Release CheckAgainst(string feed)
        {
            // Starting a listener on port 0 lets the system pick a free port. The listener is
            // stopped at once so that HttpListener can take the port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // Answers exactly one request with the feed and then ends.
            var serve = Task.Run(() =>
            {
                var ctx = http.GetContext();
                var body = Encoding.UTF8.GetBytes(feed);
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            var old = Environment.GetEnvironmentVariable("GCFORGE_UPDATE_URL");
            try
            {
                Environment.SetEnvironmentVariable("GCFORGE_UPDATE_URL", "http://127.0.0.1:" + port + "/latest.json");
                // Blocks on the async check. The server task then gets up to five seconds to
                // finish before the listener is closed in finally.
                var r = UpdateCheck.NewerAsync().Result;
                serve.Wait(5000);
                return r;
            }
            finally { Environment.SetEnvironmentVariable("GCFORGE_UPDATE_URL", old); http.Close(); }
        }

        [Fact]
        public void UpdateCheckOffersOnlyANewerRelease()
        {
            var r = CheckAgainst("{\"version\": \"99.1.0\", \"page\": \"https://forge.example/download\", \"notes\": \"Faster.\"}");
            Assert.Equal("99.1.0", r.Version);
            Assert.Equal("https://forge.example/download", r.Page);
            Assert.Equal("Faster.", r.Notes);
            // A feed whose version equals the running one gives null instead of an offer, and so
            // does a body that isn't JSON, instead of an exception.
            Assert.Null(CheckAgainst("{\"version\": \"" + UpdateCheck.CurrentText + "\", \"page\": \"x\"}"));
            Assert.Null(CheckAgainst("not json"));
            var old = Environment.GetEnvironmentVariable("GCFORGE_UPDATE_URL");
            try
            {
                // With no feed served at this address, the check must still return null rather
                // than throw.
                Environment.SetEnvironmentVariable("GCFORGE_UPDATE_URL", "http://127.0.0.1:9/latest.json");
                Assert.Null(UpdateCheck.NewerAsync().Result);
            }
            finally { Environment.SetEnvironmentVariable("GCFORGE_UPDATE_URL", old); }
        }

        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        static XDocument Shipped(Assembly program, string name)
        {
            using (var s = program.GetManifestResourceStream(name))
            {
                Assert.True(s != null, name + " isn't shipped");
                return XDocument.Load(s);
            }
        }

        [Fact]
        public void EveryNameTheWindowsLookUpIsShippedWithItsType()
        {
            var program = Assembly.LoadFrom(Make.Exe);
            // Goes four folders up from the test output folder to reach src, so this depends on
            // where the build puts its output.
            var src = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src"));
            // Theme entries without an x:Key map to the empty key. Two such entries, or two
            // entries with the same key, make ToDictionary throw.
            var theme = Shipped(program, "Theme.xaml").Root.Elements().ToDictionary(e => (string)e.Attribute(X + "Key") ?? "", e => e);

            foreach (var (file, view) in new[] { ("MainWindow.cs", "Main.xaml"), ("PreviewWindow.cs", "Preview.xaml") })
            {
                var code = File.ReadAllText(Path.Combine(src, file));
                Assert.Contains("Ui.LoadXaml(\"" + view + "\")", code);
                var xaml = Shipped(program, view);
                var named = xaml.Descendants().Where(e => e.Attribute(X + "Name") != null).ToDictionary(e => (string)e.Attribute(X + "Name"), e => e.Name.LocalName);
                // Matches calls such as F<TextBlock>("Name"). When the call appends + i, the name
                // expands to Name0 through Name3, so the view must hold four numbered elements.
                var names = Regex.Matches(code, @"F<(\w+)>\(""(\w+)""( \+ i)?\)").Cast<Match>()
                    .SelectMany(m => m.Groups[3].Success ? Enumerable.Range(0, 4).Select(i => (m.Groups[1].Value, m.Groups[2].Value + i)) : new[] { (m.Groups[1].Value, m.Groups[2].Value) });
                foreach (var (type, name) in names)
                {
                    Assert.True(named.ContainsKey(name), view + " has no " + name);
                    // FrameworkElement is accepted for any element. Any other type argument must
                    // equal the XAML element's local name exactly.
                    Assert.True(type == "FrameworkElement" || named[name] == type, name + " is a " + named[name] + ", not a " + type);
                }
                // A brush key comes either from Ui.B("key") or from the second argument of Line.
                // Whichever group matched is looked up in the theme, and a key the theme lacks
                // throws.
                foreach (Match m in Regex.Matches(code, @"Ui\.B\(""(\w+)""\)|Line\([^,]+, ""(\w+)""\)"))
                    Assert.Equal("SolidColorBrush", theme[m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value].Name.LocalName);
                foreach (Match m in Regex.Matches(code, @"Ui\.S\(""(\w+)""\)"))
                    Assert.Equal("Style", theme[m.Groups[1].Value].Name.LocalName);
                // FindResource on root is checked against the view itself, so these styles must be
                // keyed inside that view's XAML, not in the theme.
                foreach (Match m in Regex.Matches(code, @"root\.FindResource\(""(\w+)""\)"))
                    Assert.Contains(xaml.Root.Descendants(), e => e.Name.LocalName == "Style" && (string)e.Attribute(X + "Key") == m.Groups[1].Value);
            }
            // The window plans as the command line does without flags until the user changes something.
            var main = Shipped(program, "Main.xaml").Descendants().Where(e => e.Attribute(X + "Name") != null).ToDictionary(e => (string)e.Attribute(X + "Name"));
            var o = new Options();
            foreach (var (toggle, on) in new[] { ("VtxToggle", o.RemoveUnusedVtx), ("JunkToggle", o.RemoveJunk), ("UnusedTexToggle", o.RemoveUnusedMaterials),
                ("HandsToggle", o.RemoveHands), ("NpcToggle", o.RemoveNpcs), ("DetailToggle", o.DetailFirst), ("DxtToggle", o.ConvertUncompressed) })
                Assert.True(on == ((string)main[toggle].Attribute("IsChecked") == "True"), toggle + " doesn't start as Options does");
            // Parsed with the invariant culture, so a decimal point in the text reads the same
            // whatever the machine's culture.
            Assert.Equal(o.LimitMB, double.Parse((string)main["LimitBox"].Attribute("Text"), CultureInfo.InvariantCulture));
            Assert.Equal("FontFamily", theme["Icons"].Name.LocalName);
            using (var logo = program.GetManifestResourceStream("logo.png"))
            {
                var head = new byte[8];
                // Only the first eight bytes are read and compared with the fixed header.
                logo.Read(head, 0, 8);
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, head);
            }
        }
    }
}
