using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using GrasshopperAI.Utilities;

namespace GrasshopperAI.UI
{
    /// <summary>
    /// Base class for component attributes with common UI helper methods.
    /// Provides shared functionality for prompt box rendering, status bar, and button drawing.
    /// </summary>
    public abstract class BaseComponentAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Shared by every instance, so all animating components show the same frame;
        /// OnAnimationTick keeps it cycling through 0 to 3.
        /// </summary>
        protected static int AnimationFrame = 0;
        /// <summary>
        /// One list for all instances, guarded by AnimationLock. A component stays in it until
        /// StopAnimation is called, and the timer runs as long as the list is not empty.
        /// </summary>
        protected static readonly List<GH_ComponentAttributes> AnimatingComponents = new List<GH_ComponentAttributes>();
        protected static readonly object AnimationLock = new object();
        protected static System.Windows.Forms.Timer AnimationTimer;
        protected TextBox ActiveTextBox;
        protected RectangleF OuterFrameBounds; // Store outer frame bounds for hit testing
        
        protected BaseComponentAttributes(IGH_Component owner) : base(owner)
        {
        }
        
        /// <summary>
        /// Starts animation for this component.
        /// </summary>
        protected void StartAnimation()
        {
            lock (AnimationLock)
            {
                // Prevents duplicate entries, so calling StartAnimation twice still needs only one
                // StopAnimation to remove the component.
                if (!AnimatingComponents.Contains(this))
                {
                    AnimatingComponents.Add(this);
                }
                // A single timer serves all components. It is created only when none exists, so
                // later starts just join the list. A Windows Forms timer raises Tick on the UI
                // thread.
                if (AnimationTimer == null)
                {
                    AnimationTimer = new System.Windows.Forms.Timer();
                    AnimationTimer.Interval = UIConstants.AnimationInterval; // Update every 400ms for slower, smoother animation
                    AnimationTimer.Tick += OnAnimationTick;
                    AnimationTimer.Start();
                }
            }
        }
        
        /// <summary>
        /// Stops animation for this component.
        /// </summary>
        protected void StopAnimation()
        {
            lock (AnimationLock)
            {
                AnimatingComponents.Remove(this);
                // The timer is torn down only when the last component stops. Unhooking Tick and
                // setting the field to null lets the next StartAnimation build a new timer.
                if (AnimatingComponents.Count == 0 && AnimationTimer != null)
                {
                    AnimationTimer.Stop();
                    AnimationTimer.Tick -= OnAnimationTick;
                    AnimationTimer.Dispose();
                    AnimationTimer = null;
                }
            }
        }
        
        /// <summary>
        /// Static handler shared by all instances, because the timer is shared.
        /// </summary>
        private static void OnAnimationTick(object sender, EventArgs e)
        {
            // Advance animation frame
            AnimationFrame = (AnimationFrame + 1) % UIConstants.AnimationFrameCount;
            
            // Invalidate canvas for all animating components
            lock (AnimationLock)
            {
                // Loops over a copy, so the loop does not depend on the live list while canvas
                // calls run.
                var active = AnimatingComponents.ToList();
                foreach (var item in active)
                {
                    // A failure invalidating one component is swallowed so the rest still get
                    // repainted.
                    try
                    {
                        // Only each component's own bounds are repainted, not the whole canvas.
                        // The canvas bounds are projected to control pixels first, and Ceiling
                        // rounds them outward to whole pixels.
                        var canvas = Instances.ActiveCanvas;
                        canvas?.Invalidate(Rectangle.Ceiling(canvas.Viewport.ProjectRectangle(item.Bounds)));
                    }
                    catch
                    {
                        // Ignore errors during invalidation
                    }
                }
            }
        }
        
        /// <summary>
        /// Gets animated text with trailing dots (1-3 dots).
        /// </summary>
        /// <param name="baseText">Base text without dots</param>
        /// <returns>Text with trailing dots</returns>
        protected string GetAnimatedText(string baseText)
        {
            // Calculate dot count based on timer (changes every 400ms)
            int dotCount = (int)((System.DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond / 400L) % 3) + 1;
            // The dot count comes from the wall clock, not AnimationFrame, so it cycles 1, 2, 3
            // dots every 400 ms. For example, at 1000 ms, 1000/400 = 2, 2 % 3 = 2, plus 1 gives
            // three dots.
            return baseText + new string('.', dotCount);
        }

