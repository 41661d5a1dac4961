// Stand-in for an LLM provider's HTTP API (OpenAI-style chat completions and the Anthropic messages format), used by tests and the README example.
// Usage: LlmProvider <port> [model id ...]. Listens on http://127.0.0.1:<port>/ only.
//   POST (any path): one chat round; a body with the max-tokens key is the Anthropic format, any other body the OpenAI one.
//   GET .../models: the model ids given on the command line (default "stand-in-model").
// The answer is computed from the request: the last message's tool results -> their text; a user text naming an
// offered tool -> a call to that tool (arguments: a {...} object in the text, else {}); otherwise the user's text back.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// The keys and values AiClient uses at run time (hidden UiStrings members return their own names).
static class K
{
    // both formats
    public const string Model = "LK", Messages = "Ll", Tools = "LL", Stream = "LM";
    public const string Role = "Lb", Content = "Ld", User = "ch", Assistant = "LC";
    public const string Type = "kJ", Text = "Jy", Name = "Ik", Id = "IL";
    public const string Error = "gx", ErrorMessage = "LT";
    // Anthropic: request, blocks, reply
    public const string MaxTokens = "Lk", ToolUse = "LN", Input = "Ln", ToolResult = "LO", StopReason = "Lm", EndTurn = "lR";
    // Anthropic stream events
    public const string Index = "lm", BlockStart = "lN", Block = "lo", BlockDelta = "ln", Delta = "lP",
        TextDelta = "lp", JsonDelta = "lQ", PartialJson = "lq", MessageDelta = "lO";
    // OpenAI: tools, reply, tool messages (stream deltas use Delta and Index above)
    public const string Choices = "Ls", Message = "LT", ToolCalls = "LU", Function = "Lu", Arguments = "LV", ToolRole = "Lv";
    // server-sent events: AiClient keeps lines starting with "lG" and drops their first 5 chars; "lg" ends the stream
    public static readonly string DataPrefix = "lG".PadRight(5);
    public const string Done = "lg";
    // model list: {"Lj": [{"IL": id}, ...]}
    public const string ModelList = "Lj";
}

