using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZensaRen.Infrastructure;
using Localization;

namespace ZensaRen.Ai;

/// <summary>
/// Connects other AI tools to the model: nothing starts here, all this does is write
/// the server entry into the config file each tool reads when it starts.
/// </summary>
public static class AiApps
{
    /// <summary>The name the server entry goes under in each tool's config.</summary>
    public const string ServerKey = "ralritia";

    /// <summary>
    /// Describes one tool: where its config lives, how to detect it, and how its entry is shaped.
    /// </summary>
    public class App
    {
        public string Name;
        public Func<List<string>> Files;            // where this tool reads its config
        public Func<bool> Installed;                // detection of the tool
        /// <summary>The top-level key in those configs.</summary>
        public string RootKey = "mcpServers";
        /// <summary>Whether the entry names its transport type.</summary>
        public bool StdioType;
        public string RestartNote;                  // what to say after connecting: the tool won't notice on its own
        public bool NoTools;                        // the tool has no AI features at all
        public string Hint;                         // what to add — a plugin or something first
    }

    public enum State { NotInstalled, NotSetUp, SetUp, NoTools }

    /// <summary>SetUp when every config file of the tool that exists already names
    /// the server under the tool's server list.</summary>
    public static State StateOf(App app)
    {
        // Checked first, so a tool that isn't found reports NotInstalled even when NoTools is set.
        if (!app.Installed())
            return State.NotInstalled;
        if (app.NoTools)
            return State.NoTools;

        var existing = app.Files().Where(File.Exists).ToList();
        // A tool with no config file yet counts as NotSetUp. With two files, both must name the
        // server, so one gap shows the whole tool as NotSetUp.
        bool connected = existing.Count > 0 && existing.All(f => ConfigHasUs(f, app.RootKey));
        return connected ? State.SetUp : State.NotSetUp;
    }

    /// <summary>
    /// Only asks whether the key is present under the root object; an entry counts whatever its
    /// command or args hold. Any read or parse error counts as absent.
    /// </summary>
    static bool ConfigHasUs(string path, string rootKey)
    {
        try
        {
            var doc = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
            return doc != null && doc.TryGetValue(rootKey, out var servers)
                && servers is Dictionary<string, object> s && s.ContainsKey(ServerKey);
        }
        catch { return false; }
    }

    /// <summary>The MCP server program shipped beside the add-in.</summary>
    static string AddInRoot() => Path.Combine(
        Path.GetDirectoryName(typeof(AiApps).Assembly.Location),
        "server", "RalriTiaMcp.exe");

