/*
 * Exercises the chat component end to end against the test server: plain replies, the think-mode
 * toggle, building a script component from fenced code and improving it, images, cancelling, a
 * signed-out chat and the usage limit. Service.Chat sends one message and returns the status texts
 * reported along the way, while ProcessChat is called directly where a test needs its status and
 * done callbacks. Requests are checked through the JSON bodies the server received, and generated
 * components through their parameters and computed output values.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GrasshopperAI.Dev;
using Xunit;

namespace GrasshopperAI.Tests
{
    public class ChatTests : IDisposable
    {
        /// <summary>
        /// Script for the generated component: p and a become inputs in order and the ref parameter
        /// moved becomes the single output, as the stub script component maps them; with p =
        /// (1,2,3) and a = 2 it outputs (3,2,3).
        /// </summary>
        public const string MoverCode = @"using System;
using Rhino.Geometry;
public class Mover
{
    private void RunScript(Point3d p, double a, ref object moved)
    {
        moved = new Point3d(p.X + a, p.Y, p.Z);
    }
}
";
        /// <summary>
        /// MoverCode already ends in a newline, so the closing fence sits on its own line.
        /// </summary>
        public static string Fenced(string code) => "```csharp\n" + code + "```";

        private readonly Service _service = new Service();

        public void Dispose() => _service.Dispose();

        [Fact]
        public void ChatRepliesAsksBackAndSendsTheThinkChoice()
        {
            _service.SignIn();
            var chat = Host.NewChat();
            var statuses = Service.Chat(chat, "Please build me a staircase");
            Assert.Equal(new[] { "Processing...", "Replying...", "Replied" }, statuses);
            Assert.Equal("You asked: \"Please build me a staircase\". To build it as a component, paste its C# in a fenced code block with a RunScript method.", chat.ChatHistory.Last().Content);
            // Medium is the mode sent before any toggle.
            Assert.Equal("medium", _service.Bodies("/api/grasshopper/chat").Last()["thinking"].ToString());

            // the think toggle in the chat's input row switches the mode sent
            var attributes = (UnifiedPlanariaAttributes)chat.Attributes;
            // Lays out the component so the think button's private bounds, read by reflection, are
            // set; the click then lands at their centre.
            attributes.PerformLayout();
            var think = (RectangleF)typeof(UnifiedPlanariaAttributes).GetField("_thinkModeButtonBounds", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(attributes);
            var centre = new PointF(think.X + think.Width / 2, think.Y + think.Height / 2);
            attributes.RespondToMouseDown(new GH_Canvas(), new GH_CanvasMouseEvent(MouseButtons.Left, centre, Point.Round(centre)));

            Assert.Contains("Question", Service.Chat(chat, "Staircase please"));
            Assert.StartsWith("Could you tell me more about \"Staircase please\"?", chat.ChatHistory.Last().Content);
            Assert.Equal("high", _service.Bodies("/api/grasshopper/chat").Last()["thinking"].ToString());
        }

        [Fact]
        public void GenerateBuildsRunsAndRegistersTheComponentThenImproves()
        {
            _service.SignIn();
            var chat = Host.NewChat();
            // The message gives the defaults p = [1,2,3] and a = 2 and fences the script, so the
            // chat generates a component.
            Assert.Contains("Generated", Service.Chat(chat, "Move p = [1,2,3] by a = 2\n" + Fenced(MoverCode)));

            Assert.Equal(MoverCode, chat.GetSourceCode());
            Assert.Equal("Mover", chat.Message);
            Assert.Equal("Generated Mover\n\nAnything you'd like to improve?", chat.ChatHistory.Last().Content);
            // The Point3d input p becomes a point parameter holding its default (1,2,3).
            Assert.IsType<Param_Point>(chat.Params.Input[0]);
            Assert.Equal(1.0, ((Param_Point)chat.Params.Input[0]).PersistentData.Single().Value.X);
            Assert.Equal("3,2,3", Host.Values(chat.Params.Output.Single()));

            // Registration is posted in the background, so the test waits for it.
            Host.WaitFor(() => _service.Bodies("/api/component/register").Count == 1);
            var registered = _service.Bodies("/api/component/register").Single();
            Assert.Equal("Mover", registered["label"].ToString());
            Assert.False(string.IsNullOrEmpty(registered["componentId"]?.ToString()));

            // Doubling the step gives X = 1 + 2 * 2 = 5; the request reports hasCode because the
            // chat already holds generated code.
            var improved = MoverCode.Replace("p.X + a", "p.X + 2 * a");
            Assert.Contains("Improved", Service.Chat(chat, "Double the step\n" + Fenced(improved)));
            Assert.True(_service.Bodies("/api/grasshopper/chat").Last()["hasCode"].ToObject<bool>());
            Assert.Equal("Improved Mover\n\nNeed any other adjustments?", chat.ChatHistory.Last().Content);
            Assert.Equal("5,2,3", Host.Values(chat.Params.Output.Single()));
        }

        [Fact]
        public void AnImageIsSentWithTheLastMessageOnly()
        {
            _service.SignIn();
            var chat = Host.NewChat();
            // Sends 300 bytes of image data, base64-encoded, with the message.
            Service.Chat(chat, "What is in this picture?", Convert.ToBase64String(new byte[300]));
            Assert.EndsWith("I received your image (image/png, 300 bytes).", chat.ChatHistory.Last().Content);
            // The message that carried the image keeps its image flag in history.
            Assert.True(chat.ChatHistory[1].HasImage);

            // The next request resends the history, yet no message in it carries image data any
            // more.
            Service.Chat(chat, "And now without a picture");
            var messages = _service.Bodies("/api/grasshopper/chat").Last()["messages"];
            Assert.All(messages, m => Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, m["ImageBase64"].Type));
        }

        [Fact]
        public void CancelStopsTheRequestAndFreesTheChat()
        {
            _service.SignIn();
            var chat = Host.NewChat();
            using (var done = new ManualResetEventSlim())
            {
                chat.ProcessChat("Tell me a long story about stairs", s => { }, () => done.Set());
                // Cancelling must free the chat at once, while the cancelled request's done
                // callback still fires and its reply never enters history.
                chat.CancelChat();
                Assert.False(chat.IsProcessing);
                Assert.True(done.Wait(10000));
            }
            Assert.DoesNotContain(chat.ChatHistory, m => m.Content.EndsWith("with a RunScript method."));

            // a message sent right after a cancel keeps the chat busy until its own reply, and the
            // cancelled request's end calls back no one
            _service.Server.StreamDelayMs = 100;
            // Holds IsProcessing as seen at each status of the second request.
            var busy = new System.Collections.Generic.List<bool>();
            using (var cancelled = new ManualResetEventSlim())
            using (var done = new ManualResetEventSlim())
            {
                chat.ProcessChat("Tell me a long story about stairs", s => { }, () => cancelled.Set());
                chat.CancelChat();
                chat.ProcessChat("Tell me about bridges instead", s => { lock (busy) busy.Add(chat.IsProcessing); }, () => done.Set());
                Assert.True(done.Wait(20000));
                Assert.False(cancelled.IsSet);
            }
            lock (busy) Assert.All(busy, Assert.True);
            Assert.StartsWith("You asked: \"Tell me about bridges instead\"", chat.ChatHistory.Last().Content);
        }

        [Fact]
        public void SignedOutChatAsksToLogIn()
        {
            // There is no SignIn here, so the chat must fail with a login prompt.
            var chat = Host.NewChat();
            Assert.Contains("Error", Service.Chat(chat, "Make a grid of points"));
            Assert.Equal("Error: ✗ Login Required", chat.ChatHistory.Last().Content);
            Assert.Equal("Please login first using the Dashboard component.", chat.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
        }
    }

    public class LimitTests : IDisposable
    {
        /// <summary>
        /// With limit 0 the very first chat is already over the usage limit.
        /// </summary>
        private readonly Service _service = new Service(limit: 0);

        public void Dispose() => _service.Dispose();

        [Fact]
        public void AtTheUsageLimitTheChatSaysSoAndOffersAnUpgrade()
        {
            _service.SignIn();
            var chat = Host.NewChat();
            var statuses = new System.Collections.Generic.List<string>();
            // With an editor on its own thread, the stub's InvokeOnUiThread posts callbacks to it
            // rather than running them inline, leaving this thread free to answer the box.
            using (Host.UiThreadEditor())
            using (var done = new ManualResetEventSlim())
            {
                chat.ProcessChat("Make a grid of points", s => statuses.Add(s), () => done.Set());
                // Declines the upgrade offered in the credits box.
                Service.Answer("Credits Used Up", "No");
                Assert.True(done.Wait(10000));
                // the box was shown inside the error callback, which ends once it is answered
                Host.WaitFor(() => statuses.Contains("Limit"));
            }
            Assert.Equal("Your credits for this month are used up.\n\nUpgrade your plan to continue generating components.", chat.ChatHistory.Last().Content);
            Assert.Equal("Limit", statuses.Last());
            Assert.Equal("Usage limit reached. Please upgrade your plan or wait for reset.", chat.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());
        }
    }
}
