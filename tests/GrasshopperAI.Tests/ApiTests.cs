/*
 * Drives the client's API service against a local test server held by Service, which each test
 * signs in to, then steers by revoking tokens, forcing a status or shutting it down, and reads
 * back through Bodies, the JSON bodies received on a route. The tests cover the ordinary answers
 * of chat, code repair, registration and error reporting, the refresh-once-then-retry rule for
 * refused tokens, and how limit, server and network failures all surface as one exception type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GrasshopperAI.Auth;
using GrasshopperAI.Services;
using Xunit;

namespace GrasshopperAI.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test has its own Service, shut down
    /// afterwards by Dispose.
    /// </summary>
    public class ApiTests : IDisposable
    {
        /// <summary>
        /// Three credits: in the third test the fourth chat is the first one refused, and it
        /// reports "Used: 3 / 3".
        /// </summary>
        private readonly Service _service = new Service(limit: 3);
        private readonly PlanariaApiService _api = new PlanariaApiService();

        public void Dispose() => _service.Dispose();

        private static List<PlanariaApiService.ChatMessageDto> Ask(string text) =>
            new List<PlanariaApiService.ChatMessageDto> { new PlanariaApiService.ChatMessageDto { Role = "user", Content = text } };

        [Fact]
        public void ChatFixRegisterAndReportAnswerInJson()
        {
            _service.SignIn();
            // Fenced script code makes this a generation; the inputs come from the RunScript
            // parameters, and "[1,2,3]" in the text becomes p's default of the doubles 1, 2 and 3.
            var generated = _api.ChatAsync(Ask("Move p = [1,2,3]\n" + ChatTests.Fenced(ChatTests.MoverCode))).Result;
            Assert.Equal("generate", generated.Intent);
            Assert.Equal(new[] { "p", "a" }, generated.GenerationResult.InputParameters);
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, (double[])generated.GenerationResult.ParameterDefaultValues["p"]);
            Assert.False(string.IsNullOrEmpty(generated.GenerationResult.ComponentId));

            var talk = _api.ChatAsync(Ask("How do stairs work?")).Result;
            Assert.Equal("chat", talk.Intent);
            Assert.Null(talk.GenerationResult);

            var fixedCode = _api.FixCodeAsync("line one\nline two\nline three", "(2,5): error CS0103", "desc", new[] { "a" }, new string[0]).Result;
            Assert.Equal("line one\nline three", fixedCode.Code);

            Assert.True(_api.RegisterComponentAsync("id-1", "code", "Label", "prompt", new[] { "a" }, new[] { "b" }, "parent-1").Result);
            Assert.Equal("parent-1", _service.Bodies("/api/component/register").Single()["parentComponentId"].ToString());

            // The report is sent in the background, hence the wait for exactly one body; "Rhino
            // 8.0" follows from the stub's fixed ExeVersion.
            AIComponentHelper.HandleApiError(Host.NewChat(), "odd failure", "chat", "make stairs");
            Host.WaitFor(() => _service.Bodies("/api/errors/report").Count == 1);
            var report = _service.Bodies("/api/errors/report").Single();
            Assert.Equal("odd failure", report["errorMessage"].ToString());
            Assert.Equal("Rhino 8.0", report["rhinoVersion"].ToString());
        }

        [Fact]
        public async Task ARefusedTokenIsRefreshedOnceAndRetried()
        {
            _service.SignIn();
            var before = AuthService.Instance.AccessToken;
            // Only access tokens are revoked, so the refused chat must refresh once, retry and
            // succeed with a new token.
            _service.Server.RevokeAccessTokens();
            Assert.Equal("chat", _api.ChatAsync(Ask("How do stairs work?")).Result.Intent);
            Assert.NotEqual(before, AuthService.Instance.AccessToken);

            // With the refresh token revoked too, the call ends in a 401 and a sign-out, and the
            // next call is turned away as needing authentication.
            _service.Server.RevokeAllTokens();
            var error = await Assert.ThrowsAsync<PlanariaApiException>(() => _api.ChatAsync(Ask("Again please, now")));
            Assert.Equal(401, error.StatusCode);
            Assert.Equal("Session expired. Please log in again using the Dashboard component.", error.Message);
            Assert.False(AuthService.Instance.IsLoggedIn);
            await Assert.ThrowsAsync<PlanariaApiService.AuthenticationRequiredException>(() => _api.ChatAsync(Ask("hello there you")));
        }

        [Fact]
        public async Task LimitServerAndNetworkFailuresBecomeApiExceptions()
        {
            _service.SignIn();
            for (int i = 0; i < 3; i++) _api.ChatAsync(Ask("How do stairs work?")).Wait();
            var limit = await Assert.ThrowsAsync<PlanariaApiException>(() => _api.ChatAsync(Ask("One more please")));
            Assert.Equal(429, limit.StatusCode);
            Assert.Equal("RATE_LIMIT_EXCEEDED", limit.ErrorCode);
            Assert.Equal(3, limit.Usage.Used);
            Assert.Equal("Pro", limit.Upgrades.Single().Name);
            Assert.Contains("Used: 3 / 3 credits (100%)", limit.UserMessage);

            _service.Server.ForcedStatus = 503;
            var server = await Assert.ThrowsAsync<PlanariaApiException>(() => _api.FixCodeAsync("x", "e", "d", null, null));
            Assert.Equal(503, server.StatusCode);
            Assert.Equal("Server unavailable", server.GetShortSummary());

            // With the server gone no response arrives at all, so the exception carries status 0.
            _service.Server.Dispose();
            var network = await Assert.ThrowsAsync<PlanariaApiException>(() => _api.FixCodeAsync("x", "e", "d", null, null));
            Assert.Equal("NETWORK_ERROR", network.ErrorCode);
            Assert.Equal(0, network.StatusCode);
        }
    }
}