    /// <summary>
    /// Points the tool's config at the server. Returns what went wrong; an empty list
    /// on success. Each config changed is backed up first.
    /// </summary>
    public static List<string> SetUp(App app)
    {
        var bad = new List<string>();
        if (app.NoTools)
        {
            bad.Add(app.Name + " has no AI features — " + app.Hint);
            return bad;
        }
        // Checked before any config is touched, so a missing server program leaves every file as
        // it was.
        string exe = AddInRoot();
        if (!File.Exists(exe))
        {
            bad.Add("The add-in isn't installed at " + exe);
            return bad;
        }
        // Every candidate that already exists, or the first one when the tool keeps a
        // single file that simply doesn't exist yet.
        var files = app.Files();
        var targets = files.Where(File.Exists).ToList();
        if (targets.Count == 0 && files.Count > 0)
            targets.Add(files[0]);

        foreach (string path in targets)
        {
            try
            {
                Dictionary<string, object> doc;
                if (File.Exists(path))
                {
                    string raw = File.ReadAllText(path);
                    // A file holding only whitespace is treated as an empty object and written
                    // over. Anything else that doesn't parse to an object is left unchanged.
                    doc = raw.Trim().Length == 0
                        ? new Dictionary<string, object>()
                        : MiniJson.Parse(raw) as Dictionary<string, object>;
                    if (doc == null)
                    {
                        bad.Add(path + " isn't readable — nothing changed");
                        continue;
                    }
                    // The stamp has one-second resolution and overwrite is on, so two setups in
                    // the same second share one backup name, and the second copy replaces the
                    // first.
                    File.Copy(path, path + ".before-ixdavel." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json", true);
                }
                else
                {
                    // The parent folder may not exist yet when the tool has never written its
                    // config.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    doc = new Dictionary<string, object>();
                }

                // A root key that holds something other than an object is replaced, and what it
                // held is dropped.
                if (!doc.TryGetValue(app.RootKey, out var srv) || !(srv is Dictionary<string, object> servers))
                    doc[app.RootKey] = servers = new Dictionary<string, object>();
                var entry = new Dictionary<string, object>();
                // Only tools that want the transport named get "type": "stdio"; the rest get just
                // command and args.
                if (app.StdioType)
                    entry["type"] = "stdio";
                entry["command"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    UiStrings.kk(), UiStrings.kL(), UiStrings.kl());
                entry["args"] = new List<object> { UiStrings.km(), UiStrings.kN(), UiStrings.kn(), UiStrings.kO(), exe };
                // Replaces any earlier entry under ServerKey, so running setup again refreshes it;
                // other servers in the list stay.
                servers[ServerKey] = entry;
                File.WriteAllText(path, MiniJson.Write(doc), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // One failing file doesn't stop the others; each failure is reported with its own
                // path.
                bad.Add(path + ": " + ex.Message);
            }
        }
        // Empty means every target was written.
        return bad;
    }

    /// <summary>Every known tool and how to reach its config(s).</summary>
    public static readonly List<App> All = new List<App>
    {
        new App
        {
            // Installed whenever any known config location turns up, so detection and the file
            // list always agree.
            Name = UiStrings.dD(),
            Files = KnownConfigFiles,
            Installed = () => KnownConfigFiles().Count > 0,
            RestartNote = UiStrings.ko()
        },
        new App
        {
            Name = "Cursor",
            Files = () => new List<string> { Path.Combine(UserHome(), ".cursor", "mcp.json") },
            Installed = () => Directory.Exists(Path.Combine(LocalAppData(), UiStrings.abU(), "cursor"))
                || Directory.Exists(Path.Combine(UserHome(), ".cursor")),
            RestartNote = "Restart Cursor so it picks the connection up — its chat has no way to reload it."
        },
        new App
        {
            Name = "VS Code",
            Files = () => new List<string> { Path.Combine(RoamingAppData(), "Code", "User", "mcp.json") },
            RootKey = UiStrings.kp(),
            StdioType = true,
            Installed = () => Directory.Exists(Path.Combine(RoamingAppData(), "Code", "User")),
            RestartNote = "Restart VS Code when it isn't busy — a change made in chat mode won't be picked up by agent mode until then."
        },
        new App
        {
            Name = UiStrings.dH(),
            Files = () => new List<string> { Path.Combine(UserHome(), UiStrings.abv(), "mcp.json") },
            Installed = () => Directory.Exists(Path.Combine(UserHome(), UiStrings.abv())),
            RestartNote = UiStrings.kq()
        },
        new App
        {
            Name = "Gemini CLI",
            Files = () => new List<string> { Path.Combine(UserHome(), UiStrings.abW(), UiStrings.abw()) },
            Installed = () => Directory.Exists(Path.Combine(UserHome(), UiStrings.abW())) || FileText("gemini"),
            RestartNote = UiStrings.kR()
        },
        new App
        {
            Name = UiStrings.kr(), NoTools = true,
            Files = () => new List<string>(),
            Installed = () => File.Exists(Path.Combine(RoamingAppData(), "gemini", UiStrings.abw())),
            Hint = UiStrings.kS()
        },
    };

    static string RoamingAppData() =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    static string LocalAppData() =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static string UserHome() =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// True when a file named 'has', with one of these extensions or none, sits in a PATH folder or
    /// the roaming npm folder. Blank PATH entries are skipped, and the rest are trimmed.
    /// </summary>
    static bool FileText(string has)
    {
        try
        {
            var roots = (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator).ToList();
            roots.Add(Path.Combine(RoamingAppData(), "npm"));
            foreach (string root in roots.Where(p => !string.IsNullOrWhiteSpace(p)))
                foreach (string ext in new[] { ".cmd", ".exe", ".bat", "" })
                    if (File.Exists(Path.Combine(root.Trim(), has + ext)))
                        return true;
        }
        catch { }
        return false;
    }

    /// <summary>The config files of the first tool: the roaming one, and one per
    /// packaged or versioned install that exists.</summary>
    static List<string> KnownConfigFiles()
    {
        var list = new List<string>();
        // The roaming file is listed only when its folder exists, so a tool that isn't there
        // yields no candidates.
        if (Directory.Exists(Path.Combine(RoamingAppData(), UiStrings.ka())))
            list.Add(Path.Combine(RoamingAppData(), UiStrings.ka(), UiStrings.kB()));
        try
        {
            // A missing packages folder throws here; the catch keeps the entries already found.
            foreach (string package in Directory.GetDirectories(Path.Combine(LocalAppData(), UiStrings.kb()), UiStrings.kC()))
            {
                string dir = Path.Combine(package, UiStrings.kc(), UiStrings.kD(), UiStrings.ka());
                if (Directory.Exists(dir))
                    list.Add(Path.Combine(dir, UiStrings.kB()));
            }
        }
        catch { }
        try
        {
            string root = Path.Combine(LocalAppData(), UiStrings.kd());
            // Each matching version folder gets a candidate even if its file doesn't exist yet;
            // StateOf and SetUp filter by existence.
            if (Directory.Exists(root))
                foreach (string version in Directory.GetDirectories(root, UiStrings.kE()))
                    list.Add(Path.Combine(version, UiStrings.kB()));
        }
        catch { }
        // Paths that differ only by letter case count as one, as on Windows file systems.
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
