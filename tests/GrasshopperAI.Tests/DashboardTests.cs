/*
 * Exercises the dashboard component against a signed-in test service. One test places a dashboard
 * in a document and checks that it loads the profile and usage, follows the usage count after a
 * chat generation, and clears its state on logout. The other drives the feedback dialog on the UI
 * thread and checks both its empty-input guard and the message it posts.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.Kernel;
using GrasshopperAI.Components;
using GrasshopperAI.UI;
using Xunit;

namespace GrasshopperAI.Tests
{
    /// <summary>
    /// Because xUnit builds a new instance for each test, every test gets its own `Service`, and
    /// `Dispose` tears it down afterwards.
    /// </summary>
    public class DashboardTests : IDisposable
    {
        private readonly Service _service = new Service();

        public void Dispose() => _service.Dispose();

        [Fact]
        public void DashboardShowsProfileAndUsageAndFollowsGenerationsAndSignOut()
        {
            _service.SignIn();
            var dashboard = (DashboardComponent)Host.Server.EmitObject(new DashboardComponent().ComponentGuid);
            var document = new GH_Document();
            document.AddObject(dashboard, true);
            // Adding the component to a document starts the usage fetch in the background, so the
            // test waits for `UsageData` before it reads any figures.
            Host.WaitFor(() => dashboard.UsageData != null);
            Assert.Equal("Designer", dashboard.UserData.Name);
            Assert.Equal("free", dashboard.UserData.Plan);
            Assert.Equal(0, dashboard.UsageData.Usage.Used);
            Assert.Equal(50, dashboard.UsageData.Usage.Limit);
            Assert.True(dashboard.UsageData.Usage.ResetsIn > 0);

            Service.Chat(Host.NewChat(), "Please build me a staircase");
            Host.WaitFor(() => dashboard.UsageData.Usage.Used == 1);
            // One credit used of a limit of 50 gives 1 / 50 × 100 = 2.0 percent.
            Assert.Equal(2.0, dashboard.UsageData.Usage.Percentage);

            dashboard.Logout();
            Assert.False(dashboard.IsLoggedIn);
            Assert.Null(dashboard.UserData);
            // A fresh `AuthService` also reports signed out, so logging out from the component
            // reaches past its own fields.
            Assert.False(new Auth.AuthService().IsLoggedIn);
            document.RemoveObject(dashboard, false);
        }

        [Fact]
        public void FeedbackIsSentFromTheDialog()
        {
            _service.SignIn();
            var dashboard = new DashboardComponent();
            var form = Service.ShowDialog(() => new FeedbackForm(dashboard));
            // Each send fills the dialog's single text box and clicks its Send button on the UI
            // thread.
            Action<string> send = text => Host.OnUi(() =>
            {
                form.Controls.OfType<TextBox>().Single().Text = text;
                form.Controls.OfType<Button>().Single(b => b.Text == "Send").PerformClick();
            });

            // Input of only whitespace is rejected with a status message, and nothing is posted to
            // the feedback endpoint.
            send("   ");
            Assert.Equal("Please enter some feedback", Service.StatusOf(form));
            Assert.Empty(_service.Bodies("/api/feedback"));

            send("The stairs are great");
            // After a valid send the dialog closes itself, and the test waits for that before it
            // reads the posted body.
            Host.WaitFor(() => form.IsDisposed);
            Assert.Equal("The stairs are great", _service.Bodies("/api/feedback").Single()["message"].ToString());
        }
    }
}
