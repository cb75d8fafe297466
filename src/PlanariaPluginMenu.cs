/*
 * Adds a Planaria menu to the Grasshopper editor and sets up the canvas widget once the editor
 * exists. PriorityLoad starts a one-second WinForms timer. Each tick checks for the document
 * editor; once the editor exists, the tick stops the timer and runs RegisterPlanariaMenu and then
 * InitializeCanvasWidget on the editor's thread. The static fields hold the one menu, the timer
 * and the widget toggle item, so repeated calls add nothing twice. Menu clicks go through
 * SafeExecute, which reports exceptions in a message box, and the menu items place new components
 * at the centre of the active canvas viewport.
 */
using System;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using GrasshopperAI;
using GrasshopperAI.Components;
using GrasshopperAI.Dev;
using GrasshopperAI.Resources;
using GrasshopperAI.UI;
using GrasshopperAI.Utils;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using System.Drawing;

namespace GrasshopperAI
{
    public class PlanariaPluginMenu : GH_AssemblyPriority
    {
        /// <summary>
        /// Set once the menu is built. RegisterPlanariaMenu returns early while this is non-null,
        /// so the menu is added to the strip only once.
        /// </summary>
        private static ToolStripMenuItem _planariaMenu = null;
        /// <summary>
        /// Set after the first tick that finds the editor. A later tick that sees it true only
        /// tears the timer down.
        /// </summary>
        private static bool _isInitialized = false;
        private static Timer _initTimer;
        private static ToolStripMenuItem _showWidgetItem;

