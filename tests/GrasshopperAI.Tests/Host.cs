using System;
using System.IO;
using System.Linq;
using System.Threading;
using Grasshopper;
using Grasshopper.Kernel;
using GrasshopperAI.Dev;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GrasshopperAI.Tests
{
    /// <summary>
    /// Does Grasshopper's part for the tests: the plug-in loaded into the stand-in component server,
    /// a document, and the session file kept in a folder of the test run's own.
    /// </summary>
    public static class Host
    {
        static Host()
        {
            var home = Path.Combine(Path.GetTempPath(), "gai-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Environment.SetEnvironmentVariable("GRASSHOPPERAI_API_URL", "http://127.0.0.1:9");
            Instances.ComponentServer = new GH_ComponentServer();
            Instances.ComponentServer.LoadAssembly(typeof(UnifiedPlanariaComponent).Assembly);

            // One thread with a message loop for every window the tests open, as a desktop has.
            // The thread touches no member of this class: it would wait for this constructor.
            System.Windows.Forms.Form ui = null;
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    ui = new System.Windows.Forms.Form();
                    ui.CreateControl();
                    var handle = ui.Handle;
                    ready.Set();
                    System.Windows.Forms.Application.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.Wait();
            }
            Ui = ui;
        }

        private static System.Windows.Forms.Form Ui { get; set; }

        /// <summary>
        /// While the result is held, an editor on the window thread makes RhinoApp.InvokeOnUiThread
        /// go there, as in Rhino, so dialogs the plug-in opens that way share that thread.
        /// </summary>
        public static IDisposable UiThreadEditor()
        {
            Instances.DocumentEditor = OnUi(() => { var editor = new Grasshopper.GUI.GH_DocumentEditor(); editor.CreateControl(); var handle = editor.Handle; return editor; });
            return new Scope(() => Instances.DocumentEditor = null);
        }

        private class Scope : IDisposable
        {
            private readonly Action _end;
            public Scope(Action end) { _end = end; }
            public void Dispose() => _end();
        }

        public static void OnUi(Action action) => Ui.Invoke(action);

        public static T OnUi<T>(Func<T> func) => (T)Ui.Invoke(func);

        public static GH_ComponentServer Server => Instances.ComponentServer;

        /// <summary>A chat component emitted by the component server and placed in a new document.</summary>
        public static UnifiedPlanariaComponent NewChat(GH_Document document = null)
        {
            var chat = (UnifiedPlanariaComponent)Server.EmitObject(new UnifiedPlanariaComponent().ComponentGuid);
            (document ?? new GH_Document()).AddObject(chat, true);
            return chat;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in time");
                Thread.Sleep(20);
            }
        }

        public static string Values(IGH_Param param) => string.Join(",", param.VolatileData.Select(g => g.ToString()));
    }
}
