/*
 * Runs a chat turn against a language-model HTTP endpoint in one of two message formats, letting
 * the model call tools through the runTool delegate until it answers in text. Ask picks the loop
 * from AiConnection.Provider.Format. Each loop appends the question, posts the whole history with
 * the tool catalogue through Do or DoStream, and stores the reply. It then runs any requested
 * tools via RunOneTool and appends their results before the next round. SendCore, ErrorFrom and
 * WebErrorDetail turn transport and provider failures into exceptions with readable messages. The
 * history list is shared by every call on one instance; a format change or Reset clears it.
 */
using ZensaRen.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZensaRen.Ai
{
    /// <summary>
    /// Tool-calling chat client: it sends the question together with the Revit tool catalogue,
    /// executes the tools the model asks for against the open document, feeds the
    /// results back and loops until the model produces a final text answer.
    ///
    /// History is kept in the provider's own message format, with one loop for
    /// OpenAI-compatible and one for Anthropic back ends.
    /// </summary>
    public class AiClient
    {
        /// <summary>
        /// Result of one Ask: Text holds the final reply, or the UiStrings.Lp() text when rounds
        /// ran out. ToolsUsed collects each tool name in call order, repeats included.
        /// </summary>
        public class Answer
        {
            public string Text;
            public List<string> ToolsUsed = new List<string>();
        }

        /// <summary>
        /// One HttpClient is shared by every instance and by ListModels; its 5-minute Timeout
        /// bounds each SendAsync made here, and SendCore turns that timeout into its own message.
        /// </summary>
        static readonly HttpClient Http = MakeHttp();
        static HttpClient MakeHttp()
        {
            // TLS 1.2 is OR-ed into the process-wide protocol set, so protocols already enabled
            // stay on; a platform that rejects the setting is ignored and the client is still
            // built.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            return new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        }

        /// <summary>
        /// Each loop allows up to 15 model requests per question. If the 15th reply still asks for
        /// tools, those tools run and their results are appended, and the answer text becomes
        /// UiStrings.Lp() instead of model output.
        /// </summary>
        const int MaxToolRounds = 15;
        // idle limit for a streamed reply and the time a read-only tool may take
        const int HttpTimeoutSeconds = 90;

        // write tools get a long window, every other tool the idle limit
        internal static TimeSpan ToolWait(string name)
        {
            // Example: a name listed in AiTools.WriteTools, or equal to UiStrings.Lc(), gets 15
            // minutes; any other name gets 90 seconds, the HttpTimeoutSeconds value.
            return System.Linq.Enumerable.Contains(AiTools.WriteTools, name) || name == Localization.UiStrings.Lc()
                ? TimeSpan.FromMinutes(15)
                : TimeSpan.FromSeconds(HttpTimeoutSeconds);
        }
        /// <summary>
        /// Example: a serialized tool result of 45,000 characters is cut to its first 30,000, with
        /// UiStrings.Lg() appended, before it goes into the history.
        /// </summary>
        const int MaxToolResultChars = 30000;
        const string SystemPrompt = "You are the RALRITIA AI assistant, connected live to Autodesk Revit through tools. Use the tools to read the open model before answering; never invent element ids or values. Lengths from the API are in feet unless a value string shows units. Reply in the same language as the user's question, short and practical. Levels and their elevations come from get_project_info. To select every element of a category use select_elements_by_category. To count elements use get_model_categories or get_elements_by_category (its 'total'). For dashboards or long tables use save_html_report; for Excel use export_excel; for concrete quantities use quantity_takeoff. To model from CAD (columns, beams, ribs, slabs, walls, stairs, grids, footings…) use the RALRITIA buttons: list_beta_commands, then describe_beta_command, then run_beta_command with the field values; the user reviews the window and presses the button. Inputs of create_level, create_grid and move_elements are in metres. The user may attach an image of the current Revit view. When a request needs two or more model changes, do them with ONE apply_changes call: the user approves one summary and one Ctrl+Z undoes them all. Deleting always asks the user. If the user refuses a change, do not retry it. Change only what the user asked for.";

        /// <summary>
        /// Messages in the format recorded by historyFormat. The same list object is placed in
        /// every request body, so it is serialized as it stands at send time. It keeps growing
        /// across questions until Reset.
        /// </summary>
        readonly List<object> history = new List<object>();
        /// <summary>
        /// Null until a transcript is loaded or a question is asked; Ask compares it with the
        /// connection's format to decide whether the history must be discarded.
        /// </summary>
        AiFormat? historyFormat;

        /// <summary>
        /// Executes a tool by name with its parsed input and a flag allowing model changes,
        /// returning an object that MiniJson.Write serializes; GrabView also calls it with a null
        /// input and the flag false.
        /// </summary>
        readonly Func<string, Dictionary<string, object>, bool, object> runTool;

        public AiClient(Func<string, Dictionary<string, object>, bool, object> runTool)
        {
            this.runTool = runTool;
        }

        /// <summary>
        /// Clearing historyFormat too makes the next Ask or LoadTranscript adopt its own format;
        /// AskOpenAi re-adds its leading message on the next question because the list is then
        /// empty.
        /// </summary>
        public void Reset()
        {
            history.Clear();
            historyFormat = null;
        }

        /// <summary>
        /// Seeds the history from a saved chat. OpenAI keeps the system prompt as its first
        /// message, Anthropic keeps it in a separate field, so it is added back per format.
        /// An image in a saved turn is not replayed: only its text is sent again.
        /// </summary>
        public void LoadTranscript(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> turns, AiFormat format)
        {
            Reset();
            historyFormat = format;
            // Only the OpenAI-compatible format keeps the leading UiStrings.LD() message in the
            // list; AskOpenAi then skips adding it, since history is no longer empty.
            if (format == AiFormat.OpenAiCompatible)
                history.Add(new Dictionary<string, object> { [Localization.UiStrings.Lb()] = Localization.UiStrings.LD(), [Localization.UiStrings.Ld()] = Localization.UiStrings.LE() });
            // Role of the most recent message kept from the turns, or null while none has been
            // kept.
            string last = null;
            foreach (var t in turns)
            {
                // Turns keyed UiStrings.AiYouTurn take the role questions are sent with
                // (UiStrings.ch()); every other key takes the reply role UiStrings.LC().
                string role = t.Key == Localization.UiStrings.AiYouTurn ? Localization.UiStrings.ch() : Localization.UiStrings.LC();
                if (string.IsNullOrWhiteSpace(t.Value)) continue;
                if (last == null && role != Localization.UiStrings.ch()) continue; // history must start with the user
                // Consecutive turns with the same role are merged so roles alternate. Example:
                // turns reply R0, question Q1, question Q2, reply R1, question Q3 give Q1 and Q2
                // joined by UiStrings.dY(), then R1. R0 was skipped above and Q3 is dropped below.
                if (role == last)
                {
                    // The cast holds because every message added in this loop is a dictionary with
                    // string content. The leading message is never reached here, since last is
                    // non-null only after a turn was added.
                    var prev = (Dictionary<string, object>)history[history.Count - 1];
                    prev[Localization.UiStrings.Ld()] = prev[Localization.UiStrings.Ld()] + Localization.UiStrings.dY() + t.Value;
                    continue;
                }
                history.Add(new Dictionary<string, object> { [Localization.UiStrings.Lb()] = role, [Localization.UiStrings.Ld()] = t.Value });
                last = role;
            }
            // Without this, the next Ask would append a second question message directly after
            // this one.
            if (last == Localization.UiStrings.ch()) history.RemoveAt(history.Count - 1); // drop an unanswered question
        }

        /// <summary>
        /// Asks the model. status reports which tool is running. onText receives partial text for
        /// providers that stream. attachView grabs the active Revit view and sends it with the
        /// question. ct cancels the whole call, including an unfinished HTTP request. On any
        /// failure the turn this send added is removed, so one bad question cannot poison the
        /// rest of the conversation.
        /// </summary>
        public Answer Ask(AiConnection c, string question, Action<string> status, Action<string> onText = null, CancellationToken ct = default(CancellationToken), bool attachView = false)
        {
            // A history built in the other format has a different message shape, so it is
            // discarded rather than sent; switching provider format therefore starts the
            // conversation over.
            if (historyFormat != c.Provider.Format) Reset();
            historyFormat = c.Provider.Format;
            // Start of this call's messages. On any exception, cancellation included, everything
            // from here on is removed before rethrowing. That also removes the leading message
            // AskOpenAi adds to an empty history.
            int mark = history.Count;
            var ans = new Answer();
            try
            {
                // A failed capture yields null, and the question is then sent without an image
                // instead of failing.
                string image = attachView ? GrabView(status) : null;
                return c.Provider.Format == AiFormat.OpenAiCompatible
                    ? AskOpenAi(c, question, image, status, onText, ct, ans)
                    : AskAnthropic(c, question, image, status, onText, ct, ans);
            }
            catch
            {
                history.RemoveRange(mark, history.Count - mark);
                throw;
            }
        }

        /// <summary>
        /// Exports the active Revit view to a PNG and returns it base64 encoded, or null when
        /// there is no active model or the export failed.
        /// </summary>
        string GrabView(Action<string> status)
        {
            if (status != null) status(Localization.UiStrings.Le());
            try
            {
                // The capture runs tool UiStrings.LF() through runTool directly, with no input and
                // changes disallowed, so it never appears in ToolsUsed. The file path is read from
                // the Lf() entry of the returned dictionary.
                var r = runTool(Localization.UiStrings.LF(), null, false) as Dictionary<string, object>;
                string path = MiniJson.Str(r, Localization.UiStrings.Lf());
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // The whole file is loaded into memory and encoded; a result that is not a
                // dictionary, or names no existing file, yields null above.
                return Convert.ToBase64String(File.ReadAllBytes(path));
            }
            catch { return null; }
        }

        // one tool call inside a reply; denied tells whether the tool answered with an error
        string RunOneTool(AiConnection c, string name, Dictionary<string, object> input, Answer ans, Action<string> status, out bool denied)
        {
            // The status text is UiStrings.LG() followed by the tool name. The name is recorded
            // before running, so a tool that throws is still listed, but the exception leaves this
            // method and Ask rolls the history back.
            if (status != null) status(Localization.UiStrings.LG() + name);
            ans.ToolsUsed.Add(name);
            // c.AllowChanges is passed straight through; this method does no filtering of its own.
            object data = runTool(name, input, c.AllowChanges);
            var dRes = data as Dictionary<string, object>;
            // Only a dictionary result holding a UiStrings.gx() key counts; any other result type
            // gives false.
            denied = dRes != null && dRes.ContainsKey(Localization.UiStrings.gx());
            string s = MiniJson.Write(data);
            if (s.Length <= MaxToolResultChars) return s;
            return s.Substring(0, MaxToolResultChars) + Localization.UiStrings.Lg();
        }

        /// <summary>
        /// Fills ans.Text and returns ans; every message added here stays in history for later
        /// questions unless Ask rolls it back.
        /// </summary>
        Answer AskAnthropic(AiConnection c, string question, string imageB64, Action<string> status, Action<string> onText, CancellationToken ct, Answer ans)
        {
            // Built once per question and applied to each round's request: the key goes under
            // UiStrings.LX(), and a fixed value under UiStrings.Lx().
            Action<HttpRequestMessage> headers = delegate(HttpRequestMessage m)
            {
                m.Headers.Add(Localization.UiStrings.LX(), c.Key);
                m.Headers.Add(Localization.UiStrings.Lx(), Localization.UiStrings.LY());
            };
            // the image goes inside the message content; older turns are replayed as text
            object qContent = question;
            // With an image the content becomes two blocks: the image block (Li() set to LJ(),
            // base64 data under Lj()), then the question text. Without one, the question string is
            // sent as is.
            if (imageB64 != null)
                qContent = new List<object> {
                    new Dictionary<string, object> { [Localization.UiStrings.kJ()] = Localization.UiStrings.LH(), [Localization.UiStrings.Lh()] = new Dictionary<string, object> {
                        [Localization.UiStrings.kJ()] = Localization.UiStrings.LI(), [Localization.UiStrings.Li()] = Localization.UiStrings.LJ(), [Localization.UiStrings.Lj()] = imageB64 } },
                    new Dictionary<string, object> { [Localization.UiStrings.kJ()] = Localization.UiStrings.Jy(), [Localization.UiStrings.Jy()] = question } };
            history.Add(new Dictionary<string, object> { [Localization.UiStrings.Lb()] = Localization.UiStrings.ch(), [Localization.UiStrings.Ld()] = qContent });

            for (int round = 0; round < MaxToolRounds; round++)
            {
                ct.ThrowIfCancellationRequested();
                if (status != null) status(c.Provider.Name + Localization.UiStrings.cr());
                // The history list goes in by reference, so each round's body includes the replies
                // and tool results appended in earlier rounds. The catalogue keeps its native
                // AiTools.Definitions shape, and the UiStrings.LE() text is a top-level field.
                Dictionary<string, object> body = new Dictionary<string, object>
                {
                    [Localization.UiStrings.LK()] = c.Model,
                    [Localization.UiStrings.Lk()] = 8000,
                    [Localization.UiStrings.LD()] = Localization.UiStrings.LE(),
                    [Localization.UiStrings.LL()] = AiTools.Definitions(),
                    [Localization.UiStrings.Ll()] = history
                };
                Dictionary<string, object> resp;
                if (c.Stream)
                {
                    body[Localization.UiStrings.LM()] = true;
                    // The accumulator assembles streamed events into the response dictionary shape
                    // Do returns, forwarding partial text to onText; a null onText is passed
                    // through untouched.
                    var acc = new Licensing.StreamAccumulator();
                    resp = DoStream(c, body, headers, ct,
                        delegate(Dictionary<string, object> ev) { acc.AddChunk(ev, onText); },
                        () => acc.Finish());
                }
                else resp = Do(c, body, headers, ct);

                // The reply's content blocks are stored verbatim, tool-use blocks included, so the
                // next request can pair each result with its call; a missing content list is
                // stored as empty.
                var content = MiniJson.List(resp, Localization.UiStrings.Ld()) ?? new List<object>();
                history.Add(new Dictionary<string, object> { [Localization.UiStrings.Lb()] = Localization.UiStrings.LC(), [Localization.UiStrings.Ld()] = content });

                var uses = content.OfType<Dictionary<string, object>>().Where(b => MiniJson.Str(b, Localization.UiStrings.kJ()) == Localization.UiStrings.LN()).ToList();
                // The loop ends when the Lm() field is anything but LN(), or no LN() blocks came
                // back. The answer is then the Jy() blocks joined with UiStrings.bV(), empty when
                // the reply had only other blocks.
                if (MiniJson.Str(resp, Localization.UiStrings.Lm()) != Localization.UiStrings.LN() || uses.Count == 0)
                {
                    ans.Text = string.Join(Localization.UiStrings.bV(), content.OfType<Dictionary<string, object>>().Where(b => MiniJson.Str(b, Localization.UiStrings.kJ()) == Localization.UiStrings.Jy()).Select(b => MiniJson.Str(b, Localization.UiStrings.Jy()))).Trim();
                    return ans;
                }

                // run every requested tool and return the results in a single user message
                var resultBlocks = new List<object>();
                foreach (var u in uses)
                {
                    ct.ThrowIfCancellationRequested();
                    // A missing or non-dictionary input becomes null, and runTool receives it as
                    // null.
                    object oInput; var input = u.TryGetValue(Localization.UiStrings.Ln(), out oInput) ? oInput as Dictionary<string, object> : null;
                    bool denied;
                    var result = RunOneTool(c, MiniJson.Str(u, Localization.UiStrings.Ik()), input, ans, status, out denied);
                    // Each result block points to its call through the call's IL() id and carries
                    // the denied flag under LP().
                    resultBlocks.Add(new Dictionary<string, object>
                    {
                        [Localization.UiStrings.kJ()] = Localization.UiStrings.LO(),
                        [Localization.UiStrings.Lo()] = MiniJson.Str(u, Localization.UiStrings.IL()),
                        [Localization.UiStrings.Ld()] = result,
                        [Localization.UiStrings.LP()] = denied
                    });
                }
                history.Add(new Dictionary<string, object> { [Localization.UiStrings.Lb()] = Localization.UiStrings.ch(), [Localization.UiStrings.Ld()] = resultBlocks });
            }
            // Reached only after MaxToolRounds rounds that each ended in tool calls; the history
            // then ends with a results message and no reply.
            ans.Text = Localization.UiStrings.Lp();
            return ans;
        }

        // tool catalogue in the OpenAI function shape: name, description and the input schema as parameters
        static List<object> OpenAiTools()
        {
            var list = new List<object>();
            // OfType skips any definition that is not a dictionary, and a definition lacking Ik(),
            // Nn() or NQ() throws KeyNotFoundException through the indexer. The NQ() value is
            // placed under abX() inside a Lu() wrapper.
            foreach (var t in AiTools.Definitions().OfType<Dictionary<string, object>>())
                list.Add(new Dictionary<string, object>
                {
                    [Localization.UiStrings.kJ()] = Localization.UiStrings.Lu(),
                    [Localization.UiStrings.Lu()] = new Dictionary<string, object>
                    {
                        [Localization.UiStrings.Ik()] = t[Localization.UiStrings.Ik()],
                        [Localization.UiStrings.Nn()] = t[Localization.UiStrings.Nn()],
                        [Localization.UiStrings.abX()] = t[Localization.UiStrings.NQ()]
                    }
                });
            return list;
        }

        /// <summary>
        /// Same contract as AskAnthropic: fills ans.Text, and everything appended stays in history
        /// unless Ask rolls it back.
        /// </summary>
        Answer AskOpenAi(AiConnection c, string question, string imageB64, Action<string> status, Action<string> onText, CancellationToken ct, Answer ans)
        {
            // The leading LD() message with text LE() is added only to an empty history, meaning
            // the first question after Reset or a format switch; a loaded transcript already
            // carries it.
            if (history.Count == 0) history.Add(new Dictionary<string, object> { [Localization.UiStrings.Lb()] = Localization.UiStrings.LD(), [Localization.UiStrings.Ld()] = Localization.UiStrings.LE() });
            object qContent = question;
            // With an image the content becomes the question text followed by a LQ() part, whose
            // Lq() field is UiStrings.LR() prefixed to the base64 PNG.
            if (imageB64 != null)
                qContent = new List<object> {
                    new Dictionary<string, object> { [Localization.UiStrings.kJ()] = Localization.UiStrings.Jy(), [Localization.UiStrings.Jy()] = question },
                    new Dictionary<string, object> { [Localization.UiStrings.kJ()] = Localization.UiStrings.LQ(), [Localization.UiStrings.LQ()] = new Dictionary<string, object> { [Localization.UiStrings.Lq()] = Localization.UiStrings.LR() + imageB64 } } };
            history.Add(new Dictionary<string, object> { [Localization.UiStrings.Lb()] = Localization.UiStrings.ch(), [Localization.UiStrings.Ld()] = qContent });

            for (int round = 0; round < MaxToolRounds; round++)
            {
                ct.ThrowIfCancellationRequested();
                if (status != null) status(c.Provider.Name + Localization.UiStrings.cr());
                // Unlike the other loop, the catalogue is rebuilt by OpenAiTools every round, the
                // extra field Lr() is set to LS(), and no output limit is sent.
                Dictionary<string, object> body = new Dictionary<string, object>
                {
                    [Localization.UiStrings.LK()] = c.Model,
                    [Localization.UiStrings.Ll()] = history,
                    [Localization.UiStrings.LL()] = OpenAiTools(),
                    [Localization.UiStrings.Lr()] = Localization.UiStrings.LS()
                };
                // The Ly() header is added only when a key is set, so keyless endpoints get none;
                // two more fixed headers are added when the URL contains UiStrings.abx().
                Action<HttpRequestMessage> headers = delegate(HttpRequestMessage m)
                {
                    if (!string.IsNullOrEmpty(c.Key)) m.Headers.TryAddWithoutValidation(Localization.UiStrings.Ly(), Localization.UiStrings.LZ() + c.Key);
                    if (c.Url.Contains(Localization.UiStrings.abx()))
                    {
                        m.Headers.TryAddWithoutValidation(Localization.UiStrings.abY(), Localization.UiStrings.aby());
                        m.Headers.TryAddWithoutValidation(Localization.UiStrings.abZ(), Localization.UiStrings.NB());
                    }
                };
                Dictionary<string, object> resp;
                if (c.Stream)
                {
                    body[Localization.UiStrings.LM()] = true;
                    var merger = new Licensing.DeltaMerger();
                    resp = DoStream(c, body, headers, ct,
                        delegate(Dictionary<string, object> ev) { merger.Merge(ev, onText); },
                        () => merger.ToResponse());
                }
                else resp = Do(c, body, headers, ct);

                // Only the first Ls() entry is read; a reply with no entries or no LT() message
                // throws Lt(), which makes Ask roll back the question.
                var choice = (MiniJson.List(resp, Localization.UiStrings.Ls()) ?? new List<object>()).OfType<Dictionary<string, object>>().FirstOrDefault();
                object mo;
                var message = choice != null && choice.TryGetValue(Localization.UiStrings.LT(), out mo) ? mo as Dictionary<string, object> : null;
                if (message == null) throw new Exception(Localization.UiStrings.Lt());
                var toolCalls = (MiniJson.List(message, Localization.UiStrings.LU()) ?? new List<object>()).OfType<Dictionary<string, object>>().ToList();
                // The reply is rebuilt rather than stored verbatim: content defaults to
                // UiStrings.Cb() when absent, and the tool call list is attached only when it is
                // non-empty.
                var reply = new Dictionary<string, object> { [Localization.UiStrings.Lb()] = Localization.UiStrings.LC(), [Localization.UiStrings.Ld()] = MiniJson.Str(message, Localization.UiStrings.Ld()) ?? Localization.UiStrings.Cb() };
                if (toolCalls.Count > 0) reply[Localization.UiStrings.LU()] = toolCalls;
                history.Add(reply);

                if (toolCalls.Count == 0)
                {
                    // With no tool calls, the trimmed content string is the final answer.
                    ans.Text = (MiniJson.Str(message, Localization.UiStrings.Ld()) ?? Localization.UiStrings.Cb()).Trim();
                    return ans;
                }

                // each tool result goes back as its own tool message
                foreach (var tcObj in toolCalls)
                {
                    ct.ThrowIfCancellationRequested();
                    // Arguments arrive as a JSON string under LV() of the Lu() object. Text that
                    // fails to parse, or is not an object, leaves input null, and the tool still
                    // runs.
                    object fn; var f = tcObj.TryGetValue(Localization.UiStrings.Lu(), out fn) ? fn as Dictionary<string, object> : null;
                    string name = MiniJson.Str(f, Localization.UiStrings.Ik());
                    Dictionary<string, object> input = null;
                    var argsJson = MiniJson.Str(f, Localization.UiStrings.LV());
                    try { if (!string.IsNullOrWhiteSpace(argsJson)) input = MiniJson.Parse(argsJson) as Dictionary<string, object>; } catch { }
                    bool denied;
                    var result = RunOneTool(c, name, input, ans, status, out denied);
                    // The result message carries the call's IL() id under LW() plus the tool name,
                    // so each call listed in the stored reply is answered before the next request.
                    history.Add(new Dictionary<string, object>
                    {
                        [Localization.UiStrings.Lb()] = Localization.UiStrings.Lv(),
                        [Localization.UiStrings.LW()] = MiniJson.Str(tcObj, Localization.UiStrings.IL()),
                        [Localization.UiStrings.Ik()] = name,
                        [Localization.UiStrings.Ld()] = result
                    });
                }
            }
            // As in the other loop, running out of rounds returns UiStrings.Lp(), with the last
            // tool results left at the end of the history.
            ans.Text = Localization.UiStrings.Lp();
            return ans;
        }

        /// <summary>
        /// The body is serialized by MiniJson.Write inside this method, so messages appended to
        /// history afterwards do not affect this request.
        /// </summary>
        static HttpResponseMessage SendCore(AiConnection c, Dictionary<string, object> body, Action<HttpRequestMessage> auth, CancellationToken ct, bool stream)
        {
            // A blank URL fails here with Lw() before any request is built.
            if (string.IsNullOrWhiteSpace(c.Url)) throw new Exception(Localization.UiStrings.Lw());
            var req = new HttpRequestMessage(HttpMethod.Post, c.Url);
            auth(req);
            req.Content = new StringContent(MiniJson.Write(body), Encoding.UTF8, Localization.UiStrings.lb());
            try
            {
                // For streams, ResponseHeadersRead returns once headers arrive, so DoStream can
                // read the body as it comes; otherwise the whole body is buffered first. GetResult
                // keeps the caller synchronous.
                return Http.SendAsync(req, stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, ct).GetAwaiter().GetResult();
            }
            catch (HttpRequestException ex)
            {
                // When the URL contains UiStrings.lC() or lc(), the message names the URL and the
                // first word of the provider name instead of the underlying error text.
                throw new Exception(c.Url.Contains(Localization.UiStrings.lC()) || c.Url.Contains(Localization.UiStrings.lc())
                    ? Localization.UiStrings.Lz() + c.Url + Localization.UiStrings.ld() + c.Provider.Name.Split(' ')[0] + Localization.UiStrings.lE()
                    : Localization.UiStrings.lD() + (ex.InnerException?.Message ?? ex.Message));
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // A TaskCanceledException without cancellation by ct comes from the HttpClient
                // Timeout; cancellation through ct propagates unchanged.
                throw new Exception(Localization.UiStrings.le());
            }
        }

        static Dictionary<string, object> ParseResponse(string json)
        {
            // A valid JSON value that is not an object, such as an array, is rejected with lF()
            // too.
            if (MiniJson.Parse(json) is Dictionary<string, object> dict) return dict;
            throw new Exception(Localization.UiStrings.lF());
        }

        static Dictionary<string, object> Do(AiConnection c, Dictionary<string, object> body, Action<HttpRequestMessage> auth, CancellationToken ct)
        {
            using (var resp = SendCore(c, body, auth, ct, false))
            {
                // The body is read before the status check so the provider's error text can go
                // into the exception.
                string raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) throw ErrorFrom(c, resp, raw);
                return ParseResponse(raw);
            }
        }

        /// <summary>
        /// Reads a server-sent-events reply, raising onEvent for each event. A connection whose
        /// idle time passes HttpTimeoutSeconds is abandoned, and a reply that is not an event
        /// stream is parsed as one plain JSON response.
        /// </summary>
        static Dictionary<string, object> DoStream(AiConnection c, Dictionary<string, object> body, Action<HttpRequestMessage> auth, CancellationToken ct, Action<Dictionary<string, object>> onEvent, Func<Dictionary<string, object>> onComplete)
        {
            using (var resp = SendCore(c, body, auth, ct, true))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    // A failed status reads the whole body at once for ErrorFrom, even on a
                    // streamed request.
                    string raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    throw ErrorFrom(c, resp, raw);
                }
                if ((resp.Content.Headers.ContentType?.MediaType ?? Localization.UiStrings.Cb()).Contains(Localization.UiStrings.lf())) // plain reply, not an event stream
                    return ParseResponse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                // a connection that stops sending produces no exception of its own, so a
                // watchdog closes it instead of leaving the chat waiting forever
                DateTime lastActivity = DateTime.UtcNow;
                bool timedOut = false;
                Stream stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                try
                {
                    // Disposing the stream on cancellation unblocks a pending ReadLine, which then
                    // throws or ends; the exception filters below swallow that.
                    using (ct.Register(delegate () { try { stream.Dispose(); } catch { } }))
                    using (new Timer(delegate (object _)
                    {
                        // The timer first fires after 5 s and then every 5 s, so a silent
                        // connection is closed between 90 and 95 s after its last line.
                        if ((DateTime.UtcNow - lastActivity).TotalSeconds < HttpTimeoutSeconds) return;
                        timedOut = true;
                        try { stream.Dispose(); } catch { }
                    }, null, 5000, 5000))
                    using (var sr = new StreamReader(stream, Encoding.UTF8))
                    {
                        try
                        {
                            string line;
                            while (!ct.IsCancellationRequested && (line = sr.ReadLine()) != null)
                            {
                                // Any line resets the idle clock, including lines that are skipped
                                // below.
                                lastActivity = DateTime.UtcNow;
                                if (!line.StartsWith(Localization.UiStrings.lG())) continue;
                                // Lines without the lG() prefix were skipped. The payload is the
                                // rest of the line after its first five characters, trimmed, and
                                // the lg() payload ends reading early.
                                string payload = line.Substring(5).Trim();
                                if (payload == Localization.UiStrings.lg()) break;
                                if (payload.Length == 0) continue;
                                if (MiniJson.Parse(payload) is Dictionary<string, object> data)
                                {
                                    // An event with a gx() entry aborts the read with its detail;
                                    // that exception escapes unless cancellation or the watchdog
                                    // also fired.
                                    if (data.ContainsKey(Localization.UiStrings.gx())) throw new Exception(Localization.UiStrings.lH() + WebErrorDetail(payload));
                                    onEvent(data);
                                }
                            }
                        }
                        catch (Exception) when (ct.IsCancellationRequested) { }
                        catch (Exception) when (timedOut) { }
                    }
                }
                finally
                {
                    if (stream != null) stream.Dispose();
                }
                // Cancellation is thrown as OperationCanceledException before the timeout check,
                // so a cancelled call never shows the timeout message.
                ct.ThrowIfCancellationRequested();
                // Example: with the 90-second limit, the message is the provider name,
                // UiStrings.lh(), 90 and lI().
                if (timedOut) throw new Exception(c.Provider.Name + Localization.UiStrings.lh() + HttpTimeoutSeconds + Localization.UiStrings.lI());
                // the full assembled message goes through whatever the tool-calling client
                // expects, so the rest of a chat is unchanged by how text arrived
                return onComplete();
            }
        }

        static Exception ErrorFrom(AiConnection c, HttpResponseMessage resp, string raw)
        {
            // Only a 404 from a URL containing lC() or lc(), whose detail contains li() ignoring
            // case, gets a model-specific message. Its wording differs when the provider name
            // starts with lJ(). Every other failure reports lM(), the numeric status, dy() and the
            // detail.
            string detail = WebErrorDetail(raw);
            if ((c.Url.Contains(Localization.UiStrings.lC()) || c.Url.Contains(Localization.UiStrings.lc())) && resp.StatusCode == HttpStatusCode.NotFound
                && detail.IndexOf(Localization.UiStrings.li(), StringComparison.OrdinalIgnoreCase) >= 0)
                return new Exception(c.Provider.Name.StartsWith(Localization.UiStrings.lJ())
                    ? Localization.UiStrings.lj() + c.Model + Localization.UiStrings.lL() + c.Model + Localization.UiStrings.ll()
                    : Localization.UiStrings.lj() + c.Model + Localization.UiStrings.lK() + c.Provider.Name.Split(' ')[0] + Localization.UiStrings.lk());
            return new Exception(Localization.UiStrings.lM() + ((int)resp.StatusCode) + Localization.UiStrings.dy() + detail);
        }

        /// <summary>
        /// Reads the model list from the provider's GET /models endpoint, the same endpoint the
        /// settings window uses to fill its model box. Returns the distinct ids sorted
        /// alphabetically, ignoring case.
        /// </summary>
        public static List<string> ListModels(AiConnection c)
        {
            // AiProvider.ModelsUrl derives the listing URL from the chat URL; an empty result
            // reuses the Lw() message that SendCore throws for a blank URL.
            string url = AiProvider.ModelsUrl(c.Url);
            if (string.IsNullOrEmpty(url)) throw new Exception(Localization.UiStrings.Lw());
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Headers follow the same split as the two chat loops; this request takes no
                // cancellation token, so only the 5-minute Timeout bounds it.
                if (c.Provider.Format != AiFormat.OpenAiCompatible)
                {
                    req.Headers.Add(Localization.UiStrings.LX(), c.Key);
                    req.Headers.Add(Localization.UiStrings.Lx(), Localization.UiStrings.LY());
                }
                else if (!string.IsNullOrEmpty(c.Key))
                    req.Headers.TryAddWithoutValidation(Localization.UiStrings.Ly(), Localization.UiStrings.LZ() + c.Key);
                HttpResponseMessage resp;
                try { resp = Http.SendAsync(req).GetAwaiter().GetResult(); }
                catch (HttpRequestException ex)
                {
                    throw new Exception(Localization.UiStrings.Lz() + url + Localization.UiStrings.dy() + (ex.InnerException?.Message ?? ex.Message));
                }
                using (resp)
                {
                    string raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode) throw new Exception(Localization.UiStrings.lA() + ((int)resp.StatusCode) + Localization.UiStrings.dy() + WebErrorDetail(raw));
                    var ids = new List<string>();
                    var root = MiniJson.Parse(raw) as Dictionary<string, object>;
                    // The list is read from Lj() or, failing that, la(); any other body shape
                    // gives an empty result rather than an error.
                    if (root != null && (root.TryGetValue(Localization.UiStrings.Lj(), out var arr) || root.TryGetValue(Localization.UiStrings.la(), out arr))
                        && arr is List<object> list)
                        foreach (var item in list)
                        {
                            var m = item as Dictionary<string, object>;
                            if (m == null) continue;
                            // IL() is preferred, with Ik() as the fallback; entries that are not
                            // objects or have neither field are skipped.
                            string id = MiniJson.Str(m, Localization.UiStrings.IL()) ?? MiniJson.Str(m, Localization.UiStrings.Ik()); // gemini: {"name":"models/gemini-2.0-flash"}
                            if (string.IsNullOrEmpty(id)) continue;
                            // A lB() prefix is removed by dropping the first seven characters.
                            if (id.StartsWith(Localization.UiStrings.lB())) id = id.Substring(7);
                            ids.Add(id);
                        }
                    // Distinct compares case-sensitively while the ordering ignores case; example:
                    // ids b, A, b give A, b.
                    return ids.Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                }
            }
        }

        // human reason from a provider error body: error.message, also when the body is
        // wrapped in an array; otherwise the start of the raw body
        static string WebErrorDetail(string raw)
        {
            try
            {
                object root = MiniJson.Parse(raw);
                // A body that is a non-empty array is judged by its first element.
                if (root is List<object> arr && arr.Count > 0) root = arr[0];
                if (root is Dictionary<string, object> rd && rd.TryGetValue(Localization.UiStrings.gx(), out var err))
                {
                    if (err is Dictionary<string, object> ed)
                        return MiniJson.Str(ed, Localization.UiStrings.LT()) ?? raw;
                    return Convert.ToString(err);
                }
            }
            catch { }
            // Unparseable bodies and bodies without gx() end up here; example: a 1,000-character
            // body yields its first 600 characters.
            return raw.Length > 600 ? raw.Substring(0, 600) : raw;
        }
    }
}
