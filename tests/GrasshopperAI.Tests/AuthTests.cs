/*
 * Covers the client's sign-in paths against the test server: the plugin-code dialog, a browser
 * sign-in that times out, and token refresh. Dialog controls are driven on the UI thread through
 * Host.OnUi, and asynchronous outcomes are awaited with Host.WaitFor. Sign-in state lives in the
 * shared AuthService.Instance and in what a fresh AuthService reads back, so the tests also check
 * that a session persists across instances.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GrasshopperAI.Auth;
using GrasshopperAI.UI;
using Xunit;

namespace GrasshopperAI.Tests
{
    public class AuthTests : IDisposable
    {
        private readonly Service _service = new Service();

        public void Dispose() => _service.Dispose();

        /// <summary>
        /// Fills the dialog's only text box and clicks Login on the UI thread, where WinForms
        /// controls must be used.
        /// </summary>
        private static void Submit(Form form, string code)
        {
            Host.OnUi(() =>
            {
                form.Controls.OfType<TextBox>().Single().Text = code;
                form.Controls.OfType<Button>().Single(b => b.Text == "Login").PerformClick();
            });
        }

        [Fact]
        public void PluginCodeDialogSignsInAndTheSessionSurvivesARestart()
        {
            int changes = 0;
            // Counts AuthStateChanged raises; the static event is unhooked in finally so that
            // later tests never reach this counter.
            EventHandler counter = (s, e) => Interlocked.Increment(ref changes);
            AuthService.AuthStateChanged += counter;
            try
            {
                var form = Service.ShowDialog(() => new PluginCodeForm());
                // The placeholder text counts as no code at all, the same as an empty box.
                Submit(form, "Paste your 64-character code here...");
                Assert.Equal("Please enter a plugin code", Service.StatusOf(form));
                Submit(form, "");
                Assert.Equal("Please enter a plugin code", Service.StatusOf(form));
                Submit(form, new string('0', 64));
                // The server's rejection arrives asynchronously, so the status text is polled
                // until it shows.
                Host.WaitFor(() => Service.StatusOf(form) == "Invalid or expired plugin code");
                Submit(form, _service.Server.PluginCode);
                Host.WaitFor(() => form.IsDisposed);
                Assert.True(form.LoginSuccess);
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.True(AuthService.Instance.IsLoggedIn);
                Assert.Equal("designer@plugin.example", AuthService.Instance.UserEmail);
                // Signing in raised the event exactly once.
                Assert.Equal(1, changes);

                // A new AuthService starts with the saved token, so the session outlives the
                // instance.
                var restarted = new AuthService();
                Assert.Equal(AuthService.Instance.AccessToken, restarted.AccessToken);

                AuthService.Instance.Logout();
                // Logout also clears the saved session and raises the second change.
                Assert.False(new AuthService().IsLoggedIn);
                Assert.Equal(2, changes);
            }
            finally
            {
                AuthService.AuthStateChanged -= counter;
            }
        }

        [Fact]
        public void BrowserSignInThatNeverCompletesFails()
        {
            Assert.False(AuthService.Instance.LoginWithBrowserAsync(TimeSpan.FromSeconds(2)).Result);
            Assert.Equal("Login timed out. The browser sign-in was not completed.", AuthService.Instance.GetLastAuthError());
            Assert.False(AuthService.Instance.IsLoggedIn);
        }

        [Fact]
        public void ExpiredTokensAreRefreshedAndARefusedRefreshSignsOut()
        {
            // Even a token with a 30-second lifetime is expected to be refreshed by
            // EnsureValidTokenAsync, giving a new access token.
            _service.Server.TokenLifetimeSeconds = 30;
            _service.SignIn();
            var first = AuthService.Instance.AccessToken;
            Assert.True(AuthService.Instance.EnsureValidTokenAsync().Result);
            Assert.NotEqual(first, AuthService.Instance.AccessToken);

            _service.Server.RevokeAllTokens();
            Assert.False(AuthService.Instance.RefreshTokenAsync().Result);
            Assert.False(AuthService.Instance.IsLoggedIn);
            Assert.Equal("Invalid refresh token", AuthService.Instance.GetLastAuthError());
        }
    }
}
