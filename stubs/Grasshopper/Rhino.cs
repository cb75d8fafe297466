// Stand-in for Rhino and Grasshopper (RhinoCommon part): only the members the plug-in calls.
using System;
using System.Windows.Forms;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>
        /// Fixed at 8.0 here, whereas Rhino reports the version of the program that is running.
        /// </summary>
        public static Version ExeVersion => new Version(8, 0);

        /// <summary>Runs on the editor's thread where one runs, else at once on the calling thread.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            Control editor = Grasshopper.Instances.DocumentEditor;
            if (editor != null && editor.IsHandleCreated && !editor.IsDisposed && editor.InvokeRequired)
                editor.BeginInvoke(method, args);
            else
                method.DynamicInvoke(args);
        }
    }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;
        /// <summary>
        /// Keeps both axes exactly as given and sets ZAxis to their plain cross product, unlike
        /// RhinoCommon's constructor, which unitizes the x axis and makes the y axis unit length
        /// and perpendicular to it.
        /// </summary>
        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin; XAxis = xAxis; YAxis = yAxis;
            ZAxis = new Vector3d(xAxis.Y * yAxis.Z - xAxis.Z * yAxis.Y, xAxis.Z * yAxis.X - xAxis.X * yAxis.Z, xAxis.X * yAxis.Y - xAxis.Y * yAxis.X);
        }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldYZ => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);
    }

    public struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
    }

    public struct Circle
    {
        public Plane Plane;
        public double Radius;
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
    }

    public struct Arc
    {
        public Circle Circle;
        public double Angle;
        public Arc(Circle circle, double angle) { Circle = circle; Angle = angle; }
    }

    public struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    }
}