        /// <summary>
        /// Gets the border and background colors based on component state (error, warning, locked, normal).
        /// </summary>
        /// <param name="borderColor">Output border color</param>
        /// <param name="bgColor">Output background color</param>
        protected void GetStateColors(out Color borderColor, out Color bgColor)
        {
            // Precedence is error, then warning, then locked, then selected. An error component
            // that is also selected still draws red.
            var owner = Owner;
            // Default colors (neutral gray)
            borderColor = UIConstants.BorderColorNormal;
            bgColor = UIConstants.BackgroundColorNormal;

            if (owner != null && owner.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error)
            {
                // Error state: Red border, light red background
                borderColor = UIConstants.BorderColorError;
                // Error and warning are read from the owner's highest runtime message level, so
                // only one of the two can apply.
                bgColor = UIConstants.BackgroundColorError;
            }
            else if (owner != null && owner.RuntimeMessageLevel == GH_RuntimeMessageLevel.Warning)
            {
                // Warning state: Orange border, light orange background
                borderColor = UIConstants.BorderColorWarning;
                bgColor = UIConstants.BackgroundColorWarning;
            }
            else if (owner != null && owner.Locked)
            {
                // Locked state: Gray border, darker gray background
                borderColor = UIConstants.BorderColorLocked;
                // The locked colours win over selection, so a locked component does not show the
                // green selection border.
                bgColor = UIConstants.BackgroundColorLocked;
            }
            else if (Selected)
            {
                // Selected state: Green border
                borderColor = UIConstants.BorderColorSelected;
                // Background stays light gray/white
            }
        }

        #region UI Rendering Helpers

        /// <summary>
        /// Renders the outer component frame (border and background).
        /// </summary>
        protected void RenderOuterFrame(Graphics graphics, RectangleF bounds)
        {
            // The caller's smoothing mode is saved and restored, so the anti-aliasing used here
            // does not leak into the rest of the canvas drawing.
            var originalMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            GetStateColors(out Color borderColor, out Color bgColor);

            using (var roundedPath = UIGraphicsHelper.CreateRoundedRectanglePath(bounds, UIConstants.OuterFrameCornerRadius))
            {
                // 1. Fill background
                using (var backgroundBrush = new SolidBrush(bgColor))
                {
                    graphics.FillPath(backgroundBrush, roundedPath);
                }

                // 2. Draw a wider, colored ring around the component
                using (var framePen = new Pen(borderColor, Selected ? 2.5f : 2f))
                {
                    graphics.DrawPath(framePen, roundedPath);
                }
            }

            graphics.SmoothingMode = originalMode;
        }



        /// <summary>
        /// Renders a generic rounded box background and border.
        /// </summary>
        protected void RenderRoundedBox(Graphics graphics, RectangleF bounds, float cornerRadius = -1f)
        {
            // Any negative radius, including the default -1, means the standard 5-unit corner.
            if (cornerRadius < 0) cornerRadius = UIConstants.CornerRadius;

            var originalMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            using (var roundedPath = UIGraphicsHelper.CreateRoundedRectanglePath(bounds, cornerRadius))
            {
                // Background - Default component look (White)
                using (var bgBrush = new SolidBrush(UIConstants.CapsuleBackground))
                {
                    graphics.FillPath(bgBrush, roundedPath);
                }

                // Border - Subtle grey
                using (var borderPen = new Pen(UIConstants.CapsuleBorder, 1f))
                {
                    graphics.DrawPath(borderPen, roundedPath);
                }
            }

            graphics.SmoothingMode = originalMode;
        }

