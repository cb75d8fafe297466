/*
 * Draws rounded shapes for custom component UI: a shared path builder, a white prompt box with
 * grey or black text, and a vertically shaded button with centred white text. Both renderers
 * antialias only the fill and border, restore the caller's smoothing mode before drawing text, and
 * dispose every GDI+ object they create. The static colour pairs supply RenderGradientButton's top
 * and bottom colours.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GrasshopperAI.Utilities
{
    public static class UIGraphicsHelper
    {
        /// <summary>
        /// The corner radius is clamped to half the smaller side, and each arc box is twice that
        /// size. For example, 100x20 bounds with radius 5 use 10x10 arc boxes; with radius 50 the
        /// value clamps to 10, giving a pill shape. A zero radius gives zero-sized arcs.
        /// </summary>
        public static GraphicsPath CreateRoundedRectanglePath(RectangleF bounds, float radius)
        {
            // The caller owns the returned path and must dispose it, as the renderers below do
            // with using.
            GraphicsPath path = new GraphicsPath();
            float clampedRadius = Math.Min(radius, Math.Min(bounds.Width / 2f, bounds.Height / 2f));
            
            // Arcs run clockwise from the top-left corner, with start angles 180, 270, 0 and 90.
            // GraphicsPath joins consecutive arcs with straight edges, and CloseFigure adds the
            // last edge back to the start.
            path.AddArc(bounds.X, bounds.Y, clampedRadius * 2f, clampedRadius * 2f, 180f, 90f);
            path.AddArc(bounds.Right - clampedRadius * 2f, bounds.Y, clampedRadius * 2f, clampedRadius * 2f, 270f, 90f);
            path.AddArc(bounds.Right - clampedRadius * 2f, bounds.Bottom - clampedRadius * 2f, clampedRadius * 2f, clampedRadius * 2f, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - clampedRadius * 2f, clampedRadius * 2f, clampedRadius * 2f, 90f, 90f);
            path.CloseFigure();
            
            return path;
        }

        public static void RenderPromptBox(Graphics graphics, RectangleF bounds, string text, bool isPlaceholder = false, float cornerRadius = 3f)
        {
            // The mode is restored after the shapes are drawn, so the text below uses the caller's
            // setting.
            SmoothingMode originalMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            
            using (GraphicsPath path = CreateRoundedRectanglePath(bounds, cornerRadius))
            using (SolidBrush whiteBrush = new SolidBrush(Color.White))
            {
                graphics.FillPath(whiteBrush, path);
            }
            
            using (GraphicsPath borderPath = CreateRoundedRectanglePath(bounds, cornerRadius))
            using (Pen blackPen = new Pen(Color.Black, 1f))
            {
                graphics.DrawPath(blackPen, borderPath);
            }
            
            graphics.SmoothingMode = originalMode;
            
            // Placeholder text is drawn in grey 100 instead of black.
            using (SolidBrush textBrush = new SolidBrush(isPlaceholder ? Color.FromArgb(100, 100, 100) : Color.Black))
            using (Font font = new Font("Consolas", 8f))
            {
                using StringFormat format = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Near,
                    Trimming = StringTrimming.EllipsisWord,
                    FormatFlags = StringFormatFlags.LineLimit
                };
                // Text is inset by 3 horizontally and 2 vertically, so 200x60 bounds give a 194x56
                // layout box. LineLimit drops a line that would only partly fit, and EllipsisWord
                // ends cut-off text with an ellipsis at a word boundary.
                RectangleF textBounds = new RectangleF(bounds.X + 3f, bounds.Y + 2f, bounds.Width - 6f, bounds.Height - 4f);
                graphics.DrawString(text, font, textBrush, textBounds, format);
            }
        }

        public static void RenderGradientButton(Graphics graphics, RectangleF bounds, string text, Color topColor, Color bottomColor, float cornerRadius = 4f)
        {
            SmoothingMode originalMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            
            using (GraphicsPath path = CreateRoundedRectanglePath(bounds, cornerRadius))
            using (LinearGradientBrush gradient = new LinearGradientBrush(bounds, topColor, bottomColor, LinearGradientMode.Vertical))
            {
                // The gradient spans the bounds from topColor at the top edge to bottomColor at
                // the bottom. The bounds need a non-zero width and height for the brush to be
                // built.
                graphics.FillPath(gradient, path);
            }
            
            using (GraphicsPath borderPath = CreateRoundedRectanglePath(bounds, cornerRadius))
            using (Pen blackPen = new Pen(Color.Black, 1f))
            {
                graphics.DrawPath(blackPen, borderPath);
            }
            
            graphics.SmoothingMode = originalMode;
            
            using (Font font = new Font("Arial", 9f, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(Color.White))
            {
                using StringFormat format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                // The text is centred both ways in the full bounds, with no inset.
                graphics.DrawString(text, font, textBrush, bounds, format);
            }
        }

        /// <summary>
        /// These are top and bottom pairs for RenderGradientButton; in each pair the bottom colour
        /// is darker than the top.
        /// </summary>
        public static readonly Color OrangeButtonTop = Color.FromArgb(230, 130, 70);
        public static readonly Color OrangeButtonBottom = Color.FromArgb(180, 90, 40);
        public static readonly Color GrayButtonTop = Color.FromArgb(80, 80, 80);
        public static readonly Color GrayButtonBottom = Color.FromArgb(50, 50, 50);
    }
}
