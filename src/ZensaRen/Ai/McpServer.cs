/*
 * Runs a JSON-RPC server over a named pipe that lets an MCP client list and call AiTools tools
 * through an AiRevitBridge. Start stores the bridge, writes the current tool list to mcp.json
 * under the user's application-data folder and starts a background listener. Loop hands each
 * accepted connection to its own thread, where Serve reads one request per line and writes back
 * what Handle returns. The static fields are shared by these threads and by the panel, which reads
 * the activity properties. Stop clears the running flag and disposes the waiting pipe, which ends
 * the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZensaRen.Ai
{
    public static class McpServer
    {
        public const string PipeName = "ZensaRen-Mcp";
        /// <summary>
        /// Sent in the initialize reply only when the client supplies no protocolVersion of its
        /// own.
        /// </summary>
        private const string ProtocolVersion = "2025-06-18";
        private static AiRevitBridge _bridge;
        private static Thread _listener;
        /// <summary>
        /// Volatile because the listener and connection threads read it while Start and Stop set it
        /// from another thread.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// Holds a pipe only while it waits for a client, so Stop can dispose it and make
        /// WaitForConnection throw; it is null while a connection is being handed off.
        /// </summary>
        private static NamedPipeServerStream _current;

        // Actividad (para el panel): último cliente y llamadas a herramientas del día.
        private static int _callsToday;
        private static DateTime _callsDay = DateTime.Today;
        /// <summary>
        /// The count resets lazily: the first read on a new day sets the day and zeroes the counter
        /// before returning it.
        /// </summary>
        public static int CallsToday { get { if (_callsDay != DateTime.Today) { _callsDay = DateTime.Today; _callsToday = 0; } return _callsToday; } }
        public static string LastTool { get; private set; }
        public static DateTime? LastToolTime { get; private set; }
        public static DateTime? LastRequest { get; private set; }
        public static string LastClient { get; private set; }
        public static string LastError { get; private set; }

        public static bool IsRunning => _running;
        public static AiRevitBridge Bridge => _bridge;

        /// <summary>Escribe el archivo del bridge e inicia el pipe. La lectura del pipe va en un hilo aparte.</summary>
        public static bool Start(AiRevitBridge bridge)
        {
            // A second Start while running keeps the first bridge and does not rewrite mcp.json.
            if (_running) return true;
            _bridge = bridge; LastError = null;
            WriteBridgeFile();
            _running = true;
            _listener = new Thread(Loop) { IsBackground = true, Name = "ZensaRen-MCP" };
            _listener.Start();
            return true;
        }

        public static void Stop()
        {
            // Connections already being served notice the cleared flag only after their current
            // ReadLine returns.
            _running = false;
            try { _current?.Dispose(); } catch { }
        }

        private static void WriteBridgeFile()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Localization.UiStrings.EK());
                Directory.CreateDirectory(dir);
                // The file holds the tool list as it was at Start, so a later change of read-only
                // mode shows in tools/list but not here. Any failure is ignored and the pipe still
                // starts.
                File.WriteAllText(Path.Combine(dir, "mcp.json"), ZensaRen.Infrastructure.MiniJson.Write(ListTools()), new UTF8Encoding(false));
            }
            catch { }
        }

        private static List<object> ListTools()
        {
            // Tools whose name starts with "calnofen_" are never listed, and write tools are
            // hidden in read-only mode. Every definition must have a string "name".
            return AiTools.Definitions().OfType<Dictionary<string, object>>()
                .Where(t => !((string)t[Localization.UiStrings.Ik()]).StartsWith("calnofen_"))
                .Where(t => !ConnectionSettings.ReadOnly || !AiTools.WriteTools.Contains((string)t[Localization.UiStrings.Ik()]))
                .Select(t => (object)new Dictionary<string, object>
                {
                    ["name"] = t[Localization.UiStrings.Ik()],
                    ["description"] = t[Localization.UiStrings.Nn()],
                    ["inputSchema"] = t.TryGetValue(Localization.UiStrings.NQ(), out var schema) ? schema : new Dictionary<string, object> { ["type"] = Localization.UiStrings.Nq() }
                })
                .ToList();
        }

        private static void Loop()
        {
            while (_running)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // At most four instances of this pipe may exist at once, and only the current
                    // user can connect; creating a fifth throws, which the catch records before
                    // retrying.
                    pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    _current = pipe;
                    pipe.WaitForConnection();
                    _current = null;
                    // A client that connects just as Stop runs is dropped instead of served.
                    if (!_running) { pipe.Dispose(); break; }
                    var p = pipe;
                    new Thread(() => Serve(p)) { IsBackground = true, Name = "ZensaRen-MCP-conn" }.Start();
                    // El hilo de la conexión se queda con el pipe. Vuelve a escuchar.
                }
                catch (Exception ex)
                {
                    try { pipe?.Dispose(); } catch { }
                    if (!_running) break;
                    LastError = ex.Message;
                    // The pause keeps a repeating failure, such as the instance limit, from
                    // spinning the loop.
                    Thread.Sleep(2000);
                }
            }
        }

        private static void Serve(NamedPipeServerStream pipe)
        {
            var enc = new UTF8Encoding(false);
            StreamReader reader = null; StreamWriter writer = null;
            // An IOException or ObjectDisposedException means the client went away or the pipe was
            // closed, so LastError is cleared instead of recording it.
            try
            {
                reader = new StreamReader(pipe, enc);
                // AutoFlush sends each reply as soon as its line is written, since the client
                // waits for one reply line per request.
                writer = new StreamWriter(pipe, enc) { AutoFlush = true };
                string line;
                while (_running && (line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    string resp = Handle(line);
                    // Handle returns null for notifications, which get no reply line.
                    if (resp != null) writer.WriteLine(resp);
                }
            }
            catch (Exception ex) { LastError = (ex is IOException || ex is ObjectDisposedException) ? null : ex.Message; }
            finally { try { writer?.Dispose(); } catch { } try { reader?.Dispose(); } catch { } try { pipe.Dispose(); } catch { } }
        }

        // ===== JSON-RPC =====
        public static string Handle(string line)
        {
            Dictionary<string, object> req;
            try { req = ZensaRen.Infrastructure.MiniJson.Parse(line) as Dictionary<string, object>; }
            catch { return Err(null, -32700, "JSON inválido"); }
            // The line parsed but is not a JSON object, for example an array or a bare number.
            if (req == null) return Err(null, -32600, "Petición vacía");

            // A request without an id is a notification; id stays null, and any reply echoes it as
            // null.
            bool hasId = req.ContainsKey("id");
            object id = hasId ? req["id"] : null;
            string method = ZensaRen.Infrastructure.MiniJson.Str(req, "method") ?? "";
            // Absent or non-object params leave p null, which the cases that read it check first.
            var p = req.TryGetValue("params", out var pp) ? pp as Dictionary<string, object> : null;
            LastRequest = DateTime.Now;

            switch (method)
            {
                case "initialize":
                    var ip = p != null && p.TryGetValue("clientInfo", out var ciObj) ? ciObj as Dictionary<string, object> : null;
                    LastClient = ip == null ? null : ZensaRen.Infrastructure.MiniJson.Str(ip, "name");
                    // The client's own protocol version is echoed when present, so the server
                    // agrees to whatever version the client asks for.
                    string reqProto = p == null ? null : ZensaRen.Infrastructure.MiniJson.Str(p, "protocolVersion");
                    return Ok(id, new Dictionary<string, object>
                    {
                        ["protocolVersion"] = string.IsNullOrEmpty(reqProto) ? ProtocolVersion : reqProto,
                        ["capabilities"] = new Dictionary<string, object> { ["tools"] = new Dictionary<string, object> { [Localization.UiStrings.pm()] = true } },
                        ["serverInfo"] = new Dictionary<string, object> { ["name"] = "ZensaRen-BIM-MCP", ["version"] = typeof(McpServer).Assembly.GetName().Version.ToString() },
                        ["instructions"] = "Ayuda a desarrollar la documentación BIM (Revit y BD) de una torre: lee tablas de proyectos/planos/vistas/ajustes/familias/material y crea o renombra registros cuando el diseñador lo pide. Antes de escribir planea las categorías y llámalas en orden (cargar familias antes de ubicar instancias); no modifiques geometría no relacionada ni borres. SIEMPRE entrega el resultado al final en un archivo .xlsx descargable con la herramienta export_to_excel."
                    });
                case "ping":
                    // A ping without an id is treated as a notification and gets no reply.
                    return hasId ? Ok(id, new Dictionary<string, object>()) : null;
                case "tools/list":
                    return Ok(id, new Dictionary<string, object> { ["tools"] = ListTools() });
                case "tools/call":
                    string name = p == null ? null : ZensaRen.Infrastructure.MiniJson.Str(p, "name");
                    // Names starting with calnofen_ are refused here as well as hidden by
                    // ListTools.
                    if (string.IsNullOrEmpty(name) || name.StartsWith("calnofen_"))
                        return Err(id, -32602, "Nombre de herramienta inválido; verifica la configuración del MCP");
                    // p cannot be null here, since a non-empty name can only come from p.
                    var args = p.TryGetValue("arguments", out var aObj) ? aObj as Dictionary<string, object> : null;
                    // Reading CallsToday first runs its day reset, so the increment lands in
                    // today's count.
                    _ = CallsToday;
                    Interlocked.Increment(ref _callsToday);
                    LastTool = name; LastToolTime = DateTime.Now;

                    // A read-only refusal comes back as a normal result with isError set, not as a
                    // JSON-RPC error, so the client sees the message text.
                    if (ConnectionSettings.ReadOnly && AiTools.WriteTools.Contains(name))
                        return Ok(id, new Dictionary<string, object>
                        {
                            ["content"] = new List<object> { new Dictionary<string, object> { ["type"] = "text", ["text"] = "Modo 'Solo lectura': esta conexión no permite modificar el modelo con '" + name + "'. Para permitirlo, abre el panel ZensaRen (extensión de navegador) y desmarca 'Solo lectura'." } },
                            ["isError"] = true
                        });

                    // La exportación del libro corre en segundo plano y se responde de inmediato.
                    if (name == "export_to_excel" && _bridge != null)
                    {
                        // Missing arguments become an empty dictionary, which the reply also reads
                        // for fileName, falling back to proyecto.xlsx.
                        var a = args ?? new Dictionary<string, object>();
                        // The export gets 30 minutes instead of the 5 used below, and any
                        // exception in this thread is discarded; the reply is sent before the
                        // export finishes.
                        new Thread(() => { try { _bridge.Run(name, a, true, TimeSpan.FromMinutes(30), true); } catch { } }) { IsBackground = true }.Start();
                        return Ok(id, new Dictionary<string, object>
                        {
                            ["content"] = new List<object> { new Dictionary<string, object> { ["type"] = "text", ["text"] = "Libro generándose: descarga '" + (ZensaRen.Infrastructure.MiniJson.Str(a, "fileName") ?? "proyecto.xlsx") + "' (ventana entrante o panel del plugin)." } },
                            ["isError"] = false
                        });
                    }
                    object result;
                    // Without a bridge, the result is a dictionary whose only key is gx, which the
                    // check below reports as an error.
                    if (_bridge == null) result = new Dictionary<string, object> { [Localization.UiStrings.gx()] = "Bridge no inicializado" };
                    else result = _bridge.Run(name, args ?? new Dictionary<string, object>(), true, TimeSpan.FromMinutes(5), true);
                    // This counts as an error only when the error key (gx, as AiTools writes it) is the
                    // dictionary's sole key. For example, {gx: "x", "n": 1} is reported as a success.
                    bool isError = result is Dictionary<string, object> rd && rd.ContainsKey(Localization.UiStrings.gx()) && rd.Count == 1;
                    // The tool result, whatever its shape, is serialized to JSON and sent as one
                    // text content item.
                    return Ok(id, new Dictionary<string, object>
                    {
                        ["content"] = new List<object> { new Dictionary<string, object> { ["type"] = "text", ["text"] = ZensaRen.Infrastructure.MiniJson.Write(result) } },
                        ["isError"] = isError
                    });
                default:
                    // Unknown methods get -32601 only when they carry an id; unknown notifications
                    // are dropped.
                    return hasId ? Err(id, -32601, "Método no soportado: " + method) : null;
            }
        }

        /// <summary>
        /// Both helpers build JSON-RPC 2.0 envelopes whose id is whatever the request sent,
        /// including null.
        /// </summary>
        private static string Ok(object id, object result) =>
            ZensaRen.Infrastructure.MiniJson.Write(new Dictionary<string, object> { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result });
        private static string Err(object id, int code, string message) =>
            ZensaRen.Infrastructure.MiniJson.Write(new Dictionary<string, object> { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new Dictionary<string, object> { ["code"] = code, ["message"] = message } });
    }
}
