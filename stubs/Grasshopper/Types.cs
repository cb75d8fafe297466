// Stand-in for Grasshopper's data types (goo), data paths and parameter classes: what the
// plug-in creates by name or wraps its values in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object ScriptVariable();
    }

    /// <summary>
    /// A derived type here needs nothing beyond a constructor, unlike Grasshopper's
    /// GH_Goo&lt;T&gt;, which leaves validity, type name, description and duplication abstract for
    /// each type to supply.
    /// </summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T Value { get; set; }
        protected GH_Goo(T value) { Value = value; }
        public object ScriptVariable() => Value;
        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class GH_Integer : GH_Goo<int> { public GH_Integer(int v) : base(v) { } }
    public class GH_Number : GH_Goo<double> { public GH_Number(double v) : base(v) { } }
    public class GH_Boolean : GH_Goo<bool> { public GH_Boolean(bool v) : base(v) { } }
    public class GH_String : GH_Goo<string> { public GH_String(string v) : base(v) { } }
    public class GH_Point : GH_Goo<Point3d> { public GH_Point(Point3d v) : base(v) { } }
    public class GH_Vector : GH_Goo<Vector3d> { public GH_Vector(Vector3d v) : base(v) { } }
    public class GH_Plane : GH_Goo<Plane> { public GH_Plane(Plane v) : base(v) { } }
    public class GH_Line : GH_Goo<Line> { public GH_Line(Line v) : base(v) { } }
    public class GH_Circle : GH_Goo<Circle> { public GH_Circle(Circle v) : base(v) { } }
    public class GH_Arc : GH_Goo<Arc> { public GH_Arc(Arc v) : base(v) { } }
    public class GH_Interval : GH_Goo<Interval> { public GH_Interval(Interval v) : base(v) { } }
    public class GH_Colour : GH_Goo<Color> { public GH_Colour(Color v) : base(v) { } }
    public class GH_ObjectWrapper : GH_Goo<object> { public GH_ObjectWrapper(object v) : base(v) { } }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        public int[] Indices { get; }
        public GH_Path(params int[] indices) { Indices = indices; }
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    /// <summary>One flat list of items; every path maps onto it.</summary>
    public class GH_Structure<T> : IEnumerable<T> where T : IGH_Goo
    {
        private readonly List<T> _items = new List<T>();
        public void Clear() => _items.Clear();
        public void Append(T item) => _items.Add(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Grasshopper.Kernel.Parameters.Hints
{
    public class GH_TypeHint
    {
        public string Name { get; }
        public GH_TypeHint(string name) { Name = name; }
    }

    /// <summary>Knows the hint names the plug-in asks for, in any letter case.</summary>
    public static class GH_TypeHintServer
    {
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "object", "bool", "int", "double", "string", "Guid", "DateTime", "Color", "Point3d", "Vector3d", "Plane", "Line",
            "Circle", "Arc", "Interval", "Interval2D", "Curve", "Surface", "Brep", "Mesh", "Rectangle3d", "Box", "Transform", "GeometryBase",
        };

        public static GH_TypeHint FindHintByName(string name) => name != null && Known.Contains(name) ? new GH_TypeHint(name) : null;
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_GenericObject : GH_PersistentParam<IGH_Goo> { public Param_GenericObject() : base("Generic Data") { } }

    public class Param_ScriptVariable : GH_PersistentParam<IGH_Goo>
    {
        public Param_ScriptVariable() : base("Generic Data") { }
        public GH_TypeHint TypeHint { get; set; }
    }

    public class Param_Number : GH_PersistentParam<GH_Number> { public Param_Number() : base("Number") { } }
    public class Param_Integer : GH_PersistentParam<GH_Integer> { public Param_Integer() : base("Integer") { } }
    public class Param_Boolean : GH_PersistentParam<GH_Boolean> { public Param_Boolean() : base("Boolean") { } }
    public class Param_String : GH_PersistentParam<GH_String> { public Param_String() : base("Text") { } }
    public class Param_Point : GH_PersistentParam<GH_Point> { public Param_Point() : base("Point") { } }
    public class Param_Vector : GH_PersistentParam<GH_Vector> { public Param_Vector() : base("Vector") { } }
    public class Param_Plane : GH_PersistentParam<GH_Plane> { public Param_Plane() : base("Plane") { } }
    public class Param_Line : GH_PersistentParam<GH_Line> { public Param_Line() : base("Line") { } }
    public class Param_Circle : GH_PersistentParam<GH_Circle> { public Param_Circle() : base("Circle") { } }
    public class Param_Arc : GH_PersistentParam<GH_Arc> { public Param_Arc() : base("Arc") { } }
    public class Param_Interval : GH_PersistentParam<GH_Interval> { public Param_Interval() : base("Domain") { } }
    public class Param_Colour : GH_PersistentParam<GH_Colour> { public Param_Colour() : base("Colour") { } }
    public class Param_Curve : GH_PersistentParam<IGH_Goo> { public Param_Curve() : base("Curve") { } }
    public class Param_Surface : GH_PersistentParam<IGH_Goo> { public Param_Surface() : base("Surface") { } }
    public class Param_Brep : GH_PersistentParam<IGH_Goo> { public Param_Brep() : base("Brep") { } }
    public class Param_Mesh : GH_PersistentParam<IGH_Goo> { public Param_Mesh() : base("Mesh") { } }
    public class Param_Rectangle : GH_PersistentParam<IGH_Goo> { public Param_Rectangle() : base("Rectangle") { } }
    public class Param_Box : GH_PersistentParam<IGH_Goo> { public Param_Box() : base("Box") { } }
    public class Param_Transform : GH_PersistentParam<IGH_Goo> { public Param_Transform() : base("Transform") { } }
    public class Param_Geometry : GH_PersistentParam<IGH_Goo> { public Param_Geometry() : base("Geometry") { } }
    public class Param_SubD : GH_PersistentParam<IGH_Goo> { public Param_SubD() : base("SubD") { } }
    public class Param_Extrusion : GH_PersistentParam<IGH_Goo> { public Param_Extrusion() : base("Extrusion") { } }
    public class Param_Interval2D : GH_PersistentParam<IGH_Goo> { public Param_Interval2D() : base("Domain²") { } }
    public class Param_Guid : GH_PersistentParam<IGH_Goo> { public Param_Guid() : base("Guid") { } }
    public class Param_Time : GH_PersistentParam<IGH_Goo> { public Param_Time() : base("Time") { } }
    public class Param_FilePath : GH_PersistentParam<GH_String> { public Param_FilePath() : base("File Path") { } }
}
