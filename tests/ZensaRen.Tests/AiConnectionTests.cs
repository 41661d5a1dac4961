/*
 * Tests the AI connection end to end. Covered are the MCP server answering JSON-RPC lines over a
 * named pipe while a background thread pumps the host's Idle calls, and the relay process joining
 * standard input and output to that pipe. Also covered are model listing and streamed tool rounds
 * against a separately started provider process, and the two stream assemblers fed with hand-built
 * events. Each test builds a small document with AiHost and starts RunIdle when tool calls must
 * reach it. The constructor redirects XDG_CONFIG_HOME before anything reads settings; Dispose
 * stops the server, waits for its listener thread and restores the variable.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using Xunit;
using ZensaRen.Ai;
using ZensaRen.Infrastructure;
using S = Localization.UiStrings;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace ZensaRen.Tests;

// One class: the tests share the MCP pipe, the process-wide settings folder and the stand-in provider.
public class AiConnectionTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the caller's value
    /// before it is overwritten; Dispose puts it back, and a null here removes the variable again.
    /// </summary>
    readonly string savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty folder, deleted
    /// recursively in Dispose along with whatever settings files were written into it.
    /// </summary>
    readonly string config = Directory.CreateTempSubdirectory("zensaren-ai").FullName;

    // ConnectionSettings and the MCP bridge file live under ApplicationData ($XDG_CONFIG_HOME here).
    public AiConnectionTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);

    public void Dispose()
    {
        // Stop is called before the join. The private static _listener field is read by reflection
        // and joined for at most five seconds, so the next test's Start under the same PipeName
        // isn't racing a listener still running. When no thread was stored, the ?. operator skips
        // the join.
        McpServer.Stop();
        (typeof(McpServer).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null) as Thread)?.Join(5000);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfig);
        // Recursive because ConnectionSettings writes into an IxdaVel subfolder, as
        // McpRulesReadOnlyErrorsAndNotifications checks.
        Directory.Delete(config, true);
    }

    /// <summary>
    /// Builds two levels at 0 and 10 and one grid. It also makes three 30-long walls of one type on
    /// the first level, whose ids come out through walls in creation order so tool replies can be
    /// compared against them.
    /// </summary>
    static UIApplication AiHost(out List<ElementId> walls)
    {
        var doc = new Document();
        var level = Level.Create(doc, 0);
        Level.Create(doc, 10);
        Grid.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 40, 0)));
        var type = doc.AddElement(new WallType { Name = "W200" });
        type.SetCompoundStructure(new CompoundStructure(0.656));
        // Range(0, 3) gives i = 0, 1, 2, so the walls lie at y = 0, 10 and 20. ToList matters:
        // without it the deferred Select would create three more walls each time walls is
        // enumerated.
        walls = Enumerable.Range(0, 3).Select(i => Wall.Create(doc, Line.CreateBound(new XYZ(0, 10 * i, 0), new XYZ(30, 10 * i, 0)), type.Id, level.Id, 10, 0, false, false).Id).ToList();
        return new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
    }

    // Revit's idle loop on its own thread, until the source is cancelled.
    static CancellationTokenSource RunIdle(UIApplication app)
    {
        var idle = new CancellationTokenSource();
        // The 5 ms sleep keeps the loop from spinning a core, and IsBackground lets the test
        // process end even if a cancel is missed. The token is checked only between calls, so one
        // more Idle may run after Cancel.
        new Thread(() => { while (!idle.IsCancellationRequested) { app.Idle(); Thread.Sleep(5); } }) { IsBackground = true }.Start();
        return idle;
    }

    // A project's built dll in this repository, in the tests' own configuration.
    static string BuiltDll(string project, string framework, string dll)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // AppContext.BaseDirectory ends in a separator, trimmed so DirectoryInfo names the
        // framework folder itself. From tests/ZensaRen.Tests/bin/Debug/net8.0 the five Parent
        // steps climb net8.0, Debug, bin, ZensaRen.Tests and tests to the repository root.
        // bin.Parent.Name reuses the configuration name so the dll comes from the same build.
        return Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, project, "bin", bin.Parent.Name, framework, dll);
    }

    /// <summary>
    /// Calls Handle directly without the pipe and casts the parsed reply, so it suits only requests
    /// that get an answer; notifications are checked on Handle's raw result instead.
    /// </summary>
    static Dict Rpc(string line) => (Dict)MiniJson.Parse(McpServer.Handle(line));
    static List<string> ToolNames(Dict listReply) => ((List<object>)((Dict)listReply["result"])["tools"]).Cast<Dict>().Select(t => (string)t["name"]).ToList();
    /// <summary>
    /// Single() fails the test unless a tools/call result has exactly one content item.
    /// </summary>
    static Dict ToolResult(Dict callReply) => (Dict)((List<object>)((Dict)callReply["result"])["content"]).Cast<Dict>().Single();

    [Fact]
    public void McpServerAnswersToolsOverThePipeFromRevitsIdleLoop()
    {
        var app = AiHost(out var walls);
        var idle = RunIdle(app);
        try
        {
            Assert.True(McpServer.Start(AiRevitBridge.Create()));
            // On the client side CurrentUserOnly connects only to a pipe owned by the same user;
            // Connect waits up to five seconds for the server's pipe to appear.
            using var pipe = new NamedPipeClientStream(".", McpServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            pipe.Connect(5000);
            // UTF8Encoding(false) writes no byte-order mark, so the server's first line starts
            // with '{'. AutoFlush sends each line at once, which Send needs because it then blocks
            // on ReadLine.
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            var reader = new StreamReader(pipe, Encoding.UTF8);
            // One line out, one line back: only requests with an id can go through Send, since a
            // notification gets no reply and ReadLine would block.
            Dict Send(string line) { writer.WriteLine(line); return (Dict)MiniJson.Parse(reader.ReadLine()); }

            var init = Send("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\",\"clientInfo\":{\"name\":\"xunit\"}}}");
            Assert.Equal("2024-11-05", ((Dict)init["result"])["protocolVersion"]);
            var names = ToolNames(Send("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}"));
            // Read-only mode is off here, so every definition is listed.
            Assert.Equal(AiTools.Definitions().Count, names.Count);
            Assert.Contains(S.Nu(), names);

            // The call is answered while RunIdle's thread keeps calling app.Idle. MiniJson gives
            // numbers back as double, hence 3d for the echoed id.
            var call = Send("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"" + S.Nu() + "\",\"arguments\":{\"" + S.NL() + "\":\"Walls\"}}}");
            Assert.Equal(3d, call["id"]);
            Assert.False((bool)((Dict)call["result"])["isError"]);
            var listed = (Dict)MiniJson.Parse((string)ToolResult(call)["text"]);
            Assert.Equal(3d, listed[S.no()]);
            // Ids come back in the order AiHost created the walls, as doubles because they pass
            // through JSON.
            Assert.Equal(walls.Select(w => (double)w.Value), ((List<object>)listed[S.np()]).Cast<Dict>().Select(e => (double)e[S.IL()]));
            // A tool's own error (AiTools.Error: an unknown category) comes back flagged as an error.
            var failed = Send("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"" + S.Nu() + "\",\"arguments\":{\"" + S.NL() + "\":\"No such category\"}}}");
            // The reply is still a result, not a JSON-RPC error object; the failure shows only in
            // isError.
            Assert.True((bool)((Dict)failed["result"])["isError"]);
        }
        finally { idle.Cancel(); }
    }

    // The relay that AI apps start joins its standard input and output to the pipe, and waits for every answer.
    [Fact]
    public void RelayCarriesRequestsToThePipeAndAnswersBack()
    {
        var app = AiHost(out _);
        var idle = RunIdle(app);
        try
        {
            Assert.True(McpServer.Start(AiRevitBridge.Create()));
            // The relay runs as its own dotnet process from the built server dll, with both
            // streams redirected so the test acts as the AI app.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(BuiltDll("src", "net8.0-windows", Path.Combine("server", "RalriTiaMcp.dll")));
            using var relay = Process.Start(psi)!;
            relay.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}");
            // A notification, so three lines written yield only two answers.
            relay.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            relay.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"" + S.Nu() + "\",\"arguments\":{\"" + S.NL() + "\":\"Walls\"}}}");
            // Closing standard input ends the relay's input; ReadToEnd returns only once the relay
            // has closed its output. Without Close, ReadToEnd would block.
            relay.StandardInput.Close();
            // Empty entries are dropped so a trailing newline doesn't produce a line to parse.
            var answers = relay.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => (Dict)MiniJson.Parse(l)).ToList();
            Assert.True(relay.WaitForExit(10000));
            Assert.Equal(0, relay.ExitCode);
            // Only ids 1 and 2 come back, in request order.
            Assert.Equal([1d, 2d], answers.Select(a => a["id"]));
            // answers[1] is the tools/call reply; its text content is itself JSON and is parsed a
            // second time.
            Assert.Equal(3d, ((Dict)MiniJson.Parse((string)ToolResult(answers[1])["text"]))[S.no()]);
        }
        finally { idle.Cancel(); }
    }

    [Fact]
    public void McpRulesReadOnlyErrorsAndNotifications()
    {
        // Read before ReadOnly is set, so all holds every tool.
        var all = ToolNames(Rpc("{\"id\":1,\"method\":\"tools/list\"}"));
        ConnectionSettings.ReadOnly = true;
        // Setting ReadOnly saves it: ConnectionSettings.json appears under IxdaVel in this test's
        // config folder.
        Assert.True(File.Exists(Path.Combine(config, "IxdaVel", "ConnectionSettings.json")));
        var readOnlyNames = ToolNames(Rpc("{\"id\":1,\"method\":\"tools/list\"}"));
        Assert.Contains(S.nF(), all);
        // The read-only list is the full list minus AiTools.WriteTools, in the same order.
        Assert.Equal(all.Except(AiTools.WriteTools), readOnlyNames);
        // Calling S.nF() while read-only is not a protocol error but a tool result flagged isError
        // whose text names the tool in single quotes.
        var refused = Rpc("{\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"" + S.nF() + "\",\"arguments\":{}}}");
        Assert.True((bool)((Dict)refused["result"])["isError"]);
        Assert.Contains("'" + S.nF() + "'", (string)ToolResult(refused)["text"]);

        // A string id is echoed unchanged; an unknown method gets JSON-RPC's method-not-found code
        // -32601.
        var unknown = Rpc("{\"id\":\"x\",\"method\":\"resources/list\"}");
        Assert.Equal("x", unknown["id"]);
        Assert.Equal(-32601d, ((Dict)unknown["error"])["code"]);
        // Messages without an id are notifications, so Handle returns null for them, even for a
        // method like ping.
        Assert.Null(McpServer.Handle("{\"method\":\"notifications/initialized\"}"));
        Assert.Null(McpServer.Handle("{\"method\":\"ping\"}"));
        // Truncated JSON can't be read, so no id is known: it comes back null with the parse-error
        // code -32700.
        var bad = Rpc("{\"id\":4,\"method\":");
        Assert.Null(bad["id"]);
        Assert.Equal(-32700d, ((Dict)bad["error"])["code"]);
        // tools/call with a name matching no tool, or with no name at all, is an invalid-params
        // error (-32602) rather than a tool result.
        Assert.Equal(-32602d, ((Dict)Rpc("{\"id\":5,\"method\":\"tools/call\",\"params\":{\"name\":\"calnofen_x\"}}")["error"])["code"]);
        Assert.Equal(-32602d, ((Dict)Rpc("{\"id\":6,\"method\":\"tools/call\",\"params\":{}}")["error"])["code"]);
    }

    static Process StartProvider(out string url, params string[] models)
    {
        // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
        // provider process can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string dll = BuiltDll(Path.Combine("stubs", "LlmProvider"), "net8.0", "LlmProvider.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // Arguments in order: the dll, the port, then any model names the provider should offer.
        foreach (var a in new[] { dll, port.ToString() }.Concat(models)) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        // Reading the first output line blocks until the provider prints it, so no request is sent
        // before it listens.
        Assert.StartsWith("listening on", p.StandardOutput.ReadLine());
        // Tests append chat/completions, messages or chat to this base.
        url = "http://127.0.0.1:" + port + "/v1/";
        return p;
    }

    [Fact]
    public void ModelListComesFromTheProviderInBothFormats()
    {
        // b-model is offered twice; both calls expect the distinct names with A-model first.
        using var provider = StartProvider(out var url, "b-model", "A-model", "b-model");
        try
        {
            // The custom URL holds the full chat/completions path plus a trailing space, and
            // ListModels still reaches the model list from it.
            var settings = new AiSettings { Provider = AiProvider.All.Single(p => p.CustomUrl).Name, CustomUrl = url + "chat/completions " };
            var custom = new AiConnection { Provider = settings.Current, Url = settings.UrlFor(settings.Current), Model = settings.ModelFor(settings.Current) };
            Assert.Equal(new[] { "A-model", "b-model" }, AiClient.ListModels(custom));
            // The Anthropic-format connection gives the messages endpoint and a key and must yield
            // the same two names.
            var anthropic = new AiConnection { Provider = AiProvider.All.First(p => p.Format == AiFormat.Anthropic), Url = url + "messages", Key = "k" };
            Assert.Equal(new[] { "A-model", "b-model" }, AiClient.ListModels(anthropic));
        }
        finally { provider.Kill(); }
    }

    [Fact]
    public void AskRollsItsTurnBackWhenTheRequestFails()
    {
        int toolRuns = 0;
        // Counts tool runs; no request succeeds, so the count must stay zero.
        var client = new AiClient((n, a, w) => ++toolRuns);
        // The private history list is read once by reflection and checked after each provider.
        var history = (List<object>)typeof(AiClient).GetField("history", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(client)!;
        foreach (var provider in new[] { AiProvider.All.Single(p => p.CustomUrl), AiProvider.All.First(p => p.Format == AiFormat.Anthropic) })
        {
            // A blank URL makes the request fail. Ask must throw and leave no user turn behind in
            // history.
            Assert.ThrowsAny<Exception>(() => client.Ask(new AiConnection { Provider = provider, Url = " " }, "Nu", null));
            Assert.Empty(history);
        }
        Assert.Equal(0, toolRuns);
    }

    // One tool round as the stand-in streams it: the tool call is assembled and run on the document, its result goes back and the streamed text is assembled.
    [Fact]
    public void StreamedToolRoundFromTheProviderAssemblesInBothFormats()
    {
        var app = AiHost(out var walls);
        using var provider = StartProvider(out var url);
        using var http = new HttpClient();
        try
        {
            foreach (bool anthropic in new[] { false, true })
            {
                // The first message holds the tool name followed by its JSON arguments; the reply
                // checked below must be a call of that tool with those arguments.
                var messages = new List<object> { new Dict { [S.Lb()] = S.ch(), [S.Ld()] = S.Nu() + " {\"" + S.NL() + "\":\"Walls\"}" } };
                var pieces = new List<string>();
                Dict Round()
                {
                    var body = new Dict { [S.LK()] = "m", [S.Ll()] = messages, [S.LL()] = AiTools.Definitions(), [S.LM()] = true };
                    // S.Lk() is set only for the Anthropic round.
                    if (anthropic) body[S.Lk()] = 8000;
                    var acc = new StreamAccumulator();
                    var merger = new DeltaMerger();
                    string sse = http.PostAsync(url + "chat", new StringContent(MiniJson.Write(body))).Result.Content.ReadAsStringAsync().Result;
                    // Only lines starting with S.lG() are kept. Each loses its first five
                    // characters and is trimmed, and reading stops at the S.lg() line, so nothing
                    // after it is parsed.
                    foreach (var line in sse.Split('\n').Where(l => l.StartsWith(S.lG())).Select(l => l.Substring(5).Trim()).TakeWhile(l => l != S.lg()))
                        if (anthropic) acc.AddChunk((Dict)MiniJson.Parse(line), pieces.Add); else merger.Merge((Dict)MiniJson.Parse(line), pieces.Add);
                    // Anthropic events go to StreamAccumulator, whose Finish gives the message
                    // directly. Other chunks go to DeltaMerger, whose response is unwrapped to the
                    // first S.Ls() entry's S.LT() dictionary.
                    return anthropic ? acc.Finish() : (Dict)((Dict)MiniJson.List(merger.ToResponse(), S.Ls())![0])[S.LT()];
                }

                var reply = Round();
                Dict input; string name;
                if (anthropic)
                {
                    // The Anthropic reply's S.Lm() must equal S.LN(), and its single S.Ld() block
                    // carries the name and an input that is already a dictionary.
                    Assert.Equal(S.LN(), reply[S.Lm()]);
                    var use = (Dict)MiniJson.List(reply, S.Ld())!.Single();
                    (name, input) = (MiniJson.Str(use, S.Ik()), (Dict)use[S.Ln()]);
                }
                else
                {
                    // The merged fields start as Cb() (empty in the shipped build, its own name here).
                    var fn = (Dict)((Dict)MiniJson.List(reply, S.LU())!.Single())[S.Lu()];
                    // Name and argument string are both sliced past S.Cb().Length before the name
                    // is compared and the arguments are parsed.
                    Assert.Equal(S.Cb() + S.Nu(), MiniJson.Str(fn, S.Ik()));
                    (name, input) = (MiniJson.Str(fn, S.Ik())[S.Cb().Length..], (Dict)MiniJson.Parse(MiniJson.Str(fn, S.LV())[S.Cb().Length..]));
                }
                Assert.Equal(S.Nu(), name);
                Assert.Equal("Walls", input[S.NL()]);
                // Run gets false for allowing changes, which this read call doesn't need; the
                // result is written back to JSON for the next message.
                string result = MiniJson.Write(AiTools.Run(app, name, input, false));
                Assert.Equal(3d, ((Dict)MiniJson.Parse(result))[S.no()]);

                // Anthropic wants the result inside a typed content block of a user message, while
                // the other format takes it as a plain message keyed S.Lv().
                messages.Add(anthropic
                    ? new Dict { [S.Lb()] = S.ch(), [S.Ld()] = new List<object> { new Dict { [S.kJ()] = S.LO(), [S.Ld()] = result } } }
                    : new Dict { [S.Lb()] = S.Lv(), [S.Ld()] = result });
                // Cleared so the pieces hold only the second round's streamed text.
                pieces.Clear();
                reply = Round();
                string text = anthropic ? MiniJson.Str((Dict)MiniJson.List(reply, S.Ld())!.Single(), S.Jy()) : MiniJson.Str(reply, S.Ld());
                Assert.Equal(result, text);
                // More than one piece shows the text arrived in several deltas, and joined they
                // must equal the assembled text.
                Assert.True(pieces.Count > 1);
                Assert.Equal(result, string.Concat(pieces));
            }
        }
        finally { provider.Kill(); }
    }

    [Fact]
    public void StreamAccumulatorAndDeltaMergerAssembleOutOfOrderDeltas()
    {
        // The index is a double, as parsed JSON would give it.
        Dict Ev(string type, int index, string key, Dict value) => new Dict { [S.kJ()] = type, [S.lm()] = (double)index, [key] = value };
        var acc = new StreamAccumulator();
        // Blocks start in the order 2, 1, 0. Finish returns them by index and drops the empty text
        // block at 2, since only two blocks come out.
        acc.AddChunk(Ev(S.lN(), 2, S.lo(), new Dict { [S.kJ()] = S.Jy(), [S.Jy()] = "" }), null);
        acc.AddChunk(Ev(S.lN(), 1, S.lo(), new Dict { [S.kJ()] = S.Jy(), [S.Jy()] = "Hel" }), null);
        acc.AddChunk(Ev(S.lN(), 0, S.lo(), new Dict { [S.kJ()] = S.LN(), [S.IL()] = "t1", [S.Ik()] = "tool" }), null);
        acc.AddChunk(Ev(S.ln(), 1, S.lP(), new Dict { [S.kJ()] = S.lp(), [S.Jy()] = "lo" }), null);
        // A delta for index 7, never started, is ignored: "lost" appears nowhere.
        acc.AddChunk(Ev(S.ln(), 7, S.lP(), new Dict { [S.kJ()] = S.lp(), [S.Jy()] = "lost" }), null);
        // The tool input arrives as two fragments that parse only once joined: {"a": and [1,2]}.
        foreach (var part in new[] { "{\"a\":", "[1,2]}" }) acc.AddChunk(Ev(S.ln(), 0, S.lP(), new Dict { [S.kJ()] = S.lQ(), [S.lq()] = part }), null);
        acc.AddChunk(new Dict { [S.kJ()] = S.lO(), [S.lP()] = new Dict { [S.Lm()] = "stop" } }, null);
        // A second top-level event with an empty payload must not clear the stop value set just
        // before.
        acc.AddChunk(new Dict { [S.kJ()] = S.lO(), [S.lP()] = new Dict() }, null);
        var msg = acc.Finish();
        var blocks = MiniJson.List(msg, S.Ld())!.Cast<Dict>().ToList();
        Assert.Equal(2, blocks.Count);
        Assert.Equal("t1", blocks[0][S.IL()]);
        Assert.Equal(new object[] { 1d, 2d }, (List<object>)((Dict)blocks[0][S.Ln()])["a"]);
        Assert.Equal("Hello", blocks[1][S.Jy()]);
        Assert.Equal("stop", msg[S.Lm()]);

        Dict Chunk(Dict delta) => new Dict { [S.Ls()] = new List<object> { new Dict { [S.lP()] = delta } } };
        Dict Call(string id, string name, string args) => new Dict { [S.IL()] = id, [S.Lu()] = new Dict { [S.Ik()] = name, [S.LV()] = args } };
        var merger = new DeltaMerger();
        merger.Merge(Chunk(new Dict { [S.Ld()] = "Hi ", [S.LU()] = new List<object> { Call("c1", "first", "{\"x\":") } }), null);
        // This chunk has no id or name, so its text continues c1's content and its arguments.
        merger.Merge(Chunk(new Dict { [S.Ld()] = "there", [S.LU()] = new List<object> { Call(null, null, "1}") } }), null);
        // A new id starts a second call.
        merger.Merge(Chunk(new Dict { [S.LU()] = new List<object> { Call("c2", "second", "{}") } }), null);
        var message = (Dict)((Dict)MiniJson.List(merger.ToResponse(), S.Ls())!.Single())[S.LT()];
        Assert.Equal("Hi there", message[S.Ld()]);
        var calls = MiniJson.List(message, S.LU())!.Cast<Dict>().ToList();
        Assert.Equal(new[] { "c1", "c2" }, calls.Select(c => (string)c[S.IL()]));
        // Names and arguments both carry the S.Cb() prefix, and c1's arguments are its two
        // fragments joined.
        Assert.Equal(new[] { S.Cb() + "first", S.Cb() + "second" }, calls.Select(c => MiniJson.Str((Dict)c[S.Lu()], S.Ik())));
        Assert.Equal(S.Cb() + "{\"x\":1}", MiniJson.Str((Dict)calls[0][S.Lu()], S.LV()));
    }
}
