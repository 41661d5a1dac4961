using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZensaRen.Infrastructure;
using Localization;

namespace ZensaRen.Ai;

/// <summary>One saved conversation — what the user and the agent said to each other.</summary>
public class AiChat
{
    /// <summary>
    /// Doubles as the file name without ".json", so it must stay usable as a file name. Ids from
    /// New() are year-first time stamps, so they sort by start time.
    /// </summary>
    public string Id;

    /// <summary>Editable title; when empty the first exchange supplies one.</summary>
    public string Title;

    /// <summary>The agent provider the conversation is with.</summary>
    public string Provider;

    public DateTime Updated;

    /// <summary>(speaker, text) pairs in order; the speaker is 'user' or 'ai'.</summary>
    public List<KeyValuePair<string, string>> Turns = new List<KeyValuePair<string, string>>();

    public static AiChat New() => new AiChat
    {
        Id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"),
    };

    /// <summary>
    /// Save keeps this many files, newest by last write time; the 51st and older are deleted.
    /// </summary>
    const int Keep = 50;

    static string Folder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "IxdaVel", UiStrings.kw());

    /// <summary>Write the conversation down, one JSON file per chat.</summary>
    public void Save()
    {
        // An empty chat leaves no file, so it can't push an older conversation past Keep.
        if (Turns.Count == 0)
            return;
        try
        {
            Directory.CreateDirectory(Folder());
            Updated = DateTime.Now;
            if (string.IsNullOrWhiteSpace(Title))
            {
                // FirstOrDefault on a KeyValuePair gives a default pair whose Value is null, so a
                // chat with only assistant turns is titled "Chat".
                string first = Turns.FirstOrDefault(t => t.Key == Localization.UiStrings.AiYouTurn).Value ?? "Chat";
                first = first.Replace('\n', ' ').Replace('\r', ' ').Trim();
                // A 200-character first message becomes its first 60 characters plus an ellipsis,
                // 61 in all.
                Title = first.Length > 60 ? first.Substring(0, 60) + "…" : first;
            }
            var doc = new Dictionary<string, object>
            {
                ["title"] = Title,
                ["provider"] = Provider ?? "",
                ["updated"] = Updated.ToString("o"),
                ["turns"] = Turns.Select(t => (object)new Dictionary<string, object>
                {
                    ["who"] = t.Key,
                    ["text"] = t.Value,
                }).ToList(),
            };
            // Id never changes after creation, so each save overwrites the same file.
            File.WriteAllText(Path.Combine(Folder(), Id + ".json"), MiniJson.Write(doc),
                System.Text.Encoding.UTF8);

            // Only the most recent conversations are kept.
            foreach (var f in new DirectoryInfo(Folder()).GetFiles("*.json")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(Keep))
                try { f.Delete(); } catch { }
        }
        catch { /* remembering is a convenience; never worth a failed turn */ }
    }

    /// <summary>Recent conversations, newest first.</summary>
    public static List<AiChat> List()
    {
        var list = new List<AiChat>();
        try
        {
            if (!Directory.Exists(Folder()))
                return list;
            foreach (var f in new DirectoryInfo(Folder()).GetFiles("*.json")
                .OrderByDescending(f => f.LastWriteTimeUtc))
            {
                // An unreadable file is skipped, so it doesn't empty the whole list.
                AiChat c = Load(f.FullName);
                if (c != null)
                    list.Add(c);
            }
        }
        catch { }
        return list;
    }

    static AiChat Load(string path)
    {
        try
        {
            var doc = MiniJson.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8))
                as Dictionary<string, object>;
            if (doc == null)
                return null;
            var c = new AiChat
            {
                Id = Path.GetFileNameWithoutExtension(path),
                Title = MiniJson.Str(doc, "title"),
                Provider = MiniJson.Str(doc, "provider"),
            };
            // A missing or bad date leaves Updated at DateTime.MinValue; the list order comes from
            // file times, not from this.
            DateTime.TryParse(MiniJson.Str(doc, "updated"), null, DateTimeStyles.RoundtripKind,
                out c.Updated);
            foreach (var t in MiniJson.List(doc, "turns") ?? new List<object>())
            {
                if (!(t is Dictionary<string, object> turn))
                    continue;
                string who = MiniJson.Str(turn, "who");
                // Any speaker other than the user is read as the assistant, so Turns only ever
                // holds those two keys.
                c.Turns.Add(new KeyValuePair<string, string>(who == Localization.UiStrings.AiYouTurn ? Localization.UiStrings.AiYouTurn : Localization.UiStrings.AiAssistantTurn,
                    MiniJson.Str(turn, "text") ?? ""));
            }
            return c;
        }
        catch { return null; }
    }

    public void Delete()
    {
        try { File.Delete(Path.Combine(Folder(), Id + ".json")); } catch { }
    }

    public static void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(Folder());
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Folder())
            { UseShellExecute = true });
        }
        catch { }
    }
}
