/*
 * Owns the single HttpClient used for all API traffic and wraps it in GET, POST, DELETE, PATCH and
 * PUT helpers. Each helper builds a fresh request and adds a Bearer header from AuthService only
 * when the caller asks for auth and a user is logged in. It then sends the request through the
 * shared client and returns the raw response to the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading.Tasks;
using GrasshopperAI.Auth;

namespace GrasshopperAI.Services
{
    /// <summary>
    /// Shared HttpClient for connection pooling and resource efficiency
    /// </summary>
    public static class SharedHttpClient
    {
        /// <summary>
        /// A single instance for the whole process, so connections are pooled and reused across
        /// calls instead of being opened for each request.
        /// </summary>
        private static readonly HttpClient _instance;

        /// <summary>
        /// A static constructor runs once, before the first member of this class is used, so the
        /// handler settings are fixed for the life of the process.
        /// </summary>
        static SharedHttpClient()
        {
            // Allows only TLS 1.2 or 1.3, checks certificate revocation, and opens at most 10
            // concurrent connections to any one server.
            var handler = new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CheckCertificateRevocationList = true,
                MaxConnectionsPerServer = 10
            };

            // The 60-second timeout applies to every request sent through this client; a slower
            // request is cancelled and its task throws.
            _instance = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        /// <summary>
        /// Shared HttpClient instance
        /// </summary>
        public static HttpClient Instance
        {
            // Callers that use this client directly get none of the Authorization header logic in
            // the helpers below.
            get { return _instance; }
        }

        /// <summary>
        /// GET request with optional Auth header (automatically added if logged in)
        /// </summary>
        public static async Task<HttpResponseMessage> GetAsync(string url, bool withAuth = false)
        {
            // A new message is built for every call, because an HttpRequestMessage can be sent
            // only once.
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            
            // Without a logged-in user the request is still sent, just with no Authorization
            // header, so the server's response decides what happens.
            if (withAuth && AuthService.Instance.IsLoggedIn)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", AuthService.Instance.AccessToken);
            }
            
            // Non-success status codes do not throw here; the caller receives the response, must
            // check it, and owns disposing it.
            return await _instance.SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// POST request with optional Auth header
        /// </summary>
        public static async Task<HttpResponseMessage> PostAsync(string url, HttpContent content, bool withAuth = false)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = content;
            
            if (withAuth && AuthService.Instance.IsLoggedIn)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", AuthService.Instance.AccessToken);
            }
            
            return await _instance.SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// DELETE request with optional Auth header
        /// </summary>
        public static async Task<HttpResponseMessage> DeleteAsync(string url, bool withAuth = false)
        {
            var request = new HttpRequestMessage(HttpMethod.Delete, url);
            
            if (withAuth && AuthService.Instance.IsLoggedIn)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", AuthService.Instance.AccessToken);
            }
            
            return await _instance.SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// PATCH request with optional Auth header
        /// </summary>
        public static async Task<HttpResponseMessage> PatchAsync(string url, HttpContent content, bool withAuth = false)
        {
            // Built from the verb text, so the request goes out with the PATCH method.
            var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
            request.Content = content;
            
            if (withAuth && AuthService.Instance.IsLoggedIn)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", AuthService.Instance.AccessToken);
            }
            
            return await _instance.SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// PUT request with optional Auth header
        /// </summary>
        public static async Task<HttpResponseMessage> PutAsync(string url, HttpContent content, bool withAuth = false)
        {
            var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Content = content;
            
            if (withAuth && AuthService.Instance.IsLoggedIn)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", AuthService.Instance.AccessToken);
            }
            
            return await _instance.SendAsync(request).ConfigureAwait(false);
        }
    }
}
