// RalriTiaMcp: the relay an AI client app starts as its MCP server (AiApps writes <add-in folder>/server/RalriTiaMcp.exe into
// the app's config). It connects to ZensaRen's named pipe "ZensaRen-Mcp" (McpServer: one JSON-RPC message per line) and copies
// lines from standard input to the pipe and the answers from the pipe to standard output, until standard input closes and
// the requests sent so far are answered. Exit code 0 then; 1 (message on stderr) when the pipe is not there within 5 s
// (Revit with ZensaRen not running) or the add-in closed it first.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

static class Program
{
    const string PipeName = "ZensaRen-Mcp";
    const int ConnectTimeoutMs = 5000;
    // requests sent and not yet answered: after standard input closes, the relay waits for their answers
    static int pending;

    static async Task<int> Main()
    {
        var utf8 = new UTF8Encoding(false);
        // Asynchronous like the server end: a synchronous Windows pipe handle would serialise the read and the write.
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try { await pipe.ConnectAsync(ConnectTimeoutMs); }
        catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException)
        {
            Console.Error.WriteLine("RalriTiaMcp: cannot reach the ZensaRen MCP pipe '" + PipeName + "' (is Revit running with ZensaRen and its MCP server on?): " + ex.Message);
            return 1;
        }

        var stdin = new StreamReader(Console.OpenStandardInput(), utf8);
        var stdout = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true, NewLine = "\n" };
        var toPipe = new StreamWriter(pipe, utf8) { AutoFlush = true, NewLine = "\n" };
        var fromPipe = new StreamReader(pipe, utf8);

        var answers = Task.Run(async () =>
        {
            string line;
            while ((line = await fromPipe.ReadLineAsync()) != null)
            {
                await stdout.WriteLineAsync(line);
                Interlocked.Decrement(ref pending);
            }
        });
        var requests = Task.Run(async () =>
        {
            string line;
            while ((line = await stdin.ReadLineAsync()) != null)
            {
                if (ExpectsAnswer(line)) Interlocked.Increment(ref pending);
                await toPipe.WriteLineAsync(line);
            }
        });

        if (await Task.WhenAny(requests, answers) == answers || requests.IsFaulted)
        {
            var ex = answers.Exception?.InnerException ?? requests.Exception?.InnerException;
            Console.Error.WriteLine("RalriTiaMcp: ZensaRen closed the MCP pipe" + (ex == null ? "" : ": " + ex.Message));
            return 1;
        }
        while (!answers.IsCompleted && Volatile.Read(ref pending) > 0)
            await Task.WhenAny(answers, Task.Delay(50));
        if (Volatile.Read(ref pending) <= 0) return 0;
        Console.Error.WriteLine("RalriTiaMcp: ZensaRen closed the MCP pipe before answering every request");
        return 1;
    }

    // McpServer skips blank lines, answers a line that is not a JSON object with an error and a request
    // with an "id"; a notification (no "id") gets no answer.
    static bool ExpectsAnswer(string line)
    {
        if (line.Trim().Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(line);
            return doc.RootElement.ValueKind != JsonValueKind.Object || doc.RootElement.TryGetProperty("id", out _);
        }
        catch (JsonException) { return true; }
    }
}
