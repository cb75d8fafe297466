using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Xunit;

namespace GrasshopperAI.Tests
{
    /// <summary>
    /// The stand-in editor window on the tests' window thread with the plug-in's menu registered, as the host
    /// example starts it; input goes through the canvas's own mouse and key handlers.
    /// </summary>
    public class Editor : IDisposable
    {
        public Editor()
        {
            Assert.NotNull(Host.Server);
            Service = new Service();
            Host.OnUi(() =>
            {
                Window = new GH_DocumentEditor();
                Instances.DocumentEditor = Window;
                Instances.ActiveCanvas = Window.Canvas;
                Window.Show();
                new PlanariaPluginMenu().PriorityLoad();
            });
            Host.WaitFor(() => OnUi(() => Window.MainMenuStrip.Items.Cast<ToolStripItem>().Any(i => i.Text == "Planaria")));
        }

        public GH_DocumentEditor Window { get; private set; }
        public GH_Canvas Canvas => Window.Canvas;
        public Service Service { get; }

        public void OnUi(Action action) => Window.Invoke(action);
        public T OnUi<T>(Func<T> func) => (T)Window.Invoke(func);

        public ToolStripMenuItem MenuItem(string text) => OnUi(() =>
            Window.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Planaria")
                .DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == text));

        /// <summary>Removes everything from the canvas's document.</summary>
        public void Clear() => OnUi(() => { foreach (var o in Canvas.Document.Objects) Canvas.Document.RemoveObject(o, false); });

        public T Place<T>(string menuText) where T : class
        {
            var item = MenuItem(menuText);
            OnUi(() => item.PerformClick());
            return OnUi(() => Canvas.Document.Objects.OfType<T>().Last());
        }

        /// <summary>Mouse input through the canvas: kind is Down, Move, Up, DoubleClick or Wheel.</summary>
        public void Mouse(string kind, PointF at, MouseButtons button = MouseButtons.Left, int delta = 0)
        {
            var handler = typeof(Control).GetMethod("OnMouse" + kind, BindingFlags.NonPublic | BindingFlags.Instance);
            OnUi(() => handler.Invoke(Canvas, new object[] { new MouseEventArgs(button, kind == "DoubleClick" ? 2 : 1, (int)at.X, (int)at.Y, delta) }));
        }

        public void Click(PointF at, MouseButtons button = MouseButtons.Left)
        {
            Mouse("Down", at, button);
            Mouse("Up", at, button);
        }

        /// <summary>Lets the window handle what the toolkit queued, such as focus changes.</summary>
        public void Settle()
        {
            Thread.Sleep(200);
            OnUi(() => Application.DoEvents());
        }

        public void Key(Control control, Keys keys)
        {
            var handler = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            OnUi(() => handler.Invoke(control, new object[] { new KeyEventArgs(keys) }));
        }

        /// <summary>Paints the canvas once, as a repaint does; returns what was drawn.</summary>
        public Bitmap Paint() => OnUi(() =>
        {
            var bitmap = new Bitmap(Canvas.Width, Canvas.Height * 2);
            using (var g = Graphics.FromImage(bitmap)) Canvas.Render(g);
            return bitmap;
        });

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public static PointF Centre(RectangleF r) => new PointF(r.X + r.Width / 2, r.Y + r.Height / 2);

        /// <summary>The context menu that is showing, found among the tool strips the toolkit keeps.</summary>
        public ContextMenuStrip OpenContextMenu() => OnUi(() =>
            ((IEnumerable)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                .Cast<object>().Select(o => (o as WeakReference)?.Target ?? o).OfType<ContextMenuStrip>().LastOrDefault(m => m.Visible));

        public void Dispose()
        {
            // The window is hidden, not closed: ending its message loop would end the toolkit's
            // for the dialogs of later tests too.
            Clear();
            OnUi(() => Window.Hide());
            Instances.DocumentEditor = null;
            Instances.ActiveCanvas = null;
            Service.Dispose();
        }
    }
}
