/*
 * Registers the plugin's identity with Grasshopper: a name, a description, a fixed assembly GUID
 * and author fields, with the version text taken from VersionTracker so it matches the Planaria
 * menu's version label.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Grasshopper;
using Grasshopper.Kernel;

namespace GrasshopperAI
{
public class GrasshopperAIInfo : GH_AssemblyInfo
{
    public override string Name => "GrasshopperAI";
    public override Bitmap Icon => null;
    public override string Description => "Intelligent Grasshopper component generator";
    public override Guid Id => new Guid("30B17CEC-7318-4B00-8B43-FC4285C3C158");
    public override string AuthorName => "Example Authors";
    public override string AuthorContact => "support@plugin.example";
    public override string Version => Utils.VersionTracker.VersionString;
}
}
