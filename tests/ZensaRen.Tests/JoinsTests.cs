/*
 * Covers saved chats, the MCP tool list and the priority-list splitter. Tests that touch settings
 * run inside WithAppData, which points XDG_CONFIG_HOME, HOME and APPDATA at a new temp folder.
 * After running the body it restores all three and deletes the folder, even when the body fails.
 * Because those variables are process-wide, the collection runs its tests without parallelism.
 */
using System.Reflection;
using Localization;
using Xunit;
using ZensaRen.Ai;
using ZensaRen.Ui;

namespace ZensaRen.Tests;

// Tests that point %APPDATA% (XDG_CONFIG_HOME/HOME here) at a temp folder run alone, after the others.
[CollectionDefinition(Name, DisableParallelization = true)]
public class JoinsAppDataCollection { public const string Name = "JoinsAppData"; }

[Collection(JoinsAppDataCollection.Name)]
public class JoinsTests
{
    /// <summary>Runs body with the user's application-data folder redirected to an empty temp folder.</summary>
    internal static void WithAppData(Action<string> body)
    {
        // A new Guid per call keeps separate runs in separate folders.
        string root = Path.Combine(Path.GetTempPath(), "zensaren-d-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), home = Environment.GetEnvironmentVariable("HOME"),
            appData = Environment.GetEnvironmentVariable("APPDATA");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        Environment.SetEnvironmentVariable("HOME", root);
        Environment.SetEnvironmentVariable("APPDATA", root);
        try
        {
            // Throws before the body runs if ApplicationData didn't follow the redirect, so no
            // body writes into the real folder.
            Assert.StartsWith(root, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            body(root);
        }
        finally
        {
            // Unset variables come back as null, which removes them again.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("APPDATA", appData);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void SavedChatKeepsItsSpeakersTitleAndReseedsTheClientHistory()
    {
        WithAppData(_ =>
        {
            var chat = AiChat.New();
            chat.Provider = "p";
            chat.Turns.Add(new(UiStrings.AiAssistantTurn, "welcome"));
            chat.Turns.Add(new(UiStrings.AiYouTurn, "how many\nwalls?"));
            chat.Turns.Add(new(UiStrings.AiYouTurn, "and floors?"));
            chat.Turns.Add(new(UiStrings.AiAssistantTurn, "12 walls, 3 floors"));
            // Five turns: an assistant welcome, two user turns in a row, an answer, and a last
            // user turn left unanswered.
            chat.Turns.Add(new(UiStrings.AiYouTurn, "unanswered"));
            chat.Save();
            var onlyAssistant = new AiChat { Id = "0-assistant" };
            onlyAssistant.Turns.Add(new(UiStrings.AiAssistantTurn, "hello"));
            onlyAssistant.Save();

            List<AiChat> saved = AiChat.List();
            Assert.Equal(2, saved.Count);
            AiChat loaded = saved.Single(c => c.Id == chat.Id);
            // The title is the first user turn with its newline turned into a space; a chat with
            // no user turn gets "Chat".
            Assert.Equal("how many walls?", loaded.Title);
            Assert.Equal(chat.Turns, loaded.Turns);
            Assert.Equal("Chat", saved.Single(c => c.Id == "0-assistant").Title);

            // The chat window reseeds its client from the loaded turns.
            var client = new AiClient((name, input, allow) => null);
            var history = (List<object>)typeof(AiClient).GetField("history", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            // In Anthropic format the leading welcome and the trailing unanswered turn are
            // dropped. The two consecutive user turns merge into one message joined by
            // UiStrings.dY(), leaving two messages with different roles.
            client.LoadTranscript(loaded.Turns, AiFormat.Anthropic);
            var messages = history.Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(2, messages.Count);
            Assert.NotEqual(messages[0][UiStrings.Lb()], messages[1][UiStrings.Lb()]);
            Assert.Equal("how many\nwalls?" + UiStrings.dY() + "and floors?", messages[0][UiStrings.Ld()]);
            Assert.Equal("12 walls, 3 floors", messages[1][UiStrings.Ld()]);
            client.LoadTranscript(loaded.Turns, AiFormat.OpenAiCompatible);
            // The same turns give three history entries in the OpenAI-compatible format.
            Assert.Equal(3, history.Count);
        });
    }

    [Fact]
    public void McpToolListCarriesEveryDefinitionAndHidesWriteToolsWhenReadOnly()
    {
        WithAppData(_ =>
        {
            // ListTools is private and static, reached by reflection and called with no arguments.
            var listTools = typeof(McpServer).GetMethod("ListTools", BindingFlags.NonPublic | BindingFlags.Static);
            var definitions = AiTools.Definitions().Cast<Dictionary<string, object>>().ToList();
            var listed = ((List<object>)listTools.Invoke(null, null)).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(definitions.Count, listed.Count);
            // Definitions' S.Ik(), S.Nn() and S.NQ() map to name, description and inputSchema, in
            // the same order.
            Assert.Equal(definitions.Select(d => d[UiStrings.Ik()]), listed.Select(t => t["name"]));
            Assert.Equal(definitions.Select(d => d[UiStrings.Nn()]), listed.Select(t => t["description"]));
            Assert.Equal(definitions.Select(d => d[UiStrings.NQ()]), listed.Select(t => t["inputSchema"]));

            // Saved inside the temp folder WithAppData set up.
            ConnectionSettings.ReadOnly = true;
            var readOnly = ((List<object>)listTools.Invoke(null, null)).Cast<Dictionary<string, object>>().ToList();
            int writes = definitions.Count(d => AiTools.WriteTools.Contains((string)d[UiStrings.Ik()]));
            // Guards against passing trivially if no write tool were defined.
            Assert.True(writes > 0);
            Assert.Equal(definitions.Count - writes, readOnly.Count);
            Assert.DoesNotContain(readOnly, t => AiTools.WriteTools.Contains((string)t["name"]));
        });
    }

    [Fact]
    public void PriorityListSplitsTheStoredListOnTheSeparatorItIsJoinedWith()
    {
        var split = typeof(PriorityListField).GetMethod("SplitList", BindingFlags.NonPublic | BindingFlags.Static);
        var items = new List<string> { "Walls", "Floors|Slabs", "Beams" };
        // SplitList must undo string.Join with UiStrings.EI(), so an item holding '|' survives the
        // round trip.
        Assert.Equal(items, (List<string>)split.Invoke(null, new object[] { string.Join(UiStrings.EI(), items) }));
        // An empty string gives an empty list, not one empty item.
        Assert.Empty((List<string>)split.Invoke(null, new object[] { "" }));
    }
}
