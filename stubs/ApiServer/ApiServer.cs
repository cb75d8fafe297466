// Stand-in for the plug-in's remote service (generation, sign-in, plan and usage, feedback,
// telemetry) on HttpListener at 127.0.0.1. No language model can be had here: generation answers
// are computed from the request. Sign-in and billing are plain stand-ins; every user stays on the
// free plan. State is kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class ApiServer : IDisposable
    {
        private const string UserId = "user-1";
        private const string UserEmail = "designer@plugin.example";
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly Dictionary<string, DateTime> _accessTokens = new Dictionary<string, DateTime>();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private readonly Dictionary<string, bool> _sessions = new Dictionary<string, bool>();
        private int _used;

        public ApiServer(int port, int limit = 50)
        {
            Port = port;
            Limit = limit;
            PluginCode = NewToken(32);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public int Port { get; }
        public int Limit { get; }
        public string PluginCode { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";
        public int TokenLifetimeSeconds { get; set; } = 3600;
        public string LastSessionId { get; private set; }

        /// <summary>The pause between streamed events.</summary>
        public int StreamDelayMs { get; set; } = 10;

        /// <summary>When set, the chat and fix routes answer this status, as a failing service would.</summary>
        public int? ForcedStatus { get; set; }

        /// <summary>Every request body received, by path, in order.</summary>
        public List<KeyValuePair<string, JObject>> Recorded { get; } = new List<KeyValuePair<string, JObject>>();

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static void Main(string[] args)
        {
            int port = 5057, limit = 50;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--limit") limit = int.Parse(args[i + 1]);
            }
            var server = new ApiServer(port, limit);
            server.Start();
            Console.WriteLine($"Service stand-in on {server.BaseUrl}");
            Console.WriteLine($"Plug-in code: {server.PluginCode}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch (Exception) { }
        }

        /// <summary>What the browser does when it opens the session url.</summary>
        public bool CompleteSession(string sessionId)
        {
            lock (_lock)
            {
                if (!_sessions.ContainsKey(sessionId)) return false;
                _sessions[sessionId] = true;
                return true;
            }
        }

        public void RevokeAccessTokens()
        {
            lock (_lock) _accessTokens.Clear();
        }

        public void RevokeAllTokens()
        {
            lock (_lock) { _accessTokens.Clear(); _refreshTokens.Clear(); }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var path = request.Url.AbsolutePath.TrimEnd('/');
                string text;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                JObject body = null;
                try { body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text); } catch (Exception) { body = new JObject(); }
                lock (_lock) Recorded.Add(new KeyValuePair<string, JObject>(path, body));
                Route(context, request.HttpMethod, path, body);
            }
            catch (Exception ex)
            {
                try { Json(context, 500, new { error = "Internal server error: " + ex.Message }); } catch (Exception) { }
            }
        }

        private void Route(HttpListenerContext context, string method, string path, JObject body)
        {
            if (method == "GET" && path.StartsWith("/dashboard"))
            {
                Page(context, path);
                return;
            }
            if (method == "GET" && path.StartsWith("/auth/complete/"))
            {
                bool done = CompleteSession(path.Substring("/auth/complete/".Length));
                Html(context, done ? 200 : 404, done ? "<h1>Signed in</h1><p>You can return to Grasshopper.</p>" : "<h1>Unknown sign-in session</h1>");
                return;
            }

            switch (path)
            {
                case "/api/auth/plugin-code":
                    if (body["code"]?.ToString() == PluginCode) Json(context, 200, IssueTokens());
                    else Json(context, 401, new { error = "Invalid or expired plugin code" });
                    return;
                case "/api/auth/session":
                    var sessionId = NewToken(8);
                    lock (_lock) _sessions[sessionId] = false;
                    LastSessionId = sessionId;
                    var url = $"{BaseUrl}/auth/complete/{sessionId}";
                    // the browser may not open: opening this address finishes the sign-in
                    Console.WriteLine($"Sign-in session: {url}");
                    Json(context, 200, new { sessionId, url });
                    return;
                case "/api/auth/refresh":
                    var refreshToken = body["refreshToken"]?.ToString() ?? "";
                    bool known;
                    lock (_lock) known = _refreshTokens.Remove(refreshToken);
                    if (known) Json(context, 200, IssueTokens());
                    else Json(context, 401, new { error = "Invalid refresh token" });
                    return;
            }
            if (method == "GET" && path.StartsWith("/api/auth/session/"))
            {
                var id = path.Substring("/api/auth/session/".Length);
                bool exists, completed = false;
                lock (_lock)
                {
                    exists = _sessions.TryGetValue(id, out completed);
                    if (completed) _sessions.Remove(id);
                }
                if (!exists) Json(context, 404, new { error = "Sign-in session not found or already used" });
                else if (!completed) Json(context, 202, new { status = "pending" });
                else Json(context, 200, IssueTokens());
                return;
            }

            if (!Authorized(context.Request))
            {
                Json(context, 401, new { error = "Unauthorized", code = "UNAUTHORIZED" });
                return;
            }

            switch (path)
            {
                case "/api/user/profile":
                    Json(context, 200, new { name = "Designer", email = UserEmail, plan = "free" });
                    return;
                case "/api/usage":
                    Json(context, 200, UsageSummary());
                    return;
                case "/api/grasshopper/chat" when ForcedStatus.HasValue:
                case "/api/grasshopper/fix" when ForcedStatus.HasValue:
                    Json(context, ForcedStatus.Value, new { error = "Service unavailable", code = "SERVER_ERROR" });
                    return;
                case "/api/grasshopper/chat":
                    if (!UseCredit(context)) return;
                    Chat(context, body);
                    return;
                case "/api/grasshopper/fix":
                    if (!UseCredit(context)) return;
                    Fix(context, body);
                    return;
                case "/api/feedback":
                    if (string.IsNullOrWhiteSpace(body["message"]?.ToString())) Json(context, 400, new { error = "Feedback message is empty" });
                    else Json(context, 200, new { success = true });
                    return;
                case "/api/grasshopper/fix/success":
                case "/api/grasshopper/fix/failure":
                case "/api/component/register":
                case "/api/errors/report":
                    Json(context, 200, new { success = true });
                    return;
            }
            Json(context, 404, new { error = "Not found: " + path });
        }

        private bool Authorized(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ")) return false;
            lock (_lock) return _accessTokens.TryGetValue(header.Substring(7), out var expires) && expires > DateTime.UtcNow;
        }

        private object IssueTokens()
        {
            var access = NewToken(24);
            var refresh = NewToken(24);
            lock (_lock)
            {
                _accessTokens[access] = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds);
                _refreshTokens.Add(refresh);
            }
            return new { accessToken = access, refreshToken = refresh, expiresIn = TokenLifetimeSeconds, user = new { id = UserId, email = UserEmail } };
        }

        private static string NewToken(int bytes)
        {
            var data = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            return string.Concat(data.Select(b => b.ToString("x2")));
        }

        /// <summary>Time until the monthly reset, in whole days.</summary>
        private static int SecondsToMonthEnd()
        {
            var now = DateTime.UtcNow;
            var left = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1) - now;
            return (int)Math.Ceiling(left.TotalDays) * 86400;
        }

        private object UsageSummary()
        {
            int used;
            lock (_lock) used = _used;
            return new { used, limit = Limit, percentage = Limit == 0 ? 100.0 : 100.0 * used / Limit, resetsIn = SecondsToMonthEnd(), unlimited = false };
        }

        /// <summary>One credit per chat, generation or fix; past the monthly limit the answer is 429.</summary>
        private bool UseCredit(HttpListenerContext context)
        {
            int used;
            lock (_lock)
            {
                used = _used;
                if (used < Limit) { _used++; return true; }
            }
            Json(context, 429, new
            {
                code = "RATE_LIMIT_EXCEEDED",
                error = "Usage limit reached for this month",
                plan = "free",
                usage = new { allowed = false, reason = "monthly_limit", percentage = 100.0, used, limit = Limit, remaining = 0, resetsIn = SecondsToMonthEnd() },
                upgrades = new[] { new { id = "pro", name = "Pro", credits = 500, price = 20 } }
            });
            return false;
        }

        private void Chat(HttpListenerContext context, JObject body)
        {
            bool stream = body["thinking"] != null;
            bool hasCode = body["hasCode"]?.Value<bool>() == true;
            // The plug-in sends message fields as Role, Content, ImageBase64 and ImageMimeType.
            var last = (body["messages"] as JArray)?.OfType<JObject>().LastOrDefault(m => Field(m, "role") == "user");
            var message = Field(last, "content") ?? "";
            var code = ExtractCode(message);

            if (code != null)
            {
                var intent = hasCode ? "improve" : "generate";
                var data = Describe(code, message.Replace(code, ""));
                var componentId = Guid.NewGuid().ToString();
                if (!stream)
                {
                    Json(context, 200, new { success = true, intent, message = (string)null, data, componentId });
                    return;
                }
                Stream(context, new object[]
                {
                    new { type = "action", action = intent },
                    new { type = "generating", message = $"Generating {data["label"]}..." },
                    new { type = "complete", intent, data, componentId }
                });
                return;
            }

            int words = message.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
            var action = words < 3 ? "clarify" : "respond";
            var reply = action == "clarify"
                ? $"Could you tell me more about \"{message.Trim()}\"? Say what the component takes in and what it should give out."
                : $"You asked: \"{message.Trim()}\". To build it as a component, paste its C# in a fenced code block with a RunScript method.";
            var image = Field(last, "imageBase64");
            if (!string.IsNullOrEmpty(image))
                reply += $" I received your image ({Field(last, "imageMimeType")}, {image.Length * 3 / 4} bytes).";

            if (!stream)
            {
                Json(context, 200, new { success = true, intent = "chat", message = reply });
                return;
            }
            var events = new List<object> { new { type = "action", action } };
            var parts = reply.Split(' ');
            for (int i = 0; i < parts.Length; i += 4)
                events.Add(new { type = "chunk", content = string.Join(" ", parts.Skip(i).Take(4)) + (i + 4 < parts.Length ? " " : "") });
            events.Add(new { type = "complete", intent = action });
            Stream(context, events);
        }

        /// <summary>The code with every line that the error text names as (line,col) removed.</summary>
        private void Fix(HttpListenerContext context, JObject body)
        {
            var code = body["originalCode"]?.ToString() ?? "";
            var bad = new HashSet<int>(Regex.Matches(body["errorMessage"]?.ToString() ?? "", @"\((\d+),\d+\)")
                .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)));
            var lines = code.Split('\n');
            var fixedCode = string.Join("\n", lines.Where((line, i) => !bad.Contains(i + 1)));
            Json(context, 200, new { success = true, data = Describe(fixedCode, "") });
        }

        private static string Field(JObject message, string name)
        {
            var value = message?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return value == null || value.Type == JTokenType.Null ? null : value.ToString();
        }

        private static string ExtractCode(string message)
        {
            var match = Regex.Match(message, @"```[a-zA-Z#]*\s*\n(.*?)```", RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>Label from the class name; inputs and outputs from the RunScript signature.</summary>
        private static JObject Describe(string code, string text)
        {
            var label = Regex.Match(code, @"class\s+(\w+)").Groups[1].Value;
            var inputs = new JArray();
            var outputs = new JArray();
            var signature = Regex.Match(code, @"RunScript\s*\(([^)]*)\)");
            foreach (var raw in SplitParameters(signature.Groups[1].Value))
            {
                var m = Regex.Match(raw.Trim(), @"^(?:(ref|out)\s+)?(.+?)\s+(\w+)$");
                if (!m.Success) continue;
                var type = m.Groups[2].Value.Trim();
                var name = m.Groups[3].Value;
                var list = Regex.Match(type, @"^(?:System\.Collections\.Generic\.)?(?:List|IEnumerable|IList)<(.+)>$");
                var param = new JObject
                {
                    ["name"] = name,
                    ["type"] = list.Success ? list.Groups[1].Value : type,
                    ["access"] = list.Success ? "list" : "item",
                    ["description"] = $"{name} ({type})"
                };
                if (m.Groups[1].Success) { outputs.Add(param); continue; }
                var value = Regex.Match(text, $@"\b{name}\s*=\s*(\[[^\]]*\]|[^\s,;]+)");
                if (value.Success) param["defaultValue"] = ParseValue(value.Groups[1].Value);
                inputs.Add(param);
            }
            return new JObject { ["label"] = label == "" ? "Script" : label, ["code"] = code, ["inputs"] = inputs, ["outputs"] = outputs };
        }

        private static IEnumerable<string> SplitParameters(string list)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == '<') depth++;
                else if (list[i] == '>') depth--;
                else if (list[i] == ',' && depth == 0) { yield return list.Substring(start, i - start); start = i + 1; }
            }
            if (list.Trim().Length > 0) yield return list.Substring(start);
        }

        private static JToken ParseValue(string value)
        {
            try { return JToken.Parse(value); }
            catch (Exception) { return value; }
        }

        private static void Json(HttpListenerContext context, int status, object body) =>
            Send(context, status, "application/json", JsonConvert.SerializeObject(body));

        private static void Html(HttpListenerContext context, int status, string content) =>
            Send(context, status, "text/html", $"<!DOCTYPE html><html><body>{content}</body></html>");

        private static void Send(HttpListenerContext context, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>Server-sent events: one "data: {json}" line each, then "data: [DONE]".</summary>
        private void Stream(HttpListenerContext context, IEnumerable<object> events)
        {
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/event-stream";
            context.Response.SendChunked = true;
            var output = context.Response.OutputStream;
            foreach (var evt in events.Select(JsonConvert.SerializeObject).Concat(new[] { "[DONE]" }))
            {
                var bytes = Encoding.UTF8.GetBytes("data: " + evt + "\n\n");
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
                Thread.Sleep(StreamDelayMs);
            }
            context.Response.Close();
        }

        private void Page(HttpListenerContext context, string path)
        {
            switch (path)
            {
                case "/dashboard":
                    Html(context, 200, $"<h1>Dashboard</h1><p>Plan: Free</p><p>Usage: {JsonConvert.SerializeObject(UsageSummary())}</p>");
                    return;
                case "/dashboard/billing":
                    Html(context, 200, "<h1>Billing</h1><p>You are on the Free plan. Paid plans cannot be bought from this stand-in.</p>");
                    return;
                case "/dashboard/settings":
                    Html(context, 200, $"<h1>Settings</h1><p>Plug-in code:</p><pre>{PluginCode}</pre>");
                    return;
            }
            Html(context, 404, "<h1>Not found</h1>");
        }
    }
}