static class Program
{
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static string[] models;
    static int calls;

    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: LlmProvider <port> [model id ...]");
            return 2;
        }
        models = args.Length > 1 ? args[1..] : new[] { "stand-in-model" };
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
        while (true)
        {
            var ctx = listener.GetContext();
            Task.Run(() => Serve(ctx));
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var req = ctx.Request;
            if (req.HttpMethod == "GET" && req.Url.AbsolutePath.TrimEnd('/').EndsWith("/models"))
            {
                var list = new JsonArray();
                foreach (var m in models) list.Add(new JsonObject { [K.Id] = m });
                WriteJson(res, 200, new JsonObject { [K.ModelList] = list });
                return;
            }
            if (req.HttpMethod != "POST") { WriteJson(res, 404, Err("no such path: " + req.HttpMethod + " " + req.Url.AbsolutePath)); return; }
            JsonObject body;
            try { body = JsonNode.Parse(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd()) as JsonObject; }
            catch (JsonException) { body = null; }
            if (body == null) { WriteJson(res, 400, Err("the body is not a JSON object")); return; }

            bool anthropic = body.ContainsKey(K.MaxTokens);
            bool stream = body[K.Stream] is JsonValue sv && sv.TryGetValue(out bool b) && b;
            Decide(body, anthropic, out string text, out string tool, out string args);
            string id = "call_" + Interlocked.Increment(ref calls);
            if (!stream) WriteJson(res, 200, anthropic ? AnthropicReply(text, tool, args, id) : OpenAiReply(text, tool, args, id));
            else
            {
                res.ContentType = "text/event-stream";
                res.SendChunked = true;
                foreach (var ev in anthropic ? AnthropicEvents(text, tool, args, id) : OpenAiEvents(text, tool, args, id))
                    WriteEvent(res, ev.ToJsonString(Json));
                if (!anthropic) WriteEvent(res, K.Done);
            }
        }
        catch (Exception ex)
        {
            try { WriteJson(res, 500, Err(ex.Message)); } catch { }
        }
        finally { try { res.Close(); } catch { } }
    }

    // text: the answer when no tool is called; tool/args: the call to make, or null
    static void Decide(JsonObject body, bool anthropic, out string text, out string tool, out string args)
    {
        tool = null; args = null;
        var messages = (body[K.Messages] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var last = messages.LastOrDefault();
        // tool results: Anthropic puts tool_result blocks in the last user message, OpenAI sends trailing tool messages
        var results = new List<string>();
        if (anthropic && last?[K.Content] is JsonArray blocks)
            foreach (var bl in blocks.OfType<JsonObject>().Where(x => Str(x, K.Type) == K.ToolResult))
                results.Add(TextOf(bl[K.Content]));
        if (!anthropic)
            for (int i = messages.Count - 1; i >= 0 && Str(messages[i], K.Role) == K.ToolRole; i--)
                results.Insert(0, TextOf(messages[i][K.Content]));
        if (results.Count > 0) { text = string.Join("\n", results); return; }

        text = TextOf(messages.LastOrDefault(m => Str(m, K.Role) == K.User)?[K.Content]);
        var names = new HashSet<string>();
        foreach (var t in (body[K.Tools] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            string n = Str(t[K.Function] as JsonObject, K.Name) ?? Str(t, K.Name);
            if (n != null) names.Add(n);
        }
        tool = Regex.Split(text, @"[^\w]+").FirstOrDefault(names.Contains);
        if (tool == null) return;
        var m = Regex.Match(text, @"\{.*\}", RegexOptions.Singleline);
        args = "{}";
        try { if (m.Success && JsonNode.Parse(m.Value) is JsonObject o) args = o.ToJsonString(Json); } catch (JsonException) { }
    }

    static JsonObject AnthropicReply(string text, string tool, string args, string id)
    {
        var block = tool == null
            ? new JsonObject { [K.Type] = K.Text, [K.Text] = text }
            : new JsonObject { [K.Type] = K.ToolUse, [K.Id] = id, [K.Name] = tool, [K.Input] = JsonNode.Parse(args) };
        return new JsonObject { [K.Role] = K.Assistant, [K.Content] = new JsonArray(block), [K.StopReason] = tool == null ? K.EndTurn : K.ToolUse };
    }

    static IEnumerable<JsonObject> AnthropicEvents(string text, string tool, string args, string id)
    {
        yield return new JsonObject { [K.Type] = K.BlockStart, [K.Index] = 0, [K.Block] = tool == null
            ? new JsonObject { [K.Type] = K.Text, [K.Text] = "" }
            : new JsonObject { [K.Type] = K.ToolUse, [K.Id] = id, [K.Name] = tool, [K.Input] = new JsonObject() } };
        foreach (var piece in Pieces(tool == null ? text : args))
            yield return new JsonObject { [K.Type] = K.BlockDelta, [K.Index] = 0, [K.Delta] = tool == null
                ? new JsonObject { [K.Type] = K.TextDelta, [K.Text] = piece }
                : new JsonObject { [K.Type] = K.JsonDelta, [K.PartialJson] = piece } };
        yield return new JsonObject { [K.Type] = K.MessageDelta, [K.Delta] = new JsonObject { [K.StopReason] = tool == null ? K.EndTurn : K.ToolUse } };
    }

    static JsonObject OpenAiReply(string text, string tool, string args, string id)
    {
        var message = new JsonObject { [K.Role] = K.Assistant, [K.Content] = tool == null ? text : null };
        if (tool != null)
            message[K.ToolCalls] = new JsonArray(new JsonObject { [K.Id] = id, [K.Type] = K.Function,
                [K.Function] = new JsonObject { [K.Name] = tool, [K.Arguments] = args } });
        return new JsonObject { [K.Choices] = new JsonArray(new JsonObject { [K.Message] = message }) };
    }

    static IEnumerable<JsonObject> OpenAiEvents(string text, string tool, string args, string id)
    {
        if (tool == null)
            foreach (var piece in Pieces(text)) yield return Chunk(new JsonObject { [K.Content] = piece });
        else
        {
            yield return Chunk(new JsonObject { [K.ToolCalls] = new JsonArray(new JsonObject { [K.Index] = 0, [K.Id] = id, [K.Type] = K.Function,
                [K.Function] = new JsonObject { [K.Name] = tool, [K.Arguments] = "" } }) });
            foreach (var piece in Pieces(args))
                yield return Chunk(new JsonObject { [K.ToolCalls] = new JsonArray(new JsonObject { [K.Index] = 0,
                    [K.Function] = new JsonObject { [K.Arguments] = piece } }) });
        }
    }

    static JsonObject Chunk(JsonObject delta) => new JsonObject { [K.Choices] = new JsonArray(new JsonObject { [K.Delta] = delta }) };

    // streamed text goes out in pieces of at most 8 chars, so the client has to put them together
    static IEnumerable<string> Pieces(string s)
    {
        for (int i = 0; i < s.Length; i += 8) yield return s.Substring(i, Math.Min(8, s.Length - i));
    }

    // a string content, or the text parts of a content list
    static string TextOf(JsonNode content)
    {
        if (content is JsonValue v && v.TryGetValue(out string s)) return s;
        if (content is JsonArray parts)
            return string.Join("\n", parts.OfType<JsonObject>().Where(p => Str(p, K.Type) == K.Text).Select(p => Str(p, K.Text)));
        return "";
    }

    static string Str(JsonObject o, string key) => o != null && o[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;

    static JsonObject Err(string message) => new JsonObject { [K.Error] = new JsonObject { [K.ErrorMessage] = message } };

    static void WriteJson(HttpListenerResponse res, int status, JsonObject o)
    {
        var bytes = Encoding.UTF8.GetBytes(o.ToJsonString(Json));
        res.StatusCode = status;
        res.ContentType = "application/json";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
    }

    // one server-sent event: the data line and a blank line, sent as its own chunk
    static void WriteEvent(HttpListenerResponse res, string payload)
    {
        var bytes = Encoding.UTF8.GetBytes(K.DataPrefix + payload + "\n\n");
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.OutputStream.Flush();
    }
}
