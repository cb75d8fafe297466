// Stand-in for Grasshopper's own start inside Rhino: the editor window with its menu strip and
// canvas, the plug-in loaded from its file as Grasshopper loads a .gha, then the message loop.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;

namespace GrasshopperHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var editor = new GH_DocumentEditor();
            Instances.DocumentEditor = editor;
            Instances.ActiveCanvas = editor.Canvas;
            Instances.ComponentServer = new GH_ComponentServer();

            var plugin = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GrasshopperAI.dll");
            Instances.ComponentServer.LoadAssembly(Assembly.LoadFrom(plugin));
            foreach (var info in Instances.ComponentServer.AssemblyInfos)
                Console.WriteLine($"Loaded {info.Name} {info.Version}: {info.Description}");

            Application.Run(editor);
        }
    }
}
