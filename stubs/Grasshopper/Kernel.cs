// Stand-in for Grasshopper's kernel: document objects, components, parameters, data access, the
// document and its solve, and the component server. Only what the plug-in calls, doing its plain work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Rhino.Geometry;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_DocumentEditor DocumentEditor { get; set; }
        public static GH_Canvas ActiveCanvas { get; set; }
        public static Kernel.GH_ComponentServer ComponentServer { get; set; }
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_Exposure { hidden = 0, primary = 2, secondary = 4, tertiary = 8 }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_LoadingInstruction { Proceed, Abort }
    public enum GH_StateTagLayoutDirection { Left, Right }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string Version => null;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_DocumentObject
    {
        Guid ComponentGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; }
        string SubCategory { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        void ClearData();
        void ExpireSolution(bool recompute);
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
        bool Hidden { get; set; }
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        string TypeName { get; }
        int SourceCount { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        void AddSource(IGH_Param source);
        void ReplaceSource(IGH_Param oldSource, IGH_Param newSource);
        int VolatileDataCount { get; }
        IList<IGH_Goo> VolatileData { get; }
        GH_StateTagList StateTags { get; }
        void AddVolatileData(GH_Path path, int index, object data);
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
    }

    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        void ExpireLayout();
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    /// <summary>State tags are not drawn by the stand-in; the list is always empty.</summary>
    public class GH_StateTagList
    {
        public int Count => 0;
        public void Layout(Rectangle pivot, GH_StateTagLayoutDirection direction) { }
        public void RenderStateTags(Graphics graphics) { }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        private GH_Document _document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; }
        public string SubCategory { get; }
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public IGH_Attributes Attributes { get => m_attributes; set => m_attributes = value; }
        public abstract void CreateAttributes();
        public GH_Document OnPingDocument() => _document;
        internal void SetDocument(GH_Document document) => _document = document;
        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual bool Write(GH_IWriter writer) { writer.SetString("NickName", NickName ?? ""); return true; }
        public virtual bool Read(GH_IReader reader) { if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName"); return true; }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public bool Locked { get; set; }

        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get { lock (_messages) return _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Key); }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (_messages) return _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (_messages) _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        public void ClearRuntimeMessages() { lock (_messages) _messages.Clear(); }

        public virtual void ClearData() => ClearRuntimeMessages();

        /// <summary>Solves the document that holds this object; an object in no document only expires.</summary>
        public void ExpireSolution(bool recompute)
        {
            // With recompute false this does nothing. Grasshopper would still mark the object and
            // everything downstream of it as expired, and clear their data.
            if (recompute) OnPingDocument()?.NewSolution(false);
        }
    }

    public class GH_InputParamManager
    {
        internal GH_InputParamManager(GH_Component owner) { Owner = owner; }
        internal GH_Component Owner { get; }
    }

    public class GH_OutputParamManager
    {
        internal GH_OutputParamManager(GH_Component owner) { Owner = owner; }
        internal GH_Component Owner { get; }
    }

    public class GH_ComponentParamServer
    {
        private readonly IGH_Component _owner;
        internal GH_ComponentParamServer(IGH_Component owner) { _owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param param, int index = -1) => Register(Input, param, index);
        public bool RegisterOutputParam(IGH_Param param, int index = -1) => Register(Output, param, index);
        public bool UnregisterInputParameter(IGH_Param param, bool isolate = true) { if (isolate) Isolate(param); return Input.Remove(param); }
        public bool UnregisterOutputParameter(IGH_Param param, bool isolate = true) { if (isolate) Isolate(param); return Output.Remove(param); }

        /// <summary>Drops every wire into and out of the parameter.</summary>
        private static void Isolate(IGH_Param param)
        {
            foreach (var source in param.Sources) source.Recipients.Remove(param);
            foreach (var recipient in param.Recipients) recipient.Sources.Remove(param);
            param.Sources.Clear();
            param.Recipients.Clear();
        }

        private static bool Register(List<IGH_Param> list, IGH_Param param, int index)
        {
            if (param == null || list.Contains(param)) return false;
            if (param.Attributes == null) param.CreateAttributes();
            if (index < 0 || index > list.Count) list.Add(param); else list.Insert(index, param);
            return true;
        }

        public void OnParametersChanged() => _owner.Attributes?.ExpireLayout();
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        public bool Hidden { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public override void CreateAttributes() => m_attributes = new Attributes.GH_ComponentAttributes(this);

        public override void ClearData()
        {
            base.ClearData();
            foreach (var p in Params.Output) p.ClearData();
        }

        /// <summary>Inputs take their persistent data (wires only connect, they carry no data); outputs keep what the solve sets.</summary>
        internal void Solve()
        {
            ClearData();
            foreach (var p in Params.Input)
            {
                p.ClearData();
                if (p is IGH_PersistentData persistent)
                    foreach (var goo in persistent.PersistentGoo) p.VolatileData.Add(goo);
            }
            // SolveInstance runs exactly once per solve, and GetData reads only each input's first
            // item. Grasshopper instead calls SolveInstance once per iteration, stepping through
            // the matched input items, lists or branches.
            try { SolveInstance(new GH_DataAccess(this)); }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, (ex.InnerException ?? ex).Message); }
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            WriteParams(writer, "Input", Params.Input);
            WriteParams(writer, "Output", Params.Output);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            ReadParams(reader, "Input", Params.Input, p => Params.RegisterInputParam(p));
            ReadParams(reader, "Output", Params.Output, p => Params.RegisterOutputParam(p));
            return true;
        }

        private static void WriteParams(GH_IWriter writer, string side, List<IGH_Param> list)
        {
            writer.SetInt32(side + "Count", list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                writer.SetString($"{side}_{i}_Class", p.GetType().AssemblyQualifiedName);
                writer.SetString($"{side}_{i}_Name", p.Name ?? "");
                writer.SetString($"{side}_{i}_NickName", p.NickName ?? "");
                writer.SetString($"{side}_{i}_Description", p.Description ?? "");
                writer.SetInt32($"{side}_{i}_Access", (int)p.Access);
                writer.SetInt32($"{side}_{i}_Optional", p.Optional ? 1 : 0);
                // persistent data: each item's value type and the value as JSON
                var data = (p as IGH_PersistentData)?.PersistentGoo.Select(g => g.ScriptVariable()).ToList() ?? new List<object>();
                writer.SetInt32($"{side}_{i}_DataCount", data.Count);
                for (int j = 0; j < data.Count; j++)
                {
                    writer.SetString($"{side}_{i}_Data_{j}_Class", data[j].GetType().AssemblyQualifiedName);
                    writer.SetString($"{side}_{i}_Data_{j}", JsonConvert.SerializeObject(data[j]));
                }
            }
        }

        private static void ReadParams(GH_IReader reader, string side, List<IGH_Param> list, Action<IGH_Param> register)
        {
            if (!reader.ItemExists(side + "Count")) return;
            list.Clear();
            int count = reader.GetInt32(side + "Count");
            for (int i = 0; i < count; i++)
            {
                var type = Type.GetType(reader.GetString($"{side}_{i}_Class"));
                if (type == null) continue;
                var p = (IGH_Param)Activator.CreateInstance(type);
                p.Name = reader.GetString($"{side}_{i}_Name");
                p.NickName = reader.GetString($"{side}_{i}_NickName");
                p.Description = reader.GetString($"{side}_{i}_Description");
                p.Access = (GH_ParamAccess)reader.GetInt32($"{side}_{i}_Access");
                p.Optional = reader.GetInt32($"{side}_{i}_Optional") == 1;
                for (int j = 0; j < reader.GetInt32($"{side}_{i}_DataCount"); j++)
                {
                    var value = JsonConvert.DeserializeObject(reader.GetString($"{side}_{i}_Data_{j}"), Type.GetType(reader.GetString($"{side}_{i}_Data_{j}_Class")));
                    ((IGH_PersistentData)p).Append(GH_Convert.ToGoo(value));
                }
                register(p);
            }
        }
    }

    internal interface IGH_PersistentData
    {
        IEnumerable<IGH_Goo> PersistentGoo { get; }
        void Append(IGH_Goo goo);
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param where T : class, IGH_Goo
    {
        protected GH_Param(string typeName) : base(typeName, typeName, typeName, "Params", "Primitive") { TypeName = typeName; }

        /// <summary>
        /// The stub derives the id from an MD5 hash of the type's full name. In Grasshopper, each
        /// parameter class declares its own fixed ComponentGuid.
        /// </summary>
        public override Guid ComponentGuid => new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(GetType().FullName)));
        public GH_ParamAccess Access { get; set; } = GH_ParamAccess.item;
        public bool Optional { get; set; }
        public string TypeName { get; }
        public int SourceCount => Sources.Count;
        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
        public IList<IGH_Param> Recipients { get; } = new List<IGH_Param>();

        public void AddSource(IGH_Param source)
        {
            Sources.Add(source);
            source.Recipients.Add(this);
        }

        public void ReplaceSource(IGH_Param oldSource, IGH_Param newSource)
        {
            int index = Sources.IndexOf(oldSource);
            if (index < 0) return;
            Sources[index] = newSource;
            oldSource.Recipients.Remove(this);
            newSource.Recipients.Add(this);
        }
        public IList<IGH_Goo> VolatileData { get; } = new List<IGH_Goo>();
        public int VolatileDataCount => VolatileData.Count;
        public GH_StateTagList StateTags { get; } = new GH_StateTagList();

        public void AddVolatileData(GH_Path path, int index, object data)
        {
            // The path argument is ignored and volatile data is kept in a flat list. Grasshopper
            // stores volatile data in a data tree keyed by GH_Path.
            var goo = GH_Convert.ToGoo(data);
            if (index >= 0 && index < VolatileData.Count) VolatileData[index] = goo; else VolatileData.Add(goo);
        }

        public override void ClearData() { base.ClearData(); VolatileData.Clear(); }
        public override void CreateAttributes() => m_attributes = new Attributes.GH_ParamAttributes(this);
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentData where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string typeName) : base(typeName) { }
        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();
        IEnumerable<IGH_Goo> IGH_PersistentData.PersistentGoo => PersistentData.Cast<IGH_Goo>();
        void IGH_PersistentData.Append(IGH_Goo goo) => PersistentData.Append((T)goo);
    }

    /// <summary>Reads the component's input data and writes its outputs' volatile data.</summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly IGH_Component _component;
        public GH_DataAccess(IGH_Component component) { _component = component; }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= _component.Params.Input.Count) return false;
            var data = _component.Params.Input[index].VolatileData;
            if (data.Count == 0 || !GH_Convert.TryConvert(data[0], typeof(T), out var value)) return false;
            destination = (T)value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= _component.Params.Input.Count) return false;
            foreach (var goo in _component.Params.Input[index].VolatileData)
                if (GH_Convert.TryConvert(goo, typeof(T), out var value)) list.Add((T)value);
            return true;
        }

        public bool SetData(int index, object data)
        {
            if (index < 0 || index >= _component.Params.Output.Count) return false;
            _component.Params.Output[index].AddVolatileData(new GH_Path(0), -1, data);
            return true;
        }

        public bool SetDataList(int index, IEnumerable data)
        {
            if (index < 0 || index >= _component.Params.Output.Count) return false;
            foreach (var item in data) _component.Params.Output[index].AddVolatileData(new GH_Path(0), -1, item);
            return true;
        }
    }

    public static class GH_Convert
    {
        public static Point ToPoint(PointF point) => new Point((int)Math.Round(point.X), (int)Math.Round(point.Y));

        public static IGH_Goo ToGoo(object value)
        {
            switch (value)
            {
                case IGH_Goo goo: return goo;
                case int i: return new GH_Integer(i);
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Point3d p: return new GH_Point(p);
                case Vector3d v: return new GH_Vector(v);
                case Plane pl: return new GH_Plane(pl);
                case Line l: return new GH_Line(l);
                case Circle c: return new GH_Circle(c);
                case Arc a: return new GH_Arc(a);
                case Interval iv: return new GH_Interval(iv);
                case Color col: return new GH_Colour(col);
                default: return new GH_ObjectWrapper(value);
            }
        }

        /// <summary>A goo of the wanted type as it is, else its value, else the value converted.</summary>
        public static bool TryConvert(IGH_Goo goo, Type target, out object value)
        {
            value = null;
            if (goo == null) return false;
            if (target.IsInstanceOfType(goo)) { value = goo; return true; }
            var raw = goo.ScriptVariable();
            if (raw == null) return !target.IsValueType;
            if (target.IsInstanceOfType(raw)) { value = raw; return true; }
            try
            {
                if (raw is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                {
                    value = Convert.ChangeType(raw, target, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }
    }

    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private readonly object _solveLock = new object();

        public IList<IGH_DocumentObject> Objects { get { lock (_objects) return _objects.ToList(); } }

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (obj == null) return false;
            if (obj.Attributes == null) obj.CreateAttributes();
            lock (_objects) _objects.Add(obj);
            (obj as GH_DocumentObject)?.SetDocument(this);
            obj.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            bool removed;
            lock (_objects) removed = _objects.Remove(obj);
            if (!removed) return false;
            obj.RemovedFromDocument(this);
            (obj as GH_DocumentObject)?.SetDocument(null);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Queued on the editor's thread where an editor runs, else solved at once.</summary>
        public void NewSolution(bool expireAllObjects) => Rhino.RhinoApp.InvokeOnUiThread(new Action(SolveNow));

        private void SolveNow()
        {
            lock (_solveLock)
            {
                // The expireAllObjects flag is ignored, and every component in the document is
                // solved on each call. Grasshopper recomputes only expired objects, and does so in
                // dependency order, so upstream outputs reach downstream inputs.
                foreach (var component in Objects.OfType<GH_Component>()) component.Solve();
            }
            var canvas = Instances.ActiveCanvas;
            if (canvas != null && canvas.Document == this) canvas.Invalidate();
        }

        /// <summary>Each object is written under its index: its type, position and own items.</summary>
        public void Write(GH_Archive archive)
        {
            var objects = Objects;
            archive.SetInt32("ObjectCount", objects.Count);
            for (int i = 0; i < objects.Count; i++)
            {
                var prefixed = new PrefixedArchive(archive, $"Object_{i}_");
                prefixed.SetString("Type", objects[i].GetType().AssemblyQualifiedName);
                var pivot = objects[i].Attributes?.Pivot ?? PointF.Empty;
                prefixed.SetInt32("X", (int)pivot.X);
                prefixed.SetInt32("Y", (int)pivot.Y);
                objects[i].Write(prefixed);
            }
        }

        public static GH_Document Read(GH_Archive archive)
        {
            var document = new GH_Document();
            int count = archive.ItemExists("ObjectCount") ? archive.GetInt32("ObjectCount") : 0;
            for (int i = 0; i < count; i++)
            {
                var prefixed = new PrefixedArchive(archive, $"Object_{i}_");
                var type = Type.GetType(prefixed.GetString("Type"));
                if (type == null) continue;
                var obj = (IGH_DocumentObject)Activator.CreateInstance(type);
                obj.Read(prefixed);
                obj.CreateAttributes();
                obj.Attributes.Pivot = new PointF(prefixed.GetInt32("X"), prefixed.GetInt32("Y"));
                document.AddObject(obj, false);
            }
            return document;
        }

        private class PrefixedArchive : GH_IWriter, GH_IReader
        {
            private readonly GH_Archive _archive;
            private readonly string _prefix;
            public PrefixedArchive(GH_Archive archive, string prefix) { _archive = archive; _prefix = prefix; }
            public void SetString(string name, string value) => _archive.SetString(_prefix + name, value);
            public void SetInt32(string name, int value) => _archive.SetInt32(_prefix + name, value);
            public string GetString(string name) => _archive.GetString(_prefix + name);
            public int GetInt32(string name) => _archive.GetInt32(_prefix + name);
            public bool ItemExists(string name) => _archive.ItemExists(_prefix + name);
        }
    }

    public class GH_ComponentServer
    {
        private readonly Dictionary<Guid, Type> _types = new Dictionary<Guid, Type>();

        /// <summary>
        /// Only the script component is known here until LoadAssembly is called. The Grasshopper
        /// component server loads every installed plug-in and its built-in components at startup.
        /// </summary>
        public GH_ComponentServer() { Register(typeof(Special.CSharpScriptComponent)); }

        public List<GH_AssemblyInfo> AssemblyInfos { get; } = new List<GH_AssemblyInfo>();

        public void Register(Type type)
        {
            var obj = (IGH_DocumentObject)Activator.CreateInstance(type);
            _types[obj.ComponentGuid] = type;
        }

        public IGH_DocumentObject EmitObject(Guid id)
        {
            return _types.TryGetValue(id, out var type) ? (IGH_DocumentObject)Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// Loads a plug-in assembly as a .gha is loaded: each GH_AssemblyPriority's PriorityLoad is
        /// called first, then its components are registered and its assembly info is kept.
        /// </summary>
        public GH_LoadingInstruction LoadAssembly(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                if (((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad() == GH_LoadingInstruction.Abort)
                    return GH_LoadingInstruction.Abort;
            foreach (var t in types.Where(t => typeof(GH_Component).IsAssignableFrom(t))) Register(t);
            foreach (var t in types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)))
                AssemblyInfos.Add((GH_AssemblyInfo)Activator.CreateInstance(t));
            return GH_LoadingInstruction.Proceed;
        }
    }
}
