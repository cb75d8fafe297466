/*
 * Sends authenticated JSON POST requests to a backend for AI code generation, code fixing, chat,
 * component registration and failure reporting, and turns the JSON replies into
 * CodeGenerationResult objects or typed exceptions. Most public methods first call
 * EnsureAuthenticatedAsync, then build an anonymous request body and pass it to CallApiAsync.
 * CallApiAsync attaches the bearer token, retries once after a 401 if a token refresh succeeds,
 * and turns other non-success replies into PlanariaApiException through ParseApiError.
 * ChatStreamAsync instead reads server-sent "data: " lines and forwards each parsed event to a
 * callback. All instances share one static HttpClient and the static UsageChanged event, which is
 * raised after a successful fix, a chat reply or a finished stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GrasshopperAI.Auth;
using GrasshopperAI.Utils;

namespace GrasshopperAI.Services
{
    /// <summary>
    /// Planaria API 服務
    /// 調用 Planaria 後端進行 AI 代碼生成，使用 AuthService 進行認證
    /// </summary>
    public class PlanariaApiService
    {
        // === 設置 TLS（在靜態構造函數中） ===
        static PlanariaApiService()
        {
            // 共用一個靜態 HttpClient，只允許 TLS 1.2 和 TLS 1.3
            _httpClient = new HttpClient(new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CheckCertificateRevocationList = true,
                MaxConnectionsPerServer = 5,
            });

            // The 300-second limit covers each SendAsync on the shared client. A timeout surfaces
            // as TaskCanceledException, which CallApiAsync maps to a 504 NETWORK_ERROR.
            _httpClient.Timeout = TimeSpan.FromSeconds(300);
        }

        /// <summary>
        /// This field is assigned once, in the static constructor, and is shared by every instance
        /// and by the static ReportClientErrorAsync. The handler settings therefore apply to every
        /// call in this class: TLS 1.2/1.3 only, a revocation-list check, and at most five
        /// connections per server.
        /// </summary>
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// 會在每次成功生成後由 ChatAsync / ChatStreamAsync / FixCodeAsync 內部呼叫，
        /// 訂閱方就能刷新最新的用量。
        /// </summary>
        public static event EventHandler UsageChanged;

        /// <summary>callback 內部保護：訂閱方不能因為自己出問題就讓 API 呼叫炸掉</summary>
        private static void OnUsageChanged()
        {
            // The sender is null because the event is static. Any exception thrown by a subscriber
            // stops here, so a failing UI refresh never turns a finished API call into a failure.
            try { UsageChanged?.Invoke(null, EventArgs.Empty); }
            catch (Exception)
            {
                // 訂閱方炸了不要影響呼叫方
                // swallow — UI 刷新是 best-effort
            }
        }

        /// <summary>
        /// 檢查是否已登入
        /// </summary>
        public bool IsAuthenticated => AuthService.Instance.IsLoggedIn;

        /// <summary>
        /// 取得當前用戶郵箱
        /// </summary>
        public string CurrentUserEmail => AuthService.Instance.UserEmail;

        #region API Methods

        /// <summary>
        /// 修復錯誤的代碼
        /// </summary>
        public async Task<CodeGenerationResult> FixCodeAsync(
            string originalCode,
            string errorMessage,
            string componentDescription,
            string[] inputParams,
            string[] outputParams,
            Dictionary<string, string> currentAccess = null,
            int attempt = 1,
            AIRequestOptions options = null)
        {
            // A null options argument is replaced before use, so options.ThinkingMode in the
            // request body is never read from null.
            options = options ?? AIRequestOptions.Default;
            // 檢查是否已登入
            if (!await EnsureAuthenticatedAsync().ConfigureAwait(false))
            {
                // This is thrown outside the try block, so the caller receives it directly rather
                // than wrapped as a PlanariaApiException.
                throw new AuthenticationRequiredException();
            }

            try
            {
                // Null parameter arrays and a null access map are sent as empty JSON arrays and an
                // empty object rather than null. The attempt counter and the thinking mode are
                // forwarded unchanged for the server to use.
                var requestBody = new
                {
                    originalCode,
                    errorMessage,
                    componentDescription,
                    inputParams = inputParams ?? new string[0],
                    outputParams = outputParams ?? new string[0],
                    currentAccess = currentAccess ?? new Dictionary<string, string>(),
                    attempt,
                    thinking = options.ThinkingMode
                };

                // CallApiAsync already throws PlanariaApiException for transport errors and
                // non-success HTTP statuses. This call only returns when the body arrived with a
                // 2xx status.
                var responseJson = await CallApiAsync("/api/grasshopper/fix", requestBody).ConfigureAwait(false);
                // ParseResponse throws a plain Exception if "success" is not true or "data" is
                // missing. The last catch block wraps that exception as SERVER_ERROR.
                var result = ParseResponse(responseJson);
                // Subscribers are notified only after the reply parsed successfully, so a failed
                // fix does not trigger a usage refresh.
                OnUsageChanged();
                return result;
            }
            catch (AuthenticationRequiredException)
            {
                // Rethrowing keeps the exception type, so callers can tell "not logged in" apart
                // from API errors.
                throw;
            }
            catch (PlanariaApiException)
            {
                // A PlanariaApiException is passed through unchanged so that the usage, plan and
                // upgrade data parsed by ParseApiError reach the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Every other failure, including a parse error from ParseResponse, becomes status
                // 0 with code SERVER_ERROR and the original message prefixed with "AI fix
                // failed:".
                throw new PlanariaApiException(0, "SERVER_ERROR", $"AI fix failed: {ex.Message}");
            }
        }

        /// <summary>
        /// 未登入時拋出
        /// </summary>
        public class AuthenticationRequiredException : Exception
        {
            public AuthenticationRequiredException() : base("Please login first")
            {
            }
        }

        /// <summary>
        /// Chat API 回應結果
        /// </summary>
        public class ChatResult
        {
            /// <summary>
            /// ChatAsync sets this to "generate" when the reply has no "intent" field.
            /// </summary>
            public string Intent { get; set; }  // "chat" or "generate"
            public string Message { get; set; }
            /// <summary>
            /// This stays null unless Intent is "generate" or "improve".
            /// </summary>
            public CodeGenerationResult GenerationResult { get; set; }
        }

        /// <summary>
        /// Chat 訊息（支援純文字或 multimodal）
        /// </summary>
        public class ChatMessageDto
        {
            /// <summary>
            /// ChatAsync sends only Role and Content. ChatStreamAsync also sends ImageBase64 and
            /// ImageMimeType.
            /// </summary>
            public string Role { get; set; }
            public string Content { get; set; }

            /// <summary>
            /// Base64 編碼的圖片資料（不含 data URL 前綴）。
            /// 只有當此訊息含圖時設定。
            /// </summary>
            public string ImageBase64 { get; set; }

            /// <summary>MIME 類型如 "image/png"、"image/jpeg"、"image/webp"、"image/gif"</summary>
            public string ImageMimeType { get; set; }
        }

        /// <summary>
        /// 統一聊天 API - 自動判斷意圖
        /// </summary>
        public async Task<ChatResult> ChatAsync(
            List<ChatMessageDto> messages,
            bool hasCode = false,
            string currentCode = null,
            string[] inputParams = null,
            string[] outputParams = null,
            Dictionary<string, string> currentAccess = null)
        {
            // The same login gate as FixCodeAsync. It runs outside the try block, so the exception
            // is not wrapped.
            if (!await EnsureAuthenticatedAsync().ConfigureAwait(false))
            {
                throw new AuthenticationRequiredException();
            }

            try
            {
                // Only Role and Content are sent for each message. The parameter arrays and the
                // access map are nested under "parameters" instead of sitting at the top level as
                // in FixCodeAsync. A null messages list throws here and reaches the caller as
                // SERVER_ERROR.
                var requestBody = new
                {
                    messages = messages.Select(m => new { m.Role, m.Content }).ToArray(),
                    hasCode,
                    currentCode,
                    parameters = new
                    {
                        inputParams = inputParams ?? new string[0],
                        outputParams = outputParams ?? new string[0],
                        currentAccess = currentAccess ?? new Dictionary<string, string>()
                    }
                };

                var responseJson = await CallApiAsync("/api/grasshopper/chat", requestBody).ConfigureAwait(false);
                // The reply is parsed here for "success", "intent" and "message", and parsed again
                // inside ParseResponse when generation data is expected.
                var json = JObject.Parse(responseJson);

                // A missing or false "success" field throws with the server's "error" text. The
                // catch below turns that into "AI chat failed: <text>".
                if (json["success"]?.Value<bool>() != true)
                {
                    throw new Exception(json["error"]?.ToString() ?? "Unknown error");
                }

                var result = new ChatResult
                {
                    Intent = json["intent"]?.ToString() ?? "generate",
                    Message = json["message"]?.ToString()
                };

                // For example, intent "chat" returns only Message. Intent "improve" also runs
                // ParseResponse, which throws if the reply has no "data" object; the whole call
                // then fails as SERVER_ERROR.
                if (result.Intent == "generate" || result.Intent == "improve")
                {
                    result.GenerationResult = ParseResponse(responseJson);
                }

                // Usage is refreshed after every successful chat, including replies that are plain
                // conversation.
                OnUsageChanged();
                return result;
            }
            catch (AuthenticationRequiredException)
            {
                throw;
            }
            catch (PlanariaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PlanariaApiException(0, "SERVER_ERROR", $"AI chat failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Each stream line produces one event. Type is always copied from the line, and the other
        /// fields depend on it: "action" fills Action, "chunk" fills Content, "generating" fills
        /// Message, "complete" fills Action (from "intent"), Message and GenerationResult, and
        /// "error" fills Error. An unknown type is still forwarded with only Type set.
        /// </summary>
        public class ChatStreamEvent
        {
            public string Type { get; set; }
            public string Action { get; set; }
            public string Content { get; set; }
            public string Message { get; set; }
            public string Error { get; set; }
            public CodeGenerationResult GenerationResult { get; set; }
        }

        /// <summary>
        /// ChatStreamAsync serializes only Name, Type and Access. Default is not sent.
        /// </summary>
        public class ParamInfo
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string Access { get; set; }
            public object Default { get; set; }
        }

        /// <summary>
        /// Level and Text are sent as lowercase "level" and "text" inside the runtime object of the
        /// stream request.
        /// </summary>
        public class RuntimeMessage
        {
            public string Level { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Status is sent as is. A null Messages list is sent as null rather than as an empty
        /// array.
        /// </summary>
        public class RuntimeState
        {
            public string Status { get; set; }
            public List<RuntimeMessage> Messages { get; set; }
        }

        /// <summary>
        /// Failures other than missing login and caller-requested cancellation are not thrown. They
        /// are delivered to onEvent as a single "error" event. Because of ConfigureAwait(false),
        /// onEvent may run on a thread-pool thread rather than the caller's context, so UI handlers
        /// must marshal back to the UI thread themselves.
        /// </summary>
        public async Task ChatStreamAsync(
            List<ChatMessageDto> messages,
            bool hasCode,
            string currentCode,
            List<ParamInfo> inputParams,
            List<ParamInfo> outputParams,
            RuntimeState runtime,
            Action<ChatStreamEvent> onEvent,
            AIRequestOptions options = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // A null options argument is replaced before use, so the thinking field below never
            // reads from null.
            options = options ?? AIRequestOptions.Default;
            if (!await EnsureAuthenticatedAsync().ConfigureAwait(false))
            {
                throw new AuthenticationRequiredException();
            }

            try
            {
                // 檢查最後一筆訊息是否含圖片，用於日誌判斷
                var lastMsg = messages.LastOrDefault();
                // hasImage is used only in the debug log line that follows. It checks the last
                // message only.
                bool hasImage = !string.IsNullOrEmpty(lastMsg?.ImageBase64);
                System.Diagnostics.Debug.WriteLine($"[ChatStream] Last message has image: {hasImage} (msg count: {messages.Count})");

                // Unlike ChatAsync, each message here also carries its image fields. Null input or
                // output lists become empty arrays, and a null runtime is sent as JSON null.
                var requestBody = new
                {
                    // 把 ImageBase64 + ImageMimeType 一起送去後端
                    messages = messages.Select(m => new
                    {
                        m.Role,
                        m.Content,
                        m.ImageBase64,
                        m.ImageMimeType
                    }).ToArray(),
                    hasCode,
                    currentCode,
                    parameters = new
                    {
                        inputs = inputParams?.Select(p => new { name = p.Name, type = p.Type, access = p.Access }).ToArray() ?? new object[0],
                        outputs = outputParams?.Select(p => new { name = p.Name, type = p.Type, access = p.Access }).ToArray() ?? new object[0]
                    },
                    runtime = runtime == null ? null : new
                    {
                        status = runtime.Status,
                        messages = runtime.Messages?.Select(m => new
                        {
                            level = m.Level,
                            text = m.Text
                        }).ToArray()
                    },
                    thinking = options.ThinkingMode
                };

                // The body is serialized once. This path has no 401 refresh-and-retry, so an
                // expired session shows up as a non-success status below.
                var content = new StringContent(
                    JsonConvert.SerializeObject(requestBody),
                    Encoding.UTF8,
                    "application/json"
                );

                // This is the same endpoint as ChatAsync. The server streams its reply here.
                var request = new HttpRequestMessage(HttpMethod.Post, $"{AuthService.ApiBaseUrl}/api/grasshopper/chat")
                {
                    Content = content
                };

                var token = AuthService.Instance.AccessToken;
                // The Authorization header is left off when the token is empty.
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                // HttpCompletionOption.ResponseHeadersRead - 讀到 header 就回傳,body 分批進來
                // 搭配 SendAsync(cancellationToken) 讓使用者中途取消能即時
                // 反映在 HTTP 連線關閉 + ReadLineAsync 退出，而不是等後端跑完全部。
                var response = await _httpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

                // A non-success status throws with the status code and response body. The general
                // catch below turns this into an "error" event for onEvent.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new Exception($"API error: {response.StatusCode} - {errorContent}");
                }

                // StreamReader decodes as UTF-8 by default, which matches JSON text sent as UTF-8.
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var reader = new System.IO.StreamReader(stream))
                {
                    string line;
                    // ReadLineAsync receives no token. Cancellation is noticed here only after the
                    // next line arrives, or when SendAsync's cancellation closes the connection.
                    while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        // Breaking here does not throw. The method still raises UsageChanged after
                        // the loop and returns normally.
                        if (cancellationToken.IsCancellationRequested) break;
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // Only lines that start with "data: " (with one space) are handled. Other
                        // server-sent-event fields, such as "event:" or comments, are skipped.
                        if (!line.StartsWith("data: ")) continue;

                        // Substring(6) removes the six characters of "data: ".
                        var jsonStr = line.Substring(6).Trim();
                        // The "[DONE]" marker ends the loop the same way the server closing the
                        // stream does.
                        if (jsonStr == "[DONE]") break;

                        try
                        {
                            // A line that is not valid JSON is dropped by the catch below. Because
                            // onEvent is invoked inside the same try, an exception thrown by the
                            // callback is also swallowed, and reading continues with the next
                            // line.
                            var json = JObject.Parse(jsonStr);
                            var eventType = json["type"]?.ToString();

                            var evt = new ChatStreamEvent { Type = eventType };

                            switch (eventType)
                            {
                                case "action":
                                    evt.Action = json["action"]?.ToString();
                                    break;
                                case "chunk":
                                    evt.Content = json["content"]?.ToString();
                                    break;
                                case "generating":
                                    evt.Message = json["message"]?.ToString();
                                    break;
                                case "complete":
                                    // The server's "intent" for the finished reply is stored in
                                    // Action, not in a separate field.
                                    evt.Action = json["intent"]?.ToString();
                                    evt.Message = json["message"]?.ToString();
                                    var dataToken = json["data"];
                                    if (dataToken != null)
                                    {
                                        // ParseGenerationData returns null instead of throwing on
                                        // malformed data. In that case the component ids below are
                                        // not set and the event goes out without a
                                        // GenerationResult.
                                        evt.GenerationResult = ParseGenerationData(dataToken);
                                        if (evt.GenerationResult != null)
                                        {
                                            // As in ParseResponse, the ids stand outside data.
                                            evt.GenerationResult.ComponentId = json["componentId"]?.ToString();
                                            evt.GenerationResult.ParentComponentId = json["parentComponentId"]?.ToString();
                                        }
                                    }
                                    break;
                                case "error":
                                    evt.Error = json["error"]?.ToString();
                                    break;
                            }

                            // The null-conditional lets callers pass no callback. The stream is
                            // still consumed and usage is still refreshed.
                            onEvent?.Invoke(evt);
                        }
                        catch (Exception)
                        {
                            // swallow — best-effort 解析；單行壞掉不影響主流程
                        }
                    }
                }

                // 串流結束 → 用量有變，通知訂閱方刷新
                OnUsageChanged();
            }
            catch (AuthenticationRequiredException)
            {
                // A missing login is the only error besides cancellation that reaches the caller
                // as an exception.
                throw;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation requested through the caller's token is rethrown. Other
                // cancellations, such as the HttpClient timeout, fall to the next catch and become
                // an "error" event.
                throw;
            }
            catch (Exception ex)
            {
                // The error event carries only the exception message. No status code or usage data
                // is attached.
                onEvent?.Invoke(new ChatStreamEvent
                {
                    Type = "error",
                    Error = ex.Message
                });
            }
        }

        /// <summary>
        /// 解析 complete 事件中的生成數據
        /// </summary>
        private CodeGenerationResult ParseGenerationData(JToken dataToken)
        {
            // This parser is lenient, unlike ParseResponse. It skips the success check, reads no
            // summary or tags, and lowercases access values. It returns null rather than throwing
            // when anything fails.
            if (dataToken == null) return null;

            try
            {
                var result = new CodeGenerationResult
                {
                    Label = dataToken["label"]?.ToString(),
                    Code = dataToken["code"]?.ToString()
                };

                var inputs = dataToken["inputs"] as JArray;
                if (inputs != null)
                {
                    foreach (var input in inputs)
                    {
                        var name = input["name"]?.ToString();
                        // Entries without a name are skipped. A repeated name is added to the list
                        // again, and its dictionary entries are overwritten by the later entry.
                        if (!string.IsNullOrEmpty(name))
                        {
                            result.InputParameters.Add(name);
                            var type = input["type"]?.ToString();
                            if (!string.IsNullOrEmpty(type)) result.ParameterTypes[name] = type;
                            // Tree/List/Item 傳遞：也要解析 access
                            var access = input["access"]?.ToString()?.ToLowerInvariant();
                            if (!string.IsNullOrEmpty(access))
                            {
                                // Values are normalized so any casing maps to one of three: "Tree"
                                // becomes "tree", "LIST" becomes "list", and any other non-empty
                                // value, such as "items", becomes "item". An empty or missing
                                // access leaves the name without an entry.
                                result.ParameterAccess[name] = access == "tree" ? "tree" : 
                                                        access == "list" ? "list" : "item";
                            }
                            var desc = input["description"]?.ToString();
                            if (!string.IsNullOrEmpty(desc)) result.ParameterDescriptions[name] = desc;
                            var defaultToken = input["defaultValue"];
                            // An explicit JSON null default is skipped, so the name gets no
                            // default entry.
                            if (defaultToken != null && defaultToken.Type != JTokenType.Null)
                            {
                                // The same value forms as ParseResponse, so a point is a
                                // double array.
                                result.ParameterDefaultValues[name] = ConvertDefaultValue(defaultToken, type);
                            }
                        }
                    }
                }

                // Output entries carry no default value, so only the name, type, access and
                // description are read.
                var outputs = dataToken["outputs"] as JArray;
                if (outputs != null)
                {
                    foreach (var output in outputs)
                    {
                        var name = output["name"]?.ToString();
                        if (!string.IsNullOrEmpty(name))
                        {
                            result.OutputParameters.Add(name);
                            var type = output["type"]?.ToString();
                            if (!string.IsNullOrEmpty(type)) result.ParameterTypes[name] = type;
                            // Tree/List/Item 傳遞：也要解析 access
                            var access = output["access"]?.ToString()?.ToLowerInvariant();
                            if (!string.IsNullOrEmpty(access))
                            {
                                result.ParameterAccess[name] = access == "tree" ? "tree" : 
                                                        access == "list" ? "list" : "item";
                            }
                            var desc = output["description"]?.ToString();
                            if (!string.IsNullOrEmpty(desc)) result.ParameterDescriptions[name] = desc;
                        }
                    }
                }

                return result;
            }
            catch (Exception)
            {
                // A partly filled result is discarded and null is returned. The caller then emits
                // the complete event without generation data.
                return null;
            }
        }

        /// <summary>
        /// 将 JToken 转换为合适的 .NET 类型（特别处理 Point3d/Vector3d 数组）
        /// </summary>
        private object ConvertJTokenToValue(JToken token)
        {
            // Example conversions: a JSON integer becomes int, a float becomes double, a string
            // stays a string, and an object becomes its JSON text.
            if (token == null || token.Type == JTokenType.Null)
                return null;

            switch (token.Type)
            {
                case JTokenType.Integer:
                    return token.Value<int>();
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.String:
                    return token.Value<string>();
                case JTokenType.Array:
                    // 特别处理 Point3d/Vector3d: [x, y, z] -> "[x,y,z]"
                    if (token is JArray arr && arr.Count >= 2 && arr.Count <= 3)
                    {
                        try
                        {
                            double x = arr[0].Value<double>();
                            double y = arr[1].Value<double>();
                            double z = arr.Count > 2 ? arr[2].Value<double>() : 0;
                            // Invariant formatting keeps the dot as the decimal separator on any
                            // locale, for example "[1.5,2,0]".
                            return FormattableString.Invariant($"[{x},{y},{z}]");
                        }
                        catch
                        {
                            // 转换失败，返回原始 token 字符串
                        }
                    }
                    return token.ToString(); // 其他数组保留 JSON 字符串
                default:
                    return token.ToString(); // Object 等其他类型保留 JSON 字符串
            }
        }

        /// <summary>
        /// 上報修復成功模式（供訓練用）
        /// </summary>
        public async Task ReportFixSuccessAsync(string componentDescription)
        {
            // Without a valid login nothing is sent and no exception is raised.
            if (!await EnsureAuthenticatedAsync().ConfigureAwait(false))
            {
                return; // 靜默失敗，不影響主流程
            }

            try
            {
                var requestBody = new
                {
                    componentDescription
                };

                // The reply body is ignored. Any error from CallApiAsync is swallowed by the catch
                // below.
                await CallApiAsync("/api/grasshopper/fix/success", requestBody).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // 靜默失敗，不影響主流程
            }
        }

        /// <summary>
        /// 上報 client-side 的失敗事件 telemetry。
        /// - 任何 exception 都吞掉
        /// - 未登入時仍會送出，只是不帶 Authorization header
        /// </summary>
        public static async Task ReportClientErrorAsync(
            string errorType,
            string errorMessage,
            string action = null,
            string prompt = null,
            object metadata = null)
        {
            // This method is static and has no login check, so it can report errors before any
            // instance exists or before the user signs in.
            try
            {
                var version = VersionTracker.VersionString;
                var osVersion = Environment.OSVersion.Platform.ToString();
                // This is the host application's executable version, sent as "Rhino <version>".
                var rhinoVersion = Rhino.RhinoApp.ExeVersion.ToString();

                // Long texts are cut to keep the report small. For example, a 6000-character error
                // message keeps its first 5000 characters, and a 2500-character prompt keeps its
                // first 2000. Null values stay null because of the ?. checks.
                var requestBody = new
                {
                    scope = "grasshopper",
                    version = version,
                    os = osVersion,
                    rhinoVersion = "Rhino " + rhinoVersion,
                    errorType = errorType,
                    errorMessage = errorMessage?.Length > 5000 ? errorMessage.Substring(0, 5000) : errorMessage,
                    action = action,
                    prompt = prompt?.Length > 2000 ? prompt.Substring(0, 2000) : prompt,
                    @metadata = metadata
                };

                // metadata is serialized as whatever object the caller passes. A null value
                // becomes JSON null.
                var jsonRequest = JsonConvert.SerializeObject(requestBody);
                var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var url = $"{AuthService.ApiBaseUrl}/api/errors/report";
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = content
                };

                var token = AuthService.Instance.AccessToken;
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                // The response status is not checked. Network errors and timeouts end in the empty
                // catch below.
                await _httpClient.SendAsync(request).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Best-effort telemetry：沉默錯誤
            }
        }

        /// <summary>
        /// 上報所有自動修復均失敗的情況
        /// </summary>
        public async Task ReportFixFailureAsync(string componentDescription, string lastCode, string lastError, int attemptCount)
        {
            // As with ReportFixSuccessAsync, nothing is sent when the user is not logged in.
            if (!await EnsureAuthenticatedAsync().ConfigureAwait(false))
            {
                return;
            }

            try
            {
                var requestBody = new
                {
                    componentDescription,
                    lastCode,
                    lastError,
                    attemptCount
                };

                // attemptCount and the last code and error are forwarded as given. The reply is
                // ignored.
                await CallApiAsync("/api/grasshopper/fix/failure", requestBody).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // 靜默失敗，不影響主流程
            }
        }
        
        /// <summary>
        /// 註冊已生成的元件到資料庫（用於混合模式）
        /// </summary>
        /// <param name="componentId">元件 ID</param>
        /// <param name="code">生成的代碼</param>
        /// <param name="label">元件標籤</param>
        /// <param name="prompt">原始 prompt</param>
        /// <param name="inputs">輸入端配置（支援新舊格式）</param>
        /// <param name="outputs">輸出端配置（支援新舊格式）</param>
        /// <param name="parentComponentId">源模板 ID（用於貢獻歸因）</param>
        public async Task<bool> RegisterComponentAsync(
            string componentId,
            string code,
            string label = null,
            string prompt = null,
            object inputs = null,
            object outputs = null,
            string parentComponentId = null)
        {
            // The three guards return false without any network call: no valid login, an empty
            // componentId, or empty code.
            if (!await EnsureAuthenticatedAsync().ConfigureAwait(false))
            {
                return false;
            }
            
            if (string.IsNullOrEmpty(componentId))
            {
                return false;
            }
            
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }
            
            try
            {
                // 构建请求体，确保发送端口详细信息
                var requestBody = new
                {
                    componentId = componentId,
                    code = code,
                    label = label, // 发送最终标签到数据库
                    prompt = prompt,
                    inputs = inputs,
                    outputs = outputs,
                    parentComponentId = parentComponentId // 源模板 ID（如果是 AI 修復生成的組件）
                };
                
                // A non-success status, network error or expired session throws from CallApiAsync,
                // and the catch below turns it into false.
                var responseJson = await CallApiAsync("/api/component/register", requestBody).ConfigureAwait(false);
                var response = JObject.Parse(responseJson);
                
                // The result is true only when the reply has "success": true. A missing field or a
                // non-boolean value gives false, or throws and is caught.
                return response["success"]?.Value<bool>() == true;
            }
            catch (Exception)
            {
                // Swallow - register 是 best-effort
                return false;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// 確保已登入且 token 有效
        /// </summary>
        private async Task<bool> EnsureAuthenticatedAsync()
        {
            var auth = AuthService.Instance;

            // A user who is not logged in fails here without any token check.
            if (!auth.IsLoggedIn)
            {
                return false;
            }

            // 確保 token 有效（過期會自動刷新）
            return await auth.EnsureValidTokenAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// 調用 API（帶認證）
        /// </summary>
        private async Task<string> CallApiAsync(string endpoint, object requestBody)
        {
            var auth = AuthService.Instance;
            // Endpoints start with "/" and are appended directly to the base URL.
            var url = $"{AuthService.ApiBaseUrl}{endpoint}";

            // 序列化請求
            var jsonRequest = JsonConvert.SerializeObject(requestBody);
            // The JSON string is kept in jsonRequest so the 401 retry can build new content from
            // it.
            var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

            // 創建請求
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = content
            };

            // 添加認證 header
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

            // 發送請求
            HttpResponseMessage response;
            try
            {
                // No cancellation token is passed in. A TaskCanceledException here therefore comes
                // from the client's 300-second timeout, which is mapped to 504 below.
                response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // The underlying exception text is replaced with a fixed, user-facing network
                // message.
                throw new PlanariaApiException(0, "NETWORK_ERROR",
                    $"Network error: Unable to connect to Planaria service. Please check your internet connection.");
            }
            catch (TaskCanceledException)
            {
                throw new PlanariaApiException(504, "NETWORK_ERROR",
                    $"Request timeout: The server took too long to respond. Please try again.");
            }

            // 如果 401，嘗試刷新 token 後重試
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // HttpClient will not send the same HttpRequestMessage twice, so the retry builds
                // a new message and new content from the saved JSON. It also reads
                // auth.AccessToken again to pick up the refreshed token. There is only one retry;
                // exceptions from this second send are not mapped to NETWORK_ERROR.
                if (await auth.RefreshTokenAsync().ConfigureAwait(false))
                {
                    request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json")
                    };
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
                    response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                }
                else
                {
                    // A failed refresh ends the call with status 401 and a message asking the user
                    // to log in again.
                    throw new PlanariaApiException(401, "UNAUTHORIZED", "Session expired. Please log in again using the Dashboard component.");
                }
            }

            // A second 401 after the retry lands here as well and is parsed like any other error
            // reply.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // 解析錯誤響應
                throw ParseApiError((int)response.StatusCode, errorContent);
            }

            // Only 2xx replies reach this point. The raw body is returned for the caller to parse.
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// 解析 API 錯誤響應
        /// </summary>
        private PlanariaApiException ParseApiError(int statusCode, string responseBody)
        {
            // All fields start as null, so a reply missing a part leaves that part null in the
            // exception.
            string code = null;
            string error = null;
            UsageInfo usage = null;
            string plan = null;
            List<UpgradeOption> upgrades = null;

            try
            {
                // If the body is not JSON, for example an HTML error page, the catch below stores
                // the raw body as the error and leaves code as null. Fields parsed before a
                // failure keep their values, but error is always replaced by the raw body in that
                // case.
                var json = JObject.Parse(responseBody);
                
                code = json["code"]?.ToString();
                error = json["error"]?.ToString();
                plan = json["plan"]?.ToString();

                // 解析升級選項
                var upgradesArray = json["upgrades"] as JArray;
                if (upgradesArray != null)
                {
                    upgrades = new List<UpgradeOption>();
                    foreach (var u in upgradesArray)
                    {
                        // Missing credits or price become 0. Id and name may be null.
                        upgrades.Add(new UpgradeOption
                        {
                            Id = u["id"]?.ToString(),
                            Name = u["name"]?.ToString(),
                            Credits = u["credits"]?.Value<int>() ?? 0,
                            Price = u["price"]?.Value<int>() ?? 0
                        });
                    }
                }

                // 解析使用量信息
                var usageObj = json["usage"] as JObject;
                if (usageObj != null)
                {
                    // Missing numeric fields default to 0 and Allowed defaults to false. A reply
                    // without "allowed" therefore reads as not allowed.
                    usage = new UsageInfo
                    {
                        Allowed = usageObj["allowed"]?.Value<bool>() ?? false,
                        Reason = usageObj["reason"]?.ToString(),
                        Percentage = usageObj["percentage"]?.Value<double>() ?? 0,
                        Used = usageObj["used"]?.Value<int>() ?? 0,
                        Limit = usageObj["limit"]?.Value<int>() ?? 0,
                        Remaining = usageObj["remaining"]?.Value<int>() ?? 0,
                        ResetsIn = usageObj["resetsIn"]?.Value<int>() ?? 0
                    };

                    // 解析四小時窗口
                    var fourHoursObj = usageObj["fourHours"] as JObject;
                    if (fourHoursObj != null)
                    {
                        // The four-hour window is filled only when "fourHours" is a JSON object.
                        // Otherwise FourHours stays unset.
                        usage.FourHours = new UsagePeriod
                        {
                            Percentage = fourHoursObj["percentage"]?.Value<double>() ?? 0,
                            ResetsIn = fourHoursObj["resetsIn"]?.Value<int>() ?? 0
                        };
                    }

                    // 解析週用量
                    var weeklyObj = usageObj["weekly"] as JObject;
                    if (weeklyObj != null)
                    {
                        // The weekly window follows the same rule: it is filled only when "weekly"
                        // is an object.
                        usage.Weekly = new UsagePeriod
                        {
                            Percentage = weeklyObj["percentage"]?.Value<double>() ?? 0,
                            ResetsIn = weeklyObj["resetsIn"]?.Value<int>() ?? 0
                        };
                    }
                }
            }
            catch (Exception)
            {
                // 解析失敗，使用原始響應
                error = responseBody;
            }

            // The HTTP status is always carried through, even when the body could not be parsed.
            return new PlanariaApiException(statusCode, code, error, usage, plan, upgrades);
        }

        /// <summary>
        /// 解析 API 回應 - 使用新的 data 格式
        /// </summary>
        private CodeGenerationResult ParseResponse(string jsonResponse)
        {
            // This is the strict parser for non-streaming replies. It requires "success": true and
            // a "data" object, and throws otherwise. Access values are stored as sent, with no
            // normalization, unlike ParseGenerationData.
            try
            {
                var json = JObject.Parse(jsonResponse);

                // "success" must be exactly true. A missing value or false throws, using the
                // server's "error" text when present.
                if (json["success"]?.Value<bool>() != true)
                {
                    throw new Exception(json["error"]?.ToString() ?? "Unknown error");
                }

                var data = json["data"] as JObject;
                if (data == null)
                {
                    throw new Exception("回應中缺少 data 物件");
                }

                // 從 data 物件解析數據
                var result = new CodeGenerationResult
                {
                    Code = data["code"]?.ToString() ?? "",
                    Label = data["label"]?.ToString(),
                    Summary = data["summary"]?.ToString(),
                    Tags = new List<string>(),
                    ParameterAccess = new Dictionary<string, string>(),
                    ParameterTypes = new Dictionary<string, string>(),
                    ParameterDescriptions = new Dictionary<string, string>(),
                    ParameterDefaultValues = new Dictionary<string, object>(),
                    InputParameters = new List<string>(),
                    OutputParameters = new List<string>()
                };

                // Populate tags (absent on legacy templates — list stays empty)
                var tagsArr = data["tags"] as JArray;
                if (tagsArr != null)
                {
                    foreach (var t in tagsArr)
                    {
                        var s = t?.ToString();
                        // Tags are lowercased and trimmed, so " Mesh " is stored as "mesh".
                        if (!string.IsNullOrEmpty(s)) result.Tags.Add(s.ToLowerInvariant().Trim());
                    }
                }

                // 解析 inputs
                var inputs = data["inputs"] as JArray;
                if (inputs != null)
                {
                    foreach (var input in inputs)
                    {
                        var name = input["name"]?.ToString();
                        // Unnamed entries are skipped. A repeated name is added to the list twice,
                        // and its dictionary values are overwritten by the later entry.
                        if (!string.IsNullOrEmpty(name))
                        {
                            result.InputParameters.Add(name);
                            var access = input["access"]?.ToString();
                            if (!string.IsNullOrEmpty(access))
                            {
                                result.ParameterAccess[name] = access;
                            }
                            
                            var type = input["type"]?.ToString();
                            if (!string.IsNullOrEmpty(type))
                            {
                                result.ParameterTypes[name] = type;
                            }
                            
                            var description = input["description"]?.ToString();
                            if (!string.IsNullOrEmpty(description))
                            {
                                result.ParameterDescriptions[name] = description;
                            }
                            
                            // 解析 defaultValue
                            var defaultValueToken = input["defaultValue"];
                            if (defaultValueToken != null && defaultValueToken.Type != JTokenType.Null)
                            {
                                // The type read just above decides the conversion. When the type
                                // is missing, ConvertDefaultValue falls back to the JSON token's
                                // own kind.
                                result.ParameterDefaultValues[name] = ConvertDefaultValue(defaultValueToken, type);
                            }
                        }
                    }
                }

                // 解析 outputs
                var outputs = data["outputs"] as JArray;
                if (outputs != null)
                {
                    foreach (var output in outputs)
                    {
                        var name = output["name"]?.ToString();
                        if (!string.IsNullOrEmpty(name))
                        {
                            result.OutputParameters.Add(name);
                            var access = output["access"]?.ToString();
                            if (!string.IsNullOrEmpty(access))
                            {
                                result.ParameterAccess[name] = access;
                            }
                            
                            var type = output["type"]?.ToString();
                            if (!string.IsNullOrEmpty(type))
                            {
                                result.ParameterTypes[name] = type;
                            }
                            
                            var description = output["description"]?.ToString();
                            if (!string.IsNullOrEmpty(description))
                            {
                                result.ParameterDescriptions[name] = description;
                            }
                        }
                    }
                }

                // 解析 componentId, creatorId, parentComponentId（在 data 外層）
                result.ComponentId = json["componentId"]?.ToString();
                result.CreatorId = json["creatorId"]?.ToString();
                result.ParentComponentId = json["parentComponentId"]?.ToString();

                return result;
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception with a prefixed message, so the
                // original exception type is lost. Callers wrap it again as SERVER_ERROR.
                throw new Exception($"解析 AI 回應失敗: {ex.Message}");
            }
        }

        /// <summary>
        /// 轉換 defaultValue 從 JToken 到適當的 C# 類型
        /// </summary>
        private object ConvertDefaultValue(JToken token, string type)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;

            try
            {
                // 根據參數類型進行轉換
                switch (type?.ToLower())
                {
                    case "int":
                        return token.Value<int>();
                    case "double":
                        return token.Value<double>();
                    case "bool":
                        return token.Value<bool>();
                    case "string":
                        return token.Value<string>();
                    case "point3d":
                        // Point3d 格式: [x, y, z]
                        if (token is JArray pt && pt.Count >= 3)
                            return new double[] { pt[0].Value<double>(), pt[1].Value<double>(), pt[2].Value<double>() };
                        return null;
                    case "vector3d":
                        // Vector3d 格式: [x, y, z]
                        if (token is JArray vec && vec.Count >= 3)
                            return new double[] { vec[0].Value<double>(), vec[1].Value<double>(), vec[2].Value<double>() };
                        return null;
                    case "plane":
                        // Plane 格式: 字符串表達（如 "XY", "YZ", "XZ"）
                        return token.Value<string>();
                    case "interval":
                        // Interval 格式: [start, end]
                        if (token is JArray intv && intv.Count >= 2)
                            return new double[] { intv[0].Value<double>(), intv[1].Value<double>() };
                        return null;
                    default:
                        // 嘗試根據 token 類型自動轉換
                        if (token.Type == JTokenType.Integer)
                            return token.Value<int>();
                        if (token.Type == JTokenType.Float)
                            return token.Value<double>();
                        if (token.Type == JTokenType.Boolean)
                            return token.Value<bool>();
                        if (token.Type == JTokenType.String)
                            return token.Value<string>();
                        return null;
                }
            }
            catch (Exception)
            {
                // Any conversion failure gives null. The parsers still store that null under the
                // parameter name, since they check only for a non-null token.
                return null;
            }
        }
        #endregion
    }
}
