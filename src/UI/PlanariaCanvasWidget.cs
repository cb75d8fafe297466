using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using GrasshopperAI.Resources;
using GrasshopperAI.Utilities;

namespace GrasshopperAI.UI
{
    /// <summary>
    /// A small button with the plug-in's icon at the canvas's lower-right corner; a click places a
    /// new chat component at the view centre, as the menu's "Chat to Planaria" does.
    /// </summary>
    public class PlanariaCanvasWidget
    {
        private const int ButtonSize = 40;
        private const int Margin = 16;

        public static PlanariaCanvasWidget Instance { get; } = new PlanariaCanvasWidget();

        private GH_Canvas _canvas;
        private bool _isVisible = true;

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                _canvas?.Refresh();
            }
        }

        /// <summary>
        /// Attaches to one canvas; a second call with another canvas moves the widget there.
        /// </summary>
        public void Initialize(GH_Canvas canvas)
        {
            if (canvas == null || ReferenceEquals(canvas, _canvas)) return;
            if (_canvas != null)
            {
                _canvas.CanvasPostPaintWidgets -= OnPostPaintWidgets;
                _canvas.MouseDown -= OnCanvasMouseDown;
            }
            _canvas = canvas;
            _canvas.CanvasPostPaintWidgets += OnPostPaintWidgets;
            _canvas.MouseDown += OnCanvasMouseDown;
            _canvas.Refresh();
        }

        /// <summary>
        /// In control coordinates, so the button stays in the corner however the view moves.
        /// </summary>
        public Rectangle ButtonBounds => _canvas == null
            ? Rectangle.Empty
            : new Rectangle(_canvas.Width - ButtonSize - Margin, _canvas.Height - ButtonSize - Margin, ButtonSize, ButtonSize);

        private void OnPostPaintWidgets(GH_Canvas sender)
        {
            if (!_isVisible || sender.Graphics == null) return;
            var g = sender.Graphics;
            var bounds = ButtonBounds;
            using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(bounds, 8f))
            {
                g.FillPath(Brushes.White, path);
                using (var pen = new Pen(Color.FromArgb(30, 30, 30), 1.5f))
                    g.DrawPath(pen, path);
            }
            var icon = IconResources.AIScriptIcon;
            if (icon != null)
                g.DrawImage(icon, bounds.X + (ButtonSize - 24) / 2, bounds.Y + (ButtonSize - 24) / 2, 24, 24);
        }

        private void OnCanvasMouseDown(object sender, MouseEventArgs e)
        {
            if (_isVisible && e.Button == MouseButtons.Left && ButtonBounds.Contains(e.Location))
            {
                PlanariaPluginMenu.OpenPlanariaChat();
            }
        }
    }
}