        /// <summary>
        /// Returns Proceed in every case, so a failure to create the timer never blocks loading;
        /// the menu then simply never appears.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                // Use a timer to delay initialization until Rhino UI is fully loaded
                _initTimer = new Timer();
                // Polls every 1000 ms. Ticks that run before the editor exists just return and
                // wait for the next one.
                _initTimer.Interval = 1000;
                _initTimer.Tick += OnInitTimerTick;
                _initTimer.Start();
            }
            catch (Exception)
            {
                // Silent failure
            }
            return GH_LoadingInstruction.Proceed;
        }

        private static void OnInitTimerTick(object sender, EventArgs e)
        {
            try
            {
                if (_isInitialized)
                {
                    _initTimer?.Stop();
                    _initTimer?.Dispose();
                    _initTimer = null;
                    return;
                }

                GH_DocumentEditor docEditor = Instances.DocumentEditor;
                if (docEditor == null)
                {
                    return;
                }

                // The timer is stopped and released before the setup calls, so later ticks do not
                // retry a slow or failing setup.
                _initTimer?.Stop();
                _initTimer?.Dispose();
                _initTimer = null;
                
                // Off the editor's thread, the work is queued with BeginInvoke, and _isInitialized
                // is set before that work runs. On the editor's thread, both calls run inline, the
                // menu before the widget.
                if (docEditor.InvokeRequired)
                {
                    docEditor.BeginInvoke(new Action(() =>
                    {
                        RegisterPlanariaMenu();
                        InitializeCanvasWidget();
                    }));
                }
                else
                {
                    RegisterPlanariaMenu();
                    InitializeCanvasWidget();
                }
                
                _isInitialized = true;
            }
            catch (Exception)
            {
                // Stop timer on failure to prevent repeated attempts
                _initTimer?.Stop();
                _initTimer?.Dispose();
                _initTimer = null;
            }
        }

        private static void RegisterPlanariaMenu()
        {
            try
            {
                GH_DocumentEditor docEditor = Instances.DocumentEditor;
                if (docEditor == null)
                {
                    return;
                }

                // Check if already registered
                if (_planariaMenu != null)
                {
                    return;
                }

                // MainMenuStrip can be unset even when the form shows a menu, so a recursive
                // search over child controls is the fallback. If no strip is found, nothing is
                // built.
                MenuStrip mainMenu = docEditor.MainMenuStrip;
                if (mainMenu == null)
                {
                    // Try to find MenuStrip manually
                    mainMenu = FindMenuStrip(docEditor);
                }
                
                if (mainMenu == null)
                {
                    return;
                }

                // Create Planaria menu
                _planariaMenu = new ToolStripMenuItem("Planaria");
                
                ToolStripMenuItem openChatItem = new ToolStripMenuItem("Chat to Planaria");
                // Alt+P opens the chat component from anywhere in the editor.
                openChatItem.ShortcutKeys = Keys.P | Keys.Alt;
                openChatItem.Click += (s, ev) => SafeExecute(() => OpenPlanariaChat());
                
                ToolStripMenuItem dashboardItem = new ToolStripMenuItem("Dashboard");
                dashboardItem.Click += (s, ev) => SafeExecute(() => OpenDashboard());
                
                ToolStripSeparator sep1 = new ToolStripSeparator();
                
                _showWidgetItem = new ToolStripMenuItem("Show Widget");
                // With CheckOnClick, the item flips Checked before raising Click, so the handler
                // below copies the new state to the widget. The initial tick mark mirrors the
                // widget's visibility at the time the menu is built.
                _showWidgetItem.CheckOnClick = true;
                _showWidgetItem.Checked = PlanariaCanvasWidget.Instance.IsVisible;
                _showWidgetItem.Click += (s, ev) => 
                {
                    PlanariaCanvasWidget.Instance.IsVisible = _showWidgetItem.Checked;
                };

                ToolStripSeparator sep2 = new ToolStripSeparator();
                
                ToolStripMenuItem versionItem = new ToolStripMenuItem("v" + VersionTracker.VersionString);
                versionItem.Enabled = false;

                _planariaMenu.DropDownItems.Add(openChatItem);
                _planariaMenu.DropDownItems.Add(dashboardItem);
                _planariaMenu.DropDownItems.Add(sep1);
                _planariaMenu.DropDownItems.Add(_showWidgetItem);
                _planariaMenu.DropDownItems.Add(sep2);
                _planariaMenu.DropDownItems.Add(versionItem);
                
                // Add to menu strip
                mainMenu.Items.Add(_planariaMenu);
            }
            catch (Exception)
            {
                // Silent failure
            }
        }

        /// <summary>
        /// Depth-first search: each child is tested, then its subtree, and the first MenuStrip in
        /// control order is returned. An exception while enumerating a level ends the search at
        /// that level, and that call returns null.
        /// </summary>
        private static MenuStrip FindMenuStrip(Control parent)
        {
            if (parent == null) return null;
            
            try
            {
                foreach (Control ctrl in parent.Controls)
                {
                    MenuStrip ms = ctrl as MenuStrip;
                    if (ms != null) return ms;
                    
                    MenuStrip found = FindMenuStrip(ctrl);
                    if (found != null) return found;
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
            
            return null;
        }

        /// <summary>
        /// A null action is ignored. Any exception the action throws is shown to the user as a
        /// Planaria error box instead of propagating out of the menu click handler.
        /// </summary>
        private static void SafeExecute(Action action)
        {
            try
            {
                if (action != null)
                {
                    action();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Planaria error: {ex.Message}", "Planaria", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Does nothing when no canvas is active. An instance of the component is created only to
        /// read its ComponentGuid, which InstantiateNewObject uses to place a new copy at the
        /// viewport's midpoint.
        /// </summary>
        internal static void OpenPlanariaChat()
        {
            GH_Canvas canvas = Instances.ActiveCanvas;
            if (canvas == null)
            {
                return;
            }

            // Place at center of current viewport
            Guid componentId = new GrasshopperAI.Dev.UnifiedPlanariaComponent().ComponentGuid;
            PointF spawnPoint = canvas.Viewport.MidPoint;
            
            canvas.InstantiateNewObject(componentId, spawnPoint, false);
        }

        private static void OpenDashboard()
        {
            GH_Canvas canvas = Instances.ActiveCanvas;
            if (canvas == null)
            {
                return;
            }

            // Follows the same placement path as OpenPlanariaChat, using the dashboard component's
            // GUID.
            Guid componentId = new GrasshopperAI.Components.DashboardComponent().ComponentGuid;
            PointF spawnPoint = canvas.Viewport.MidPoint;
            
            canvas.InstantiateNewObject(componentId, spawnPoint, false);
        }

        /// <summary>
        /// The widget is initialised only if a canvas is active at the time of this call. The timer
        /// is gone by then, so this class does not try again later.
        /// </summary>
        private static void InitializeCanvasWidget()
        {
            try
            {
                GH_Canvas canvas = Instances.ActiveCanvas;
                if (canvas != null)
                {
                    GrasshopperAI.UI.PlanariaCanvasWidget.Instance.Initialize(canvas);
                }
            }
            catch (Exception)
            {
                // Silent failure
            }
        }
    }
}