        /// <summary>
        /// Renders the status bar at the top of the component.
        /// </summary>
        protected void RenderStatusBar(Graphics graphics, RectangleF bounds, string label, string message = null)
        {
            // The keywords are matched case-sensitively as substrings, so any message containing
            // "Error", "Failed" or "Limit" is shown in the error colour in place of the label.
            bool hasError = !string.IsNullOrEmpty(message) &&
                           (message.Contains("Error") || message.Contains("Failed") || message.Contains("Limit"));

            // Render Full Pill Frame
            var originalMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            using (var roundedPath = UIGraphicsHelper.CreateRoundedRectanglePath(bounds, UIConstants.CornerRadius))
            {
                // Background
                using (var bgBrush = new SolidBrush(Color.FromArgb(248, 248, 248)))
                {
                    graphics.FillPath(bgBrush, roundedPath);
                }

                // Border
                using (var borderPen = new Pen(Color.FromArgb(220, 220, 220), 1f))
                {
                    graphics.DrawPath(borderPen, roundedPath);
                }
            }

            graphics.SmoothingMode = originalMode;

            // Text rendering
            string statusText;
            Color textColor;

            if (hasError)
            {
                // Show error message if there's an error
                statusText = message.TrimStart('⏳', '✓', '✗', '●', '○', ' ');
                textColor = UIConstants.TextColorError;
            }
            else
            {
                // Show the label
                statusText = label ?? "Script";
                textColor = UIConstants.TextColorPrimary;
            }

            using (var font = new Font(UIConstants.FontFamily, UIConstants.FontSizeStatusBar, FontStyle.Bold))
            using (var brush = new SolidBrush(textColor))
            {
                using var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter
                };
                graphics.DrawString(statusText, font, brush, bounds, format);
            }
        }

        /// <summary>
        /// Renders the prompt input box (white background, gray border, wrapped text).
        /// </summary>
        protected void RenderPromptBox(Graphics graphics, RectangleF bounds, string text, bool isPlaceholder)
        {
            var originalMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            using (var roundedPath = UIGraphicsHelper.CreateRoundedRectanglePath(bounds, UIConstants.CornerRadius))
            {
                // White background
                using (var bgBrush = new SolidBrush(Color.White))
                {
                    graphics.FillPath(bgBrush, roundedPath);
                }

                // Gray border
                using (var borderPen = new Pen(UIConstants.CapsuleBorder, 1f))
                {
                    graphics.DrawPath(borderPen, roundedPath);
                }
            }

            graphics.SmoothingMode = originalMode;

            // Text
            Color textColor = isPlaceholder ? UIConstants.TextColorPlaceholder : Color.FromArgb(30, 30, 30);
            using (var font = new Font(UIConstants.FontFamily, UIConstants.FontSizePrompt))
            using (var brush = new SolidBrush(textColor))
            {
                // Add internal padding for text
                RectangleF textBounds = new RectangleF(
                    bounds.X + 8,
                    bounds.Y + 6,
                    bounds.Width - 16,
                    bounds.Height - 12);

                // LineLimit drops a final line that does not fit completely, and EllipsisWord
                // shortens at a word boundary.
                using var format = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Near,
                    Trimming = StringTrimming.EllipsisWord,
                    FormatFlags = StringFormatFlags.LineLimit
                };
                graphics.DrawString(text, font, brush, textBounds, format);
            }
        }

        /// <summary>
        /// Renders a button (dark background, white text).
        /// </summary>
        protected void RenderButton(Graphics graphics, RectangleF bounds, string text, bool isLoading)
        {
            var originalMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            Color buttonBg = isLoading ? UIConstants.ButtonBackgroundLoading : UIConstants.ButtonBackground;

            using (var roundedPath = UIGraphicsHelper.CreateRoundedRectanglePath(bounds, UIConstants.CornerRadius))
            using (var bgBrush = new SolidBrush(buttonBg))
            {
                graphics.FillPath(bgBrush, roundedPath);
            }

            graphics.SmoothingMode = originalMode;

            // Button text
            using (var font = new Font(UIConstants.FontFamily, UIConstants.FontSizeButton, FontStyle.Bold))
            using (var brush = new SolidBrush(UIConstants.ButtonTextColor))
            {
                using var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                graphics.DrawString(text, font, brush, bounds, format);
            }
        }

        /// <summary>
        /// Renders visual overlays for locked or hidden states.
        /// </summary>
        protected void RenderStateOverlay(Graphics graphics, RectangleF bounds)
        {
            var owner = Owner;
            // Without an owner nothing is drawn.
            if (owner == null) return;

            bool isLocked = owner.Locked;
            bool isDisabled = owner.Hidden;

            if (!isLocked && !isDisabled) return;

            var originalMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(bounds, UIConstants.OuterFrameCornerRadius))
            {
                // If the component is both locked and hidden, the locked overlay colour is used.
                using (var overlayBrush = new SolidBrush(isLocked ? UIConstants.OverlayColorLocked : UIConstants.OverlayColorHidden))
                {
                    graphics.FillPath(overlayBrush, path);
                }
            }

            graphics.SmoothingMode = originalMode;
        }

        #endregion

        #region TextBox Handling

        /// <summary>
        /// Shows an inline TextBox for editing text.
        /// </summary>
        /// <param name="canvas">The Grasshopper canvas</param>
        /// <param name="canvasBounds">The bounds of the area being edited (in canvas coordinates)</param>
        /// <param name="currentText">Current text to edit</param>
        /// <param name="onTextChanged">Callback when text changes (optional)</param>
        /// <param name="onFinished">Callback when editing is finished</param>
        protected void ShowTextBox(GH_Canvas canvas, RectangleF canvasBounds, string currentText, 
            Action<string> onTextChanged, Action<string> onFinished)
        {
            // Without a canvas there is nowhere to host the editor, so the call does nothing.
            if (canvas == null)
                return;

            // Remove existing textbox if any
            RemoveTextBox(canvas);

            // Padding around the text area
            float paddingX = 8;
            float paddingY = 6;

            // Use full width for editing, not just text width
            // This allows the textbox to use the full available space
            RectangleF textBoundsInCanvas = new RectangleF(
                canvasBounds.X + paddingX,
                canvasBounds.Y + paddingY,
                canvasBounds.Width - (paddingX * 2),
                canvasBounds.Height - (paddingY * 2));

            // Create PointF in canvas coordinates
            PointF topLeft = new PointF(textBoundsInCanvas.X, textBoundsInCanvas.Y);
            PointF bottomRight = new PointF(textBoundsInCanvas.Right, textBoundsInCanvas.Bottom);

            // Convert canvas coordinates to screen coordinates
            System.Drawing.Point screenLocation = GH_Convert.ToPoint(canvas.Viewport.ProjectPoint(topLeft));
            System.Drawing.Point screenBottomRight = GH_Convert.ToPoint(canvas.Viewport.ProjectPoint(bottomRight));
            System.Drawing.Size screenSize = new System.Drawing.Size(
                screenBottomRight.X - screenLocation.X,
                screenBottomRight.Y - screenLocation.Y);
            
            // Calculate font size based on zoom level
            float baseFontSize = UIConstants.FontSizePrompt;
            float zoom = canvas.Viewport.Zoom;
            // The font scales with zoom but is clamped to 6 to 14. For example, zoom 2 gives 17,
            // which is clamped to 14, and zoom 0.5 gives 4.25, which is raised to 6.
            float fontSize = baseFontSize * zoom;
            
            // Ensure minimum readable size
            fontSize = Math.Max(6.0f, Math.Min(fontSize, 14.0f));
            
            // Create TextBox control
            ActiveTextBox = new System.Windows.Forms.TextBox
            {
                Multiline = true,
                Text = currentText ?? "",
                Font = new Font(UIConstants.FontFamily, fontSize),
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30, 30, 30),
                Location = screenLocation,
                Size = screenSize,
                WordWrap = true,
                AcceptsReturn = true,
                AcceptsTab = false,
                MaxLength = UIConstants.MaxPromptLength
            };

            // Store callbacks
            ActiveTextBox.Tag = new TextBoxCallbacks
            {
                OnTextChanged = onTextChanged,
                OnFinished = onFinished
            };

            // Handle key events
            ActiveTextBox.KeyDown += OnTextBoxKeyDown;
            ActiveTextBox.LostFocus += OnTextBoxLostFocus;
            ActiveTextBox.TextChanged += OnTextBoxTextChanged;

            // Add to canvas
            canvas.Controls.Add(ActiveTextBox);
            // Focus is needed so typing goes to the editor. From then on, losing focus commits the
            // edit.
            ActiveTextBox.Focus();
            ActiveTextBox.SelectAll();
        }

        /// <summary>
        /// Removes the active textbox from the canvas.
        /// </summary>
        /// <param name="canvas">The Grasshopper canvas</param>
        protected void RemoveTextBox(GH_Canvas canvas)
        {
            if (ActiveTextBox != null && canvas != null)
            {
                // Handlers are detached before the control is removed, so removing or disposing it
                // cannot fire LostFocus and commit the edit again.
                ActiveTextBox.KeyDown -= OnTextBoxKeyDown;
                ActiveTextBox.LostFocus -= OnTextBoxLostFocus;
                ActiveTextBox.TextChanged -= OnTextBoxTextChanged;
                var font = ActiveTextBox.Font;
                canvas.Controls.Remove(ActiveTextBox);
                ActiveTextBox.Dispose();
                // The box's own font is not disposed with it.
                font.Dispose();
                ActiveTextBox = null;
            }
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            var canvas = Instances.ActiveCanvas;

            if (canvas == null)
                return;

            // Escape removes the editor without calling OnFinished, so the typed text is
            // discarded.
            if (e.KeyCode == Keys.Escape)
            {
                RemoveTextBox(canvas);
                canvas.Refresh();
            }
        }

        private void OnTextBoxLostFocus(object sender, EventArgs e)
        {
            // Finish editing when textbox loses focus
            var canvas = Instances.ActiveCanvas;
            // The edit is committed only while a canvas is active. Without one the textbox is left
            // in place.
            if (canvas != null)
            {
                FinishTextBoxEdit(canvas);
            }
        }

        private void OnTextBoxTextChanged(object sender, EventArgs e)
        {
            // Tag is read on every change, so a missing or null OnTextChanged is simply skipped.
            var callbacks = ActiveTextBox?.Tag as TextBoxCallbacks;
            if (callbacks?.OnTextChanged != null)
            {
                callbacks.OnTextChanged(ActiveTextBox.Text);
            }
        }

        private void FinishTextBoxEdit(GH_Canvas canvas)
        {
            if (ActiveTextBox != null)
            {
                // The text and callbacks are read before RemoveTextBox disposes the control and
                // clears the field.
                string newText = ActiveTextBox.Text;
                var callbacks = ActiveTextBox.Tag as TextBoxCallbacks;
                // The editor is removed before OnFinished runs, so the callback sees no active
                // textbox and can open a new one.
                RemoveTextBox(canvas);

                callbacks?.OnFinished?.Invoke(newText);

                // Force component to recalculate layout/bounds after editing
                this.ExpireLayout();
                canvas.Refresh();
            }
        }

        /// <summary>
        /// Updates the size/position of the active TextBox (useful if component resized).
        /// </summary>
        protected void UpdateTextBoxSize(GH_Canvas canvas, RectangleF newPromptBounds)
        {
            if (ActiveTextBox == null || canvas == null) return;

            // Calculate text bounds in canvas coordinates (accounting for padding)
            float paddingX = 8;
            float paddingY = 6;
            RectangleF textBoundsInCanvas = new RectangleF(
                newPromptBounds.X + paddingX,
                newPromptBounds.Y + paddingY,
                newPromptBounds.Width - (paddingX * 2),
                newPromptBounds.Height - (paddingY * 2));

            // Create PointF in canvas coordinates
            PointF topLeft = new PointF(textBoundsInCanvas.X, textBoundsInCanvas.Y);
            PointF bottomRight = new PointF(textBoundsInCanvas.Right, textBoundsInCanvas.Bottom);

            // Convert canvas coordinates to screen coordinates
            System.Drawing.Point screenLocation = GH_Convert.ToPoint(canvas.Viewport.ProjectPoint(topLeft));
            System.Drawing.Point screenBottomRight = GH_Convert.ToPoint(canvas.Viewport.ProjectPoint(bottomRight));
            System.Drawing.Size screenSize = new System.Drawing.Size(
                screenBottomRight.X - screenLocation.X,
                screenBottomRight.Y - screenLocation.Y);
            
            ActiveTextBox.Location = screenLocation;
            // The height never drops below 20 pixels, so the editor stays usable when the
            // projected box is very small at low zoom.
            ActiveTextBox.Size = new System.Drawing.Size(screenSize.Width, Math.Max(screenSize.Height, 20));
        }

        #endregion

        /// <summary>
        /// Helper method to calculate the height of the prompt area based on text content.
        /// </summary>
        protected int CalculatePromptHeight(string text, float width, int minHeight)
        {
            // Null, empty or whitespace-only text uses the minimum height without measuring.
            if (string.IsNullOrWhiteSpace(text)) return minHeight;

            try
            {
                using (var font = new Font(UIConstants.FontFamily, UIConstants.FontSizePrompt))
                {
                    // Width minus padding (16)
                    int wrapWidth = (int)(width - 16);
                    // The wrap width is floored at 50, so very narrow or negative widths still
                    // measure something sensible.
                    if (wrapWidth < 50) wrapWidth = 50;

                    var size = TextRenderer.MeasureText(
                        text,
                        font,
                        new System.Drawing.Size(wrapWidth, int.MaxValue),
                        TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak
                    );

                    // 12 (text padding) + 30 (status bar)
                    int statusBarHeight = 30;
                    // For example, text measured at 40 pixels tall gives 40 + 12 + 30 = 82,
                    // returned only if it exceeds minHeight.
                    int requiredHeight = size.Height + 12 + statusBarHeight;

                    // Return at least minHeight, or dynamic height if larger
                    return Math.Max(minHeight, requiredHeight);
                }
            }
            catch
            {
                // If measuring fails for any reason, the layout falls back to the minimum height.
                return minHeight;
            }
        }
        
        /// <summary>
        /// Checks if the message indicates a loading state.
        /// </summary>
        protected bool IsLoadingState(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            // Case-sensitive substring checks, so these words anywhere in the message count as
            // loading.
            return message.Contains("Calling") || 
                   message.Contains("Improving") || 
                   message.Contains("Checking") || 
                   message.Contains("Generating") ||
                   message.Contains("Updating") ||
                   message.Contains("Fixing");
        }

        #region Helper Classes

        /// <summary>
        /// Holds the two callbacks for the open editor. Either may be null.
        /// </summary>
        private class TextBoxCallbacks
        {
            public Action<string> OnTextChanged;
            public Action<string> OnFinished;
        }

        #endregion
    }
}
