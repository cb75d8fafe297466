/*
 * Drives the real editor window through a shared `Editor` fixture by clicking, typing, wheeling
 * and dragging at canvas points. The points come from private bounds fields that the component
 * attributes fill when they paint. This is why most steps call `Paint` before they read a field or
 * click on it. The tests cover the Planaria menu and canvas widget, the chat's input box,
 * send/stop, think mode, image attach, collapse, scrolling, text selection and copy, panning, and
 * the dashboard panel's sign-in flow. They all share one window and service, so each test leaves
 * that shared state as it found it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.Kernel;
using GrasshopperAI.Components;
using GrasshopperAI.Dev;
using GrasshopperAI.UI;
using Xunit;

namespace GrasshopperAI.Tests
{
    /// <summary>
    /// `IClassFixture` shares one `Editor` across every test in the class, while xUnit still builds
    /// a new test instance each time.
    /// </summary>
    public class EditorTests : IClassFixture<Editor>
    {
        private readonly Editor _editor;

        public EditorTests(Editor editor)
        {
            _editor = editor;
            // Clearing in the constructor gives every test an empty canvas, even though the window
            // and service come from the shared fixture.
            _editor.Clear();
        }

        [Fact]
        public void MenuAndWidgetPlaceComponentsAtTheViewCentre()
        {
            var items = _editor.OnUi(() => _editor.Window.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Planaria")
                .DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
            // The empty strings are the menu's separators, and the version entry at the end is
            // shown disabled.
            Assert.Equal(new[] { "Chat to Planaria", "Dashboard", "", "Show Widget", "", "v1.0.0" }, items);
            Assert.Equal(Keys.Alt | Keys.P, _editor.MenuItem("Chat to Planaria").ShortcutKeys);
            Assert.False(_editor.MenuItem("v1.0.0").Enabled);

            var chat = _editor.Place<UnifiedPlanariaComponent>("Chat to Planaria");
            // Both menu commands drop the new component with its pivot at the viewport's midpoint.
            Assert.Equal(_editor.Canvas.Viewport.MidPoint, chat.Attributes.Pivot);
            var dashboard = _editor.Place<DashboardComponent>("Dashboard");
            Assert.Equal(_editor.Canvas.Viewport.MidPoint, dashboard.Attributes.Pivot);

            var widget = _editor.MenuItem("Show Widget");
            Assert.True(widget.Checked);
            // The widget's button position is captured while the widget is visible, so the same
            // point can be clicked after the widget is hidden.
            var button = Editor.Centre(_editor.OnUi(() => PlanariaCanvasWidget.Instance.ButtonBounds));
            _editor.OnUi(() => widget.PerformClick());
            Assert.False(PlanariaCanvasWidget.Instance.IsVisible);
            // With the widget hidden, clicking where its button was adds no chat, so the count
            // stays at the one placed from the menu.
            _editor.Click(button);
            Assert.Single(_editor.Canvas.Document.Objects.OfType<UnifiedPlanariaComponent>());

            _editor.OnUi(() => widget.PerformClick());
            Assert.True(PlanariaCanvasWidget.Instance.IsVisible);
            _editor.Click(button);
            Assert.Equal(2, _editor.Canvas.Document.Objects.OfType<UnifiedPlanariaComponent>().Count());
            // After the widget is shown again, the pixel 16 px left of the button's centre is
            // painted white.
            Assert.Equal(Color.White.ToArgb(), _editor.Paint().GetPixel((int)button.X - 16, (int)button.Y).ToArgb());
        }
    
        /// <summary>
        /// Paints once after placing, because the attributes fill their bounds fields only while
        /// drawing.
        /// </summary>
        private (UnifiedPlanariaComponent chat, UnifiedPlanariaAttributes attributes) PlaceChat()
        {
            var chat = _editor.Place<UnifiedPlanariaComponent>("Chat to Planaria");
            _editor.Paint();
            return (chat, (UnifiedPlanariaAttributes)chat.Attributes);
        }

        /// <summary>
        /// Reads a private `RectangleF` field by name and returns its centre as the point to click.
        /// </summary>
        private PointF At(object attributes, string bounds) => Editor.Centre(Editor.Field<RectangleF>(attributes, bounds));

        /// <summary>
        /// Returns null when no text box is open on the canvas, which is how the tests see that the
        /// input box has closed.
        /// </summary>
        private TextBox InputBox() => _editor.OnUi(() => _editor.Canvas.Controls.OfType<TextBox>().SingleOrDefault());

        [Fact]
        public void ChatInputBoxTypesSendsAndStops()
        {
            _editor.Service.SignIn();
            var (chat, attributes) = PlaceChat();
            _editor.Click(At(attributes, "_inputBoxBounds"));
            var box = InputBox();
            _editor.OnUi(() => box.Text = "Please build me a staircase");
            // Shift+Enter does not send, so the same box stays open.
            _editor.Key(box, Keys.Enter | Keys.Shift);
            Assert.Same(box, InputBox());
            _editor.Key(box, Keys.Escape);
            _editor.Settle();
            Assert.Null(InputBox());
            // Escape closes the box without sending, so the history still holds only the greeting.
            Assert.Single(chat.ChatHistory);

            // A 400 ms stream delay keeps the reply running long enough for the stop click below
            // to land while processing.
            _editor.Service.Server.StreamDelayMs = 400;
            _editor.Click(At(attributes, "_inputBoxBounds"));
            box = InputBox();
            _editor.OnUi(() => box.Text = "Please build me a staircase");
            _editor.Key(box, Keys.Enter);
            Assert.Null(InputBox());
            // Plain Enter closes the box, puts the user message into the history and sets the
            // processing flag on both the component and its attributes.
            Assert.True(chat.IsProcessing && Editor.Field<bool>(attributes, "_isProcessing"));
            Assert.Equal("Please build me a staircase", chat.ChatHistory.Last(m => m.Role == ChatRole.User).Content);

            Thread.Sleep(1100);
            // While processing, clicking the send button stops the run and clears both flags.
            _editor.Click(At(attributes, "_sendButtonBounds"));
            Assert.False(chat.IsProcessing || Editor.Field<bool>(attributes, "_isProcessing"));
            // Sets the delay to 10 ms for the later tests that share the fixture's server.
            _editor.Service.Server.StreamDelayMs = 10;
        }

        [Fact]
        public void ChatThinkImageAndCollapseControls()
        {
            var (chat, attributes) = PlaceChat();
            _editor.Click(At(attributes, "_thinkModeButtonBounds"));
            // Each click on the think-mode button moves to the next mode: here "high" and then
            // "medium".
            Assert.Equal("high", attributes.ThinkingMode);
            _editor.Click(At(attributes, "_thinkModeButtonBounds"));
            Assert.Equal("medium", attributes.ThinkingMode);

            AttachPicture(attributes, 120, 80);
            _editor.Paint();
            // Clicking the thumbnail's remove box drops the pending image.
            _editor.Click(At(attributes, "_thumbnailRemoveBounds"));
            Assert.Null(Editor.Field<Image>(attributes, "_pendingImageThumbnail"));

            var open = attributes.Bounds;
            _editor.Click(At(attributes, "_chatToggleBounds"));
            _editor.Paint();
            Assert.True(Editor.Field<bool>(attributes, "_isChatCollapsed"));
            Assert.True(attributes.Bounds.Height < open.Height);
            _editor.Click(At(attributes, "_chatToggleBounds"));
            _editor.Paint();
            // Expanding the chat again restores exactly the bounds it had before it was collapsed.
            Assert.Equal(open, attributes.Bounds);
        }

        /// <summary>The + button's file dialog, answered with a picture file.</summary>
        private void AttachPicture(UnifiedPlanariaAttributes attributes, int width, int height)
        {
            // The picture is written to a temp file so that its path can be typed into the dialog.
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gai-picture.png");
            new Bitmap(width, height).Save(file, System.Drawing.Imaging.ImageFormat.Png);
            var add = At(attributes, "_addImageButtonBounds");
            // `BeginInvoke` queues the click so the modal file dialog can open without blocking
            // this thread, which then finds the dialog by its title.
            _editor.Window.BeginInvoke(new Action(() => _editor.Click(add)));
            Form dialog = null;
            Host.WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "選擇圖片")) != null);
            dialog.Invoke(new Action(() =>
            {
                // The visible editable combo box is the file-name field. Typing the path there and
                // pressing Open (with the mnemonic `&` stripped) accepts the file.
                Controls(dialog).OfType<ComboBox>().First(c => c.Visible && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                Controls(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
            }));
            // The thumbnail appears only after the dialog returns, so the test waits for it.
            Host.WaitFor(() => Editor.Field<Image>(attributes, "_pendingImageThumbnail") != null);
        }

        [Fact]
        public void ReplyAfterAnImageMessageScrollsIntoView()
        {
            _editor.Service.SignIn();
            var (chat, attributes) = PlaceChat();
            AttachPicture(attributes, 300, 200);
            _editor.Paint();
            _editor.Click(At(attributes, "_inputBoxBounds"));
            var box = InputBox();
            _editor.OnUi(() => box.Text = "what do you see here");
            _editor.Key(box, Keys.Enter);
            // Waits until processing has ended and the last history entry is the assistant's
            // reply.
            Host.WaitFor(() => !chat.IsProcessing && chat.ChatHistory.Last().Role == ChatRole.Assistant);
            Assert.True(chat.ChatHistory.Single(m => m.Role == ChatRole.User).HasImage);

            var history = Editor.Field<RectangleF>(attributes, "_chatHistoryBounds");
            // A wheel of -120 × 20 scrolls far toward the newest messages, so the reply that
            // follows the taller image message should end up inside the history area.
            _editor.Mouse("Wheel", Editor.Centre(history), delta: -120 * 20);
            _editor.Paint();
            history = Editor.Field<RectangleF>(attributes, "_chatHistoryBounds");
            var reply = Editor.Field<System.Collections.Generic.List<(RectangleF bounds, string content)>>(attributes, "_messageBounds").Last();
            Assert.Equal(chat.ChatHistory.Last().Content, reply.content);
            // The reply's painted bounds must sit fully between the top and bottom of the history
            // area.
            Assert.True(reply.bounds.Top >= history.Top && reply.bounds.Bottom <= history.Bottom, $"{reply.bounds} outside {history}");
        }

        private void Pan(int up)
        {
            // Right-dragging on the canvas from (40, 600) pans the view, and `up` is how many
            // pixels the pointer travels upward.
            _editor.Mouse("Down", new PointF(40, 600), MouseButtons.Right);
            _editor.Mouse("Move", new PointF(40, 600 - up), MouseButtons.Right);
            _editor.Mouse("Up", new PointF(40, 600 - up), MouseButtons.Right);
        }

        [Fact]
        public void RightDragPansTheViewUnderTheChat()
        {
            var (_, attributes) = PlaceChat();
            var centre = _editor.Canvas.Viewport.MidPoint;
            Pan(300);
            try
            {
                // Dragging up by 300 px moves the viewport midpoint down by 300 units in canvas
                // space.
                Assert.Equal(new PointF(centre.X, centre.Y + 300), _editor.Canvas.Viewport.MidPoint);
                _editor.Paint();
                // The input box's bounds are in canvas coordinates, so they are projected to
                // control coordinates before clicking.
                var input = _editor.Canvas.Viewport.ProjectPoint(At(attributes, "_inputBoxBounds"));
                _editor.Click(input);
                var box = InputBox();
                Assert.True(_editor.OnUi(() => box.Bounds).Contains(Point.Round(input)));
                _editor.Key(box, Keys.Escape);
                _editor.Settle();
                var next = _editor.Place<UnifiedPlanariaComponent>("Chat to Planaria");
                Assert.Equal(_editor.Canvas.Viewport.MidPoint, next.Attributes.Pivot);
            }
            finally { Pan(-300); }
        }

        /// <summary>
        /// Flattens the control tree depth-first, listing each control before its descendants, so
        /// nested dialog controls can be searched.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Controls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        [Fact]
        public void LongChatScrollsSelectsAndCopies()
        {
            var (chat, attributes) = PlaceChat();
            var archive = new GH_IO.Serialization.GH_Archive();
            archive.SetString("SourceCode", "");
            // The archive mimics a saved chat of 30 two-line messages whose role values alternate
            // 0 and 1, which is enough to need scrolling.
            archive.SetInt32("ChatCount", 30);
            for (int i = 0; i < 30; i++)
            {
                archive.SetInt32($"Chat_{i}_Role", i % 2);
                archive.SetString($"Chat_{i}_Content", $"Message number {i}\nwith a second line of text");
            }
            _editor.OnUi(() => chat.Read(archive));
            _editor.Paint();

            var history = Editor.Field<RectangleF>(attributes, "_chatHistoryBounds");
            _editor.Mouse("Wheel", Editor.Centre(history), delta: 120);
            // One wheel notch up (+120) moves the scroll offset to -40. Negative offsets mean the
            // view is scrolled back from the newest messages.
            Assert.Equal(-40f, Editor.Field<float>(attributes, "_chatScrollOffset"));
            var thumb = At(attributes, "_scrollbarBounds");
            _editor.Mouse("Down", thumb);
            _editor.Mouse("Move", new PointF(thumb.X, thumb.Y - 30));
            _editor.Mouse("Up", new PointF(thumb.X, thumb.Y - 30));
            // Dragging the scrollbar thumb 30 px upward scrolls further back.
            Assert.True(Editor.Field<float>(attributes, "_chatScrollOffset") < -40f);

            // back at the newest messages, earlier ones are scrolled off: drag over the last one
            _editor.Mouse("Wheel", Editor.Centre(history), delta: -120 * 100);
            // The big wheel alone may not reach the end, so single notches repeat (at most 100)
            // until the offset is back at 0.
            for (int i = 0; i < 100 && Editor.Field<float>(attributes, "_chatScrollOffset") < 0; i++) _editor.Mouse("Wheel", Editor.Centre(history), delta: -120);
            _editor.Paint();
            var visible = Editor.Field<System.Collections.Generic.List<(RectangleF bounds, string content)>>(attributes, "_messageBounds");
            var last = visible.Last();
            Assert.Equal(chat.ChatHistory.Last().Content, last.content);
            _editor.Mouse("Down", new PointF(last.bounds.X + 1, last.bounds.Y + 6));
            _editor.Mouse("Move", new PointF(last.bounds.X + 60, last.bounds.Y + 6));
            _editor.Mouse("Up", new PointF(last.bounds.X + 60, last.bounds.Y + 6));
            // Dragging 59 px across the start of the last message selects text that begins "Mess"
            // and copies it to the clipboard.
            Assert.StartsWith("Mess", _editor.OnUi(() => Clipboard.GetText()));
            var painted = _editor.Paint();
            // The selection shows as a highlight whose blue channel exceeds red by more than 40
            // somewhere along the dragged row.
            bool highlighted = Enumerable.Range((int)last.bounds.X, 60).Any(x => { var c = painted.GetPixel(x, (int)last.bounds.Y + 6); return c.B - c.R > 40; });
            Assert.True(highlighted);

            // right-click: one message, then the whole conversation
            _editor.Mouse("Down", Editor.Centre(last.bounds), MouseButtons.Right);
            // Right-clicking on a message and choosing the first menu item copies just that
            // message's text.
            _editor.OnUi(() => _editor.OpenContextMenu().Items[0].PerformClick());
            Assert.Equal(last.content, _editor.OnUi(() => Clipboard.GetText()));
            // Right-clicking near the history's right edge, away from the message text, makes the
            // first item copy the whole conversation, with messages joined by blank lines.
            _editor.Mouse("Down", new PointF(history.Right - 10, last.bounds.Y + 4), MouseButtons.Right);
            _editor.OnUi(() => _editor.OpenContextMenu().Items[0].PerformClick());
            Assert.Equal(string.Join("\n\n", chat.ChatHistory.Select(m => m.Content)), _editor.OnUi(() => Clipboard.GetText()));
        }
    
        [Fact]
        public void DashboardPanelSignsInShowsThePlanAndSignsOut()
        {
            // Signs out first, because the shared service may have been signed in by an earlier
            // test.
            Auth.AuthService.Instance.Logout();
            var dashboard = _editor.Place<DashboardComponent>("Dashboard");
            var attributes = (DashboardComponentAttributes)dashboard.Attributes;
            _editor.Paint();
            // Signed out, the panel is 200×160; signed in, it grows to 300×260.
            Assert.Equal(new SizeF(200, 160), attributes.Bounds.Size);
            _editor.Mouse("Move", At(attributes, "_loginBtnBounds"));
            // Hover indices: 0 is the login button and 6 is the trouble link; signed in, 1 is
            // logout, 3 dashboard, 4 upgrade and 5 feedback.
            Assert.Equal(0, dashboard.HoverButtonIndex);
            _editor.Mouse("Move", At(attributes, "_troubleLinkBounds"));
            Assert.Equal(6, dashboard.HoverButtonIndex);

            // "Sign in with Google" waits for the browser side of the session
            _editor.Click(At(attributes, "_loginBtnBounds"));
            // Login waits on a session that the test server then completes, standing in for the
            // browser side.
            Host.WaitFor(() => dashboard.IsLoggingIn && _editor.Service.Server.LastSessionId != null);
            _editor.Service.Server.CompleteSession(_editor.Service.Server.LastSessionId);
            Host.WaitFor(() => dashboard.IsLoggedIn && dashboard.UsageData != null);
            _editor.Paint();
            Assert.Equal(new SizeF(300, 260), attributes.Bounds.Size);
            Assert.Equal("free", dashboard.UserData.Plan);

            var hovers = new[] { ("_logoutBtnBounds", 1), ("_dashboardBtnBounds", 3), ("_upgradeBtnBounds", 4), ("_feedbackBtnBounds", 5) };
            foreach (var (bounds, index) in hovers)
            {
                _editor.Mouse("Move", At(attributes, bounds));
                Assert.Equal(index, dashboard.HoverButtonIndex);
            }

            _editor.Click(At(attributes, "_logoutBtnBounds"));
            Assert.False(dashboard.IsLoggedIn);
            _editor.Paint();
            // Logging out shrinks the panel back to the signed-out size.
            Assert.Equal(new SizeF(200, 160), attributes.Bounds.Size);
        }
    }
}
