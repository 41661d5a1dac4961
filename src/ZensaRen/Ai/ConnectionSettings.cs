/*
 * Keeps two on/off preferences in a JSON file under the roaming application-data folder. Every
 * property read parses the file afresh, and every write loads it, sets one key and rewrites the
 * whole file, so nothing is cached between calls. A missing or unreadable file reads as an empty
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZensaRen.Infrastructure;

namespace ZensaRen.Ai;

/// <summary>
/// Preferences the user sets once.
/// </summary>
public static class ConnectionSettings
{
    static string Path() => global::System.IO.Path.Combine(
        global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.ApplicationData),
        "IxdaVel", "ConnectionSettings.json");

    /// <summary>Start the MCP connection on its own.</summary>
    public static bool AutoStart
    {
        get { return MiniJson.Bool(Load(), "AutoStart"); }
        set { Save("AutoStart", value); }
    }

    /// <summary>Answer Revit questions without changing the model.</summary>
    public static bool ReadOnly
    {
        get { return MiniJson.Bool(Load(), "ReadOnly"); }
        set { Save("ReadOnly", value); }
    }

    static Dictionary<string, object> Load()
    {
        try
        {
            // A root that isn't a JSON object comes back from the `as` cast as null, and the `??`
            // turns that into an empty dictionary.
            return File.Exists(Path()) ? MiniJson.Parse(File.ReadAllText(Path())) as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>();
        }
        catch { return new Dictionary<string, object>(); }
    }

    static void Save(string key, bool value)
    {
        try
        {
            // Loading first keeps every other key already in the file when one key changes.
            var d = Load();
            d[key] = value;
            // The folder may not exist before the first save.
            Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(Path()));
            File.WriteAllText(Path(), MiniJson.Write(d), new System.Text.UTF8Encoding(false));
        }
        catch { }
    }
}
