using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using GrasshopperAI.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GrasshopperAI.Auth
{
    /// <summary>
    /// The signed-in session, kept as an AuthData in a JSON file under the user's application-data
    /// folder: loaded at start, saved at sign-in and refresh, removed at sign-out.
    /// </summary>
    public class AuthService
    {
        private static readonly Lazy<AuthService> _instance = new Lazy<AuthService>(() => new AuthService());

        public static AuthService Instance => _instance.Value;

        /// <summary>
        /// The service address: GRASSHOPPERAI_API_URL when set, else the product's own address.
        /// </summary>
        public static string ApiBaseUrl =>
            (Environment.GetEnvironmentVariable("GRASSHOPPERAI_API_URL") ?? "https://plugin.example").TrimEnd('/');

        /// <summary>
        /// Raised whenever the session changes: sign-in, refresh and sign-out; the sender is null.
        /// </summary>
        public static event EventHandler AuthStateChanged;

        private static string AuthFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GrasshopperAI", "auth.json");

        private readonly System.Threading.SemaphoreSlim _refreshLock = new System.Threading.SemaphoreSlim(1, 1);
        private AuthData _auth;
        private string _lastError;

        internal AuthService()
        {
            try
            {
                if (File.Exists(AuthFilePath))
                {
                    _auth = JsonConvert.DeserializeObject<AuthData>(File.ReadAllText(AuthFilePath));
                }
            }
            catch (Exception)
            {
                // A damaged file counts as signed out.
                _auth = null;
            }
        }

        public bool IsLoggedIn => !string.IsNullOrEmpty(_auth?.AccessToken);

        public string AccessToken => _auth?.AccessToken;

        public string UserEmail => _auth?.Email;

        public string GetLastAuthError() => _lastError;

        /// <summary>
        /// True when the token is valid for at least another minute, or has just been refreshed.
        /// </summary>
        public async Task<bool> EnsureValidTokenAsync()
        {
            if (!IsLoggedIn) return false;
            if (_auth.ExpiresAt.ToUniversalTime() > DateTime.UtcNow.AddMinutes(1)) return true;
            return await RefreshTokenAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Trades the refresh token for new tokens. A refusal signs out; a network failure keeps
        /// the session.
        /// </summary>
        public async Task<bool> RefreshTokenAsync()
        {
            var refreshToken = _auth?.RefreshToken;
            if (string.IsNullOrEmpty(refreshToken)) return false;

            // One refresh at a time: a caller that waited finds the token already renewed.
            await _refreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_auth?.RefreshToken != refreshToken) return IsLoggedIn;
                var response = await PostJsonAsync("/api/auth/refresh", new { refreshToken }).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    SaveTokens(body);
                    return true;
                }

                _lastError = ReadError(body) ?? "Session expired. Please log in again.";
                Logout();
                return false;
            }
            catch (Exception ex)
            {
                _lastError = "Network error: " + ex.Message;
                return false;
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        public async Task<bool> LoginWithPluginCodeAsync(string code)
        {
            _lastError = null;
            var response = await PostJsonAsync("/api/auth/plugin-code", new { code }).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _lastError = ReadError(body) ?? $"Login failed (HTTP {(int)response.StatusCode}).";
                return false;
            }

            SaveTokens(body);
            return true;
        }

        /// <summary>
        /// Opens the service's sign-in page in the browser, then polls the session until the
        /// browser side completes it, it fails, or the timeout (five minutes by default) passes.
        /// </summary>
        public async Task<bool> LoginWithBrowserAsync(TimeSpan? timeout = null)
        {
            _lastError = null;
            try
            {
                var response = await PostJsonAsync("/api/auth/session", new { }).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _lastError = ReadError(body) ?? $"Could not start login (HTTP {(int)response.StatusCode}).";
                    return false;
                }

                var session = JObject.Parse(body);
                var sessionId = session["sessionId"]?.ToString();
                OpenInBrowser(session["url"]?.ToString());

                var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromMinutes(5));
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    var poll = await SharedHttpClient.GetAsync($"{ApiBaseUrl}/api/auth/session/{sessionId}").ConfigureAwait(false);
                    if (poll.StatusCode == HttpStatusCode.Accepted) continue;

                    var pollBody = await poll.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!poll.IsSuccessStatusCode)
                    {
                        _lastError = ReadError(pollBody) ?? "Login failed. Please try again.";
                        return false;
                    }

                    SaveTokens(pollBody);
                    return true;
                }

                _lastError = "Login timed out. The browser sign-in was not completed.";
                return false;
            }
            catch (Exception ex)
            {
                _lastError = "Network error: " + ex.Message;
                return false;
            }
        }

        public void Logout()
        {
            _auth = null;
            try
            {
                if (File.Exists(AuthFilePath)) File.Delete(AuthFilePath);
            }
            catch (Exception)
            {
            }
            RaiseAuthStateChanged();
        }

        /// <summary>
        /// Opens a page in the default browser; a failure to start one is ignored.
        /// </summary>
        internal static void OpenInBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private static Task<HttpResponseMessage> PostJsonAsync(string endpoint, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return SharedHttpClient.PostAsync(ApiBaseUrl + endpoint, content);
        }

        private static string ReadError(string body)
        {
            try { return JObject.Parse(body)["error"]?.ToString(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Reads {accessToken, refreshToken, expiresIn, user:{id, email}}; a refresh answer without
        /// a user keeps the user already known.
        /// </summary>
        private void SaveTokens(string body)
        {
            var json = JObject.Parse(body);
            var user = json["user"];
            _auth = new AuthData
            {
                AccessToken = json["accessToken"]?.ToString(),
                RefreshToken = json["refreshToken"]?.ToString() ?? _auth?.RefreshToken,
                UserId = user?["id"]?.ToString() ?? _auth?.UserId,
                Email = user?["email"]?.ToString() ?? _auth?.Email,
                ExpiresAt = DateTime.UtcNow.AddSeconds(json["expiresIn"]?.Value<int>() ?? 3600)
            };

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AuthFilePath));
                File.WriteAllText(AuthFilePath, JsonConvert.SerializeObject(_auth));
            }
            catch (Exception)
            {
                // The session still holds for this run.
            }
            RaiseAuthStateChanged();
        }

        private static void RaiseAuthStateChanged()
        {
            try { AuthStateChanged?.Invoke(null, EventArgs.Empty); }
            catch (Exception) { }
        }
    }
}
