using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GrasshopperAI.Auth;
using GrasshopperAI.Dev;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GrasshopperAI.Tests
{
    /// <summary>The service stand-in in-process on a free port, with the plug-in pointed at it.</summary>
    public class Service : IDisposable
    {
        public Service(int limit = 50)
        {
            Assert.NotNull(Host.Server);
            Server = new ApiServer.ApiServer(ApiServer.ApiServer.FreePort(), limit);
            Server.Start();
            Environment.SetEnvironmentVariable("GRASSHOPPERAI_API_URL", Server.BaseUrl);
        }

        public ApiServer.ApiServer Server { get; }

        public void SignIn() => Assert.True(AuthService.Instance.LoginWithPluginCodeAsync(Server.PluginCode).Result);

        public List<JObject> Bodies(string path)
        {
            lock (Server.Recorded) return Server.Recorded.Where(r => r.Key == path).Select(r => r.Value).ToList();
        }

        public void Dispose()
        {
            AuthService.Instance.Logout();
            Server.Dispose();
        }

        /// <summary>Sends one chat message and waits until the component says it is done.</summary>
        public static List<string> Chat(UnifiedPlanariaComponent chat, string text, string imageBase64 = null)
        {
            var statuses = new List<string>();
            using (var done = new ManualResetEventSlim())
            {
                chat.ProcessChat(text, null, imageBase64, imageBase64 == null ? null : "image/png", s => { lock (statuses) statuses.Add(s); }, () => done.Set());
                Assert.True(done.Wait(60000));
            }
            return statuses;
        }

        /// <summary>Makes a dialog on the tests' window thread and shows it there.</summary>
        public static T ShowDialog<T>(Func<T> create) where T : Form
        {
            var form = Host.OnUi(() => { var f = create(); f.Show(); return f; });
            Host.WaitFor(() => Host.OnUi(() => form.Visible));
            return form;
        }

        /// <summary>The dialog's status line.</summary>
        public static string StatusOf(Form form) => Host.OnUi(() =>
            ((Label)form.GetType().GetField("_statusLabel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form)).Text);

        /// <summary>Waits for a message box or dialog with this title and clicks one of its buttons.</summary>
        public static void Answer(string title, string button)
        {
            Form box = null;
            Host.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title)) != null);
            box.Invoke(new Action(() => box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick()));
        }
    }
}
