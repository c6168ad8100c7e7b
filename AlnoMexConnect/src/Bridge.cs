/*
 * Runs a loopback-only HTTP/1.1 server on port 43827 that lets approved web pages drive the
 * calibration engine. The constructor loads remembered origins from a text file under
 * LocalApplicationData and gives its own origin a fresh token. It then starts the listener and a
 * background accept thread, and each connection is handled on the thread pool. Handle parses the
 * request by hand, checks Host and Origin, and answers CORS preflights. POSTs go either to
 * pairing, which may ask the user and issues a per-origin token, or to /x, which needs that token
 * and forwards an operation to the engine. The tokens and trusted collections are shared across
 * threads under the pairing lock, and Revoke and EnablePreview change them while the server runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class Bridge : IDisposable
{
    /// <summary>
    /// The bridge's own origin; Allowed accepts it, and the constructor pairs it in advance with
    /// Token.
    /// </summary>
    internal const string Origin = "http://127.0.0.1:43827";
    /// <summary>
    /// Static so the static Allowed can read it and Program can set it before any Bridge exists;
    /// EnablePreview can turn it on later from another thread.
    /// </summary>
    internal static volatile bool Preview;
    private readonly TcpListener listener;
    private readonly EngineService engine = new EngineService(null, null);
    /// <summary>
    /// Maps each paired origin to its current token; it is read and written under the pairing lock
    /// in Handle and Revoke.
    /// </summary>
    private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
    private readonly object pairing = new object();
    /// <summary>
    /// Origins that skip the consent dialog; pairing writes this set to webs-autorizadas.txt and
    /// the constructor reads it back.
    /// </summary>
    private readonly HashSet<string> trusted = new HashSet<string>();
    private volatile bool stopped;
    internal readonly string Token;

    private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 2000000 }; }
    private static string RandomToken()
    {
        // 32 random bytes become 64 uppercase hex characters once the dashes from BitConverter are
        // removed.
        byte[] bytes = new byte[32]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(bytes); } return BitConverter.ToString(bytes).Replace("-", "");
    }

    internal Bridge()
    {
        try
        {
            // Read errors are ignored, and each saved entry is checked again with Allowed, so
            // "null" and any non-matching origin are dropped.
            string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrisaTo", "Connect", "webs-autorizadas.txt");
            if (File.Exists(saved))
                foreach (string origin in File.ReadAllLines(saved))
                    if (origin != "null" && Allowed(origin)) trusted.Add(origin);
        }
        catch { }
        // The preview origin is trusted here only if the flag was set before construction;
        // EnablePreview covers the later case.
        if (Preview) trusted.Add("http://127.0.0.1:43828");
        Token = RandomToken(); tokens.Add(Origin, Token);
        // Binding to IPAddress.Loopback keeps the port off external interfaces; if the port is
        // taken, Start throws and construction fails.
        listener = new TcpListener(IPAddress.Loopback, 43827); listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    /// <summary>
    /// "null" needs consent even when remembered, which SelfTest checks. Other origins skip it only
    /// if remembered or if they are one of the two fixed HTTPS hosts.
    /// </summary>
    internal static bool NeedsConsent(string origin, bool remembered) { return origin == "null" || (!remembered && origin != "https://controllerlab.example" && origin != "https://www.controllerlab.example"); }
    internal static bool Allowed(string origin)
    {
        if (origin == "null") return true;
        Uri uri; if (!Uri.TryCreate(origin, UriKind.Absolute, out uri) || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "" || uri.UserInfo != "") return false;
        if ((Preview && origin == "http://127.0.0.1:43828") || origin == Origin) return true;
        return uri.Scheme == "https" && uri.IsDefaultPort && (uri.Host == "controllerlab.example" || uri.Host == "www.controllerlab.example");
    }

    /// <summary>
    /// After Dispose sets stopped, the exception from the stopped listener ends the loop; any other
    /// accept failure is ignored and the loop goes on.
    /// </summary>
    private void Accept()
    {
        while (!stopped)
        {
            try { TcpClient client = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Handle(client)); }
            catch { if (stopped) break; }
        }
    }

    private void Handle(TcpClient client)
    {
        using (client)
        {
            // Ten-second timeouts keep a stalled client from holding a pool thread.
            client.NoDelay = true; client.ReceiveTimeout = 10000; client.SendTimeout = 10000;
            string origin = null;
            try
            {
                NetworkStream stream = client.GetStream();
                List<byte> head = new List<byte>(); bool done = false;
                // Reads one byte at a time until CR LF CR LF (13 10 13 10), with a 16384-byte cap;
                // without the terminator the request fails with a 400.
                for (int b; head.Count < 16384 && (b = stream.ReadByte()) >= 0;)
                {
                    head.Add((byte)b);
                    int n = head.Count;
                    if (n >= 4 && head[n - 4] == 13 && head[n - 3] == 10 && head[n - 2] == 13 && head[n - 1] == 10) { done = true; break; }
                }
                if (!done) throw new IOException("Cabeceras incompletas.");
                string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // The request line must split on single spaces into exactly method, path and
                // version.
                string[] request = lines[0].Split(' '); if (request.Length != 3) throw new IOException("Solicitud no válida.");
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Header names compare case-insensitively, so "host" and "Host" together count as
                // a repeat and fail. Lines with no colon, or a colon first, are skipped, including
                // the trailing blank lines.
                for (int i = 1; i < lines.Length; i++) { int p = lines[i].IndexOf(':'); if (p > 0) { string name = lines[i].Substring(0, p); if (headers.ContainsKey(name)) throw new IOException("Cabecera repetida."); headers.Add(name, lines[i].Substring(p + 1).Trim()); } }
                // Host must match exactly, so a request with "localhost:43827" gets a 403 without
                // CORS headers.
                string host, header; if (!headers.TryGetValue("Host", out host) || host != "127.0.0.1:43827") { Reply(stream, 403, "Forbidden", "text/plain", null); return; }
                string path = request[1], method = request[0]; byte[] body = null;
                if (method == "POST")
                {
                    // A body is read only for POST and must declare 2 to 8192 bytes, 2 being the
                    // size of "{}". The loop keeps reading until the body is complete, since one
                    // Read may return less.
                    int size; if (!headers.TryGetValue("Content-Length", out header) || !int.TryParse(header, out size) || size < 2 || size > 8192) throw new IOException("Longitud no válida.");
                    body = new byte[size]; int total = 0;
                    while (total < size) { int r = stream.Read(body, total, size - total); if (r == 0) throw new IOException("Cuerpo incompleto."); total += r; }
                }
                // An origin that fails Allowed is set to null, so no CORS headers are sent back to
                // it.
                headers.TryGetValue("Origin", out origin); bool allowedOrigin = origin != null && Allowed(origin); if (!allowedOrigin) origin = null;
                // Status answers any origin; an allowed origin is echoed in the CORS header,
                // otherwise "*". The version has three parts, such as 2.0.21.
                if (method == "GET" && path == "/bridge/status") { Reply(stream, 200, "{\"ok\":true,\"app\":\"AlnoMex Connect\",\"version\":\"" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "\",\"api\":2}", "application/json", origin ?? "*"); return; }
                // Status is listed here so a preflight for it passes.
                bool routeKnown = path == "/bridge/status" || path == "/bridge/pair" || path == "/x";
                if (!allowedOrigin || !routeKnown) { Reply(stream, 403, "Forbidden", "text/plain", origin); return; }
                if (method == "OPTIONS")
                {
                    // A preflight passes only if it asks for POST or GET; it is answered with 204
                    // and CORS headers.
                    string requestedMethod; if (!headers.TryGetValue("Access-Control-Request-Method", out requestedMethod) || (requestedMethod != "POST" && requestedMethod != "GET")) { Reply(stream, 403, "Forbidden", "text/plain", origin); return; }
                    Reply(stream, 204, "", "text/plain", origin); return;
                }
                // Everything else must be a POST with Content-Type exactly "application/json" (a
                // charset parameter fails) and no Transfer-Encoding. That type is not
                // CORS-safelisted, so browsers send a preflight first.
                if (method != "POST" || !headers.TryGetValue("Content-Type", out header) || header != "application/json" || headers.ContainsKey("Transfer-Encoding")) { Reply(stream, 403, "Forbidden", "text/plain", origin); return; }
                // Malformed JSON throws and ends in a 400 with code "REQUEST".
                Dictionary<string, object> json = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                if (path == "/bridge/pair")
                {
                    // The lock is held while the dialog is open, so other pair and token checks
                    // wait for the user's answer.
                    lock (pairing)
                    {
                        string current;
                        // An origin that is already paired gets its existing token back. "null"
                        // always takes this branch, so each request from it asks again and
                        // replaces its token.
                        if (origin == "null" || !tokens.TryGetValue(origin, out current))
                        {
                            if (NeedsConsent(origin, trusted.Contains(origin)))
                            {
                                // The default button is No, so pressing Enter refuses.
                                if (MessageBox.Show(origin == "null" ? "Una página sin dirección web solicita leer y calibrar el mando Xbox.\n\nAcepta solo si acabas de abrir tu index.html de PrisaTo y esperabas esta solicitud. El navegador no informa qué archivo la solicita.\n\nEste permiso dura esta sesión y no se recuerda para otros archivos." : "¿Permitir que " + origin + " use AlnoMex Connect para leer y calibrar el mando Xbox conectado?\n\nSe conservará una copia inicial en este PC. La autorización de esta web se recordará en este PC.", "AlnoMex Connect — autorizar web", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                                { Reply(stream, 403, "{\"error\":\"Permiso no concedido.\"}", "application/json", origin); return; }
                            }
                            // "null" is never remembered. The whole trusted set is rewritten to
                            // the file, and write errors are ignored.
                            if (origin != "null") trusted.Add(origin);
                            try { string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrisaTo", "Connect"); Directory.CreateDirectory(folder); File.WriteAllLines(Path.Combine(folder, "webs-autorizadas.txt"), new List<string>(trusted).ToArray()); }
                            catch { }
                            current = RandomToken(); tokens[origin] = current;
                        }
                        Reply(stream, 200, Json().Serialize(new { token = current }), "application/json", origin);
                    }
                    return;
                }
                string expected; object oid; Guid id; int op; object value;
                lock (pairing)
                {
                    // Origin is non-null here because unallowed origins were already refused. The
                    // header must equal the token stored for that exact origin.
                    if (!tokens.TryGetValue(origin, out expected) || !headers.TryGetValue("X-AlnoMex-Token", out header) || header != expected) { Reply(stream, 403, "{\"error\":\"Vuelve a autorizar AlnoMex Connect.\"}", "application/json", origin); return; }
                }
                // After pairing, only /x remains, so a POST to /bridge/status gets 404.
                if (path != "/x") { Reply(stream, 404, "Not found", "text/plain", origin); return; }
                if (!json.TryGetValue("c", out oid) || !Guid.TryParse(Convert.ToString(oid), out id)) throw new CalibrationIssue("REQUEST");
                if (!json.TryGetValue("q", out value)) throw new CalibrationIssue("REQUEST"); double number;
                // q must be a whole number from 1 to 15: 3 or 3.0 pass, while 3.5 or 16 throw
                // REQUEST.
                if (!double.TryParse(Convert.ToString(value), out number) || Double.IsNaN(number) || number != Math.Truncate(number) || number < 1 || number > 15) throw new CalibrationIssue("REQUEST"); op = (int)number;
                // d is optional, but when present it must be a JSON object.
                Dictionary<string, object> data = json.ContainsKey("d") ? json["d"] as Dictionary<string, object> : new Dictionary<string, object>();
                if (data == null) throw new CalibrationIssue("REQUEST");
                // The key joins origin and GUID in "N" form (32 hex digits), so the same GUID sent
                // from two origins names two separate sessions.
                object result = engine.Request(origin + "|" + id.ToString("N"), op, data);
                Reply(stream, 200, Json().Serialize(result), "application/json", origin);
            }
            catch (Exception ex)
            {
                // A CalibrationIssue sends its Code and any other failure sends "REQUEST". If the
                // failure came before Origin was read, origin is null and no CORS headers go out;
                // a failed reply is ignored.
                try { Reply(client.GetStream(), 400, Json().Serialize(new { error = ex is CalibrationIssue ? ((CalibrationIssue)ex).Code : "REQUEST" }), "application/json", origin); }
                catch { }
            }
        }
    }

    private static void Reply(Stream s, int code, string text, string type, string origin)
    {
        ReplyBytes(s, code, Encoding.UTF8.GetBytes(text), type, origin);
    }
    private static void ReplyBytes(Stream s, int code, byte[] bytes, string type, string origin)
    {
        // CORS headers go out only for a known origin, echoing it exactly;
        // Access-Control-Allow-Private-Network answers private-network preflights.
        string cors = origin == null ? "" : "Access-Control-Allow-Origin: " + origin + "\r\nVary: Origin\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, X-AlnoMex-Token\r\nAccess-Control-Allow-Private-Network: true\r\n";
        // Content-Length counts UTF-8 bytes, not characters. Connection: close matches the
        // one-request-per-connection handling.
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " Response\r\nContent-Type: " + type + "\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nContent-Security-Policy: frame-ancestors 'none'\r\nReferrer-Policy: no-referrer\r\n" + cors + "\r\n");
        s.Write(head, 0, head.Length); s.Write(bytes, 0, bytes.Length);
    }

    internal bool FirmwareBusy { get { return engine.FirmwareBusy; } }

    /// <summary>
    /// Takes the lock because trusted is shared with pairing.
    /// </summary>
    internal void EnablePreview() { lock (pairing) { Preview = true; trusted.Add("http://127.0.0.1:43828"); } }
    internal void Revoke()
    {
        lock (pairing)
        {
            // Only the bridge's own pairing is restored, so every web page must pair and be
            // approved again; the saved file is emptied as well.
            trusted.Clear(); tokens.Clear(); tokens.Add(Origin, Token);
            try { File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrisaTo", "Connect", "webs-autorizadas.txt"), ""); } catch { }
        }
    }
    /// <summary>
    /// stopped is set before Stop so the accept thread treats the resulting exception as shutdown.
    /// </summary>
    public void Dispose() { stopped = true; listener.Stop(); engine.Dispose(); }
}
