// Stand-in for Grasshopper's canvas, editor window and object attributes: the canvas shows one
// document, paints each object's attributes, routes the mouse to the object under it and pans.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Wires, Objects }
    public enum GH_ObjectResponse { Ignore, Handled, Capture, Release }

    /// <summary>Canvas and control coordinates differ by the pan offset; the zoom stays 1.</summary>
    public class GH_Viewport
    {
        private readonly Control _control;
        internal GH_Viewport(Control control) { _control = control; }
        /// <summary>
        /// Always 1 in this stub, unlike Grasshopper, where the viewport zoom changes as the user
        /// zooms. Because of this, the projections below only shift points by the pan offset.
        /// </summary>
        public float Zoom => 1f;
        /// <summary>Where the canvas origin lies in the control.</summary>
        internal PointF Offset { get; set; }
        public PointF MidPoint => UnprojectPoint(new PointF(_control.Width / 2f, _control.Height / 2f));
        public PointF ProjectPoint(PointF point) => new PointF(point.X + Offset.X, point.Y + Offset.Y);
        public PointF UnprojectPoint(PointF point) => new PointF(point.X - Offset.X, point.Y - Offset.Y);
        public RectangleF ProjectRectangle(RectangleF rectangle) => new RectangleF(ProjectPoint(rectangle.Location), rectangle.Size);
    }

    public delegate void CanvasPaintEventHandler(GH_Canvas sender);

    public class GH_Canvas : Control
    {
        private IGH_Attributes _captured;
        private Point? _panFrom;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(212, 208, 200);
            Viewport = new GH_Viewport(this);
        }

        /// <summary>
        /// A new, empty document from the start in this stub, whereas Grasshopper's canvas can have
        /// a null document until one is opened or created.
        /// </summary>
        public GH_Document Document { get; set; } = new GH_Document();
        public GH_Viewport Viewport { get; }
        public Graphics Graphics { get; private set; }
        public event CanvasPaintEventHandler CanvasPostPaintWidgets;

        /// <summary>Emits the object, places it at the pivot, adds it to the document and solves it.</summary>
        public bool InstantiateNewObject(Guid id, PointF pivot, bool update)
        {
            var obj = Instances.ComponentServer?.EmitObject(id);
            if (obj == null) return false;
            obj.CreateAttributes();
            obj.Attributes.Pivot = pivot;
            Document.AddObject(obj, false);
            (obj as IGH_ActiveObject)?.ExpireSolution(true);
            Invalidate();
            return true;
        }

        /// <summary>
        /// Lays out and renders every object (wires, then objects) in canvas coordinates, then the
        /// widgets in control coordinates.
        /// </summary>
        public void Render(Graphics graphics)
        {
            Graphics = graphics;
            var objects = Document.Objects.Where(o => o.Attributes != null).ToList();
            foreach (var o in objects) o.Attributes.PerformLayout();
            var state = graphics.Save();
            graphics.TranslateTransform(Viewport.Offset.X, Viewport.Offset.Y);
            foreach (var channel in new[] { GH_CanvasChannel.Wires, GH_CanvasChannel.Objects })
                foreach (var o in objects) o.Attributes.RenderToCanvas(this, channel);
            graphics.Restore(state);
            CanvasPostPaintWidgets?.Invoke(this);
            Graphics = null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Render(e.Graphics);
        }

        private IGH_Attributes Target(PointF canvasPoint)
        {
            return _captured ?? Document.Objects.Select(o => o.Attributes).LastOrDefault(a => a != null && a.Bounds.Contains(canvasPoint));
        }

        private void Route(MouseEventArgs e, Func<IGH_Attributes, GH_CanvasMouseEvent, GH_ObjectResponse> respond)
        {
            var canvasPoint = Viewport.UnprojectPoint(e.Location);
            var target = Target(canvasPoint);
            if (target == null) return;
            var response = respond(target, new GH_CanvasMouseEvent(e.Button, canvasPoint, e.Location));
            if (response == GH_ObjectResponse.Capture) _captured = target;
            else if (response == GH_ObjectResponse.Release) _captured = null;
        }

        /// <summary>Dragging with the right button on an empty part of the canvas pans the view.</summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button == MouseButtons.Right && Target(Viewport.UnprojectPoint(e.Location)) == null) _panFrom = e.Location;
            else Route(e, (a, ev) => a.RespondToMouseDown(this, ev));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_panFrom is Point from)
            {
                Viewport.Offset = new PointF(Viewport.Offset.X + e.X - from.X, Viewport.Offset.Y + e.Y - from.Y);
                _panFrom = e.Location;
                Invalidate();
            }
            else Route(e, (a, ev) => a.RespondToMouseMove(this, ev));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_panFrom != null) _panFrom = null;
            else Route(e, (a, ev) => a.RespondToMouseUp(this, ev));
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); Route(e, (a, ev) => a.RespondToMouseDoubleClick(this, ev)); }
    }
}

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(MouseButtons button, PointF canvasLocation, Point controlLocation)
        {
            Button = button; CanvasLocation = canvasLocation; ControlLocation = controlLocation;
        }
        public MouseButtons Button { get; }
        public PointF CanvasLocation { get; }
        public Point ControlLocation { get; }
    }

    /// <summary>The editor window: a menu strip over the canvas.</summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            ClientSize = new Size(1200, 800);
            Canvas = new GH_Canvas { Dock = DockStyle.Fill };
            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Open...", null, (s, e) => OpenDocument());
            file.DropDownItems.Add("Save...", null, (s, e) => SaveDocument());
            menu.Items.Add(file);
            Controls.Add(Canvas);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }

        public GH_Canvas Canvas { get; }

        private void SaveDocument()
        {
            using (var dialog = new SaveFileDialog { Filter = "Grasshopper archive (*.gharchive)|*.gharchive" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var archive = new GH_IO.Serialization.GH_Archive();
                Canvas.Document.Write(archive);
                archive.WriteToFile(dialog.FileName);
            }
        }

        private void OpenDocument()
        {
            using (var dialog = new OpenFileDialog { Filter = "Grasshopper archive (*.gharchive)|*.gharchive" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                foreach (var obj in Canvas.Document.Objects) Canvas.Document.RemoveObject(obj, false);
                Canvas.Document = GH_Document.Read(GH_IO.Serialization.GH_Archive.ReadFromFile(dialog.FileName));
                Canvas.Document.NewSolution(false);
            }
        }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public abstract class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }

        /// <summary>
        /// Does nothing in this stub, unlike Grasshopper, where it marks the layout as out of date.
        /// Here Render lays out every object on each paint anyway.
        /// </summary>
        public void ExpireLayout() { }
        public void PerformLayout() => Layout();
        protected virtual void Layout() => Bounds = new RectangleF(Pivot.X - 40, Pivot.Y - 10, 80, 20);

        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel)
        {
            if (canvas.Graphics != null) Render(canvas, canvas.Graphics, channel);
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            var box = Rectangle.Round(Bounds);
            graphics.FillRectangle(Brushes.WhiteSmoke, box);
            graphics.DrawRectangle(Selected ? Pens.Green : Pens.Black, box);
            using (var font = new Font(FontFamily.GenericSansSerif, 8))
                graphics.DrawString(Owner.NickName ?? "", font, Brushes.Black, box.X + 4, box.Y + 4);
        }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }

    public class GH_ParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_ParamAttributes(IGH_Param owner) : base(owner) { }
    }

    /// <summary>A box with the inputs down its left side and the outputs down its right.</summary>
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }

        protected override void Layout()
        {
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            Bounds = new RectangleF(Pivot.X - 50, Pivot.Y - 10 * rows, 100, 20 * rows);
            LayoutSide(Owner.Params.Input, Bounds.Left);
            LayoutSide(Owner.Params.Output, Bounds.Right - 30);
        }

        private void LayoutSide(System.Collections.Generic.List<IGH_Param> list, float x)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].Attributes != null)
                {
                    list[i].Attributes.Bounds = new RectangleF(x, Bounds.Top + 20 * i, 30, 20);
                    list[i].Attributes.Pivot = new PointF(x, Bounds.Top + 20 * i + 10);
                }
        }
    }
}
