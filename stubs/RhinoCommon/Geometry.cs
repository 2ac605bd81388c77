// Stand-in for RhinoCommon (McNeel's Rhino SDK, not served by NuGet): points, vectors, planes,
// transforms, bounding boxes and the plain geometric primitives that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
	/// <summary>
	/// Value types and small geometry classes computed directly in managed code; a geometry's
	/// bounding box comes from transforming the points its class yields from SpanPoints. The notes
	/// below mark where this behaves unlike RhinoCommon.
	/// </summary>
	public static class RhinoMath
	{
		public const double UnsetValue = -1.23432101234321e+308;
		public const double ZeroTolerance = 1.0e-12;
		public static double ToRadians(double degrees) { return degrees * Math.PI / 180.0; }
	}
}

namespace Rhino.Geometry
{
	public struct Point3d : IEquatable<Point3d>
	{
		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
		public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
		public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
		public static Point3d Unset { get { return new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue); } }
		public static Point3d Origin { get { return new Point3d(0, 0, 0); } }
		public double DistanceTo(Point3d o) { return (this - o).Length; }
		public static Point3d operator +(Point3d p, Vector3d v) { return new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z); }
		public static Vector3d operator -(Point3d p, Point3d q) { return new Vector3d(p.X - q.X, p.Y - q.Y, p.Z - q.Z); }
		public static bool operator ==(Point3d a, Point3d b) { return a.Equals(b); }
		public static bool operator !=(Point3d a, Point3d b) { return !a.Equals(b); }
		public bool Equals(Point3d o) { return X == o.X && Y == o.Y && Z == o.Z; }
		public override bool Equals(object o) { return o is Point3d p && Equals(p); }
		public override int GetHashCode() { return HashCode.Combine(X, Y, Z); }
	}

	public struct Point3f
	{
		public float X { get; set; }
		public float Y { get; set; }
		public float Z { get; set; }
		public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
	}

	public struct Point2f
	{
		public float X { get; set; }
		public float Y { get; set; }
		public Point2f(float x, float y) { X = x; Y = y; }
		public Point2f(double x, double y) : this((float)x, (float)y) { }
	}

	public struct Vector3d
	{
		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
		public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
		public static Vector3d XAxis { get { return new Vector3d(1, 0, 0); } }
		public static Vector3d YAxis { get { return new Vector3d(0, 1, 0); } }
		public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }
		public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
		public bool Unitize()
		{
			double l = Length;
			if (l <= RhinoMath.ZeroTolerance)
				return false;
			X /= l; Y /= l; Z /= l;
			return true;
		}
		public static Vector3d CrossProduct(Vector3d a, Vector3d b) { return new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
		public static Vector3d operator *(Vector3d v, double s) { return new Vector3d(v.X * s, v.Y * s, v.Z * s); }
		public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
	}

	public struct Vector3f
	{
		public float X { get; set; }
		public float Y { get; set; }
		public float Z { get; set; }
		public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
		public bool EpsilonEquals(Vector3f o, float epsilon) { return Math.Abs(X - o.X) <= epsilon && Math.Abs(Y - o.Y) <= epsilon && Math.Abs(Z - o.Z) <= epsilon; }
	}

	public struct Interval
	{
		public double T0 { get; set; }
		public double T1 { get; set; }
		public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
		public double ParameterAt(double normalized) { return T0 + (T1 - T0) * normalized; }
	}

	public struct Plane
	{
		public Point3d Origin { get; set; }
		public Vector3d XAxis { get; set; }
		public Vector3d YAxis { get; set; }
		public Vector3d ZAxis { get { return Vector3d.CrossProduct(XAxis, YAxis); } }
		/// <summary>
		/// Only unitizes the two axes, unlike RhinoCommon, which also makes the Y axis
		/// perpendicular to the X axis. Here non-perpendicular inputs stay skewed, and ZAxis, a
		/// cross product computed on each read, then comes out shorter than one.
		/// </summary>
		public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; xAxis.Unitize(); yAxis.Unitize(); XAxis = xAxis; YAxis = yAxis; }
		public static Plane WorldXY { get { return new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis); } }
		public Point3d PointAt(double u, double v) { return Origin + XAxis * u + YAxis * v; }
	}

	/// <summary>4x4 matrix, row by row; equal by value, so it can be a dictionary key</summary>
	public struct Transform : IEquatable<Transform>
	{
		/// <summary>
		/// The entries live behind an array reference. Once that array exists, a copy of a
		/// Transform shares it, so setting an entry through one copy changes the other.
		/// RhinoCommon's Transform keeps its sixteen entries as value fields. A default Transform
		/// is all zeros here, as it is in RhinoCommon.
		/// </summary>
		private double[] m;
		private double[] M { get { return m ?? (m = new double[16]); } }
		public double this[int row, int column] { get { return M[row * 4 + column]; } set { M[row * 4 + column] = value; } }
		public static Transform Identity
		{
			get { var t = new Transform(); t[0, 0] = t[1, 1] = t[2, 2] = t[3, 3] = 1; return t; }
		}
		public static Transform Translation(double dx, double dy, double dz)
		{
			var t = Identity; t[0, 3] = dx; t[1, 3] = dy; t[2, 3] = dz; return t;
		}
		public float[] ToFloatArray(bool rowDominant)
		{
			var a = new float[16];
			for (int r = 0; r < 4; r++)
				for (int c = 0; c < 4; c++)
					a[rowDominant ? r * 4 + c : c * 4 + r] = (float)this[r, c];
			return a;
		}
		public static Point3d operator *(Transform t, Point3d p)
		{
			double w = t[3, 0] * p.X + t[3, 1] * p.Y + t[3, 2] * p.Z + t[3, 3];
			if (w == 0) w = 1;
			return new Point3d((t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3]) / w,
				(t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3]) / w,
				(t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3]) / w);
		}
		public bool Equals(Transform o) { return M.SequenceEqual(o.M); }
		public override bool Equals(object o) { return o is Transform t && Equals(t); }
		public override int GetHashCode() { var h = new HashCode(); foreach (var d in M) h.Add(d); return h.ToHashCode(); }
	}

	public struct BoundingBox
	{
		public Point3d Min { get; set; }
		public Point3d Max { get; set; }
		public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
		public BoundingBox(IEnumerable<Point3d> points)
		{
			Min = Max = Point3d.Unset;
			foreach (var p in points)
				Union(new BoundingBox(p, p));
		}
		public static BoundingBox Unset { get { return new BoundingBox(Point3d.Unset, Point3d.Unset); } }
		/// <summary>
		/// Only checks that neither corner is Unset, while RhinoCommon's IsValid also requires Min
		/// not to exceed Max on each axis.
		/// </summary>
		public bool IsValid { get { return Min != Point3d.Unset && Max != Point3d.Unset; } }
		/// <summary>
		/// Corner i takes Max for X, Y and Z where bits 0, 1 and 2 of i are set; for example,
		/// corner 6 is (Min.X, Max.Y, Max.Z). RhinoCommon instead lists the bottom four corners
		/// counter-clockwise, then the top four.
		/// </summary>
		public Point3d[] GetCorners()
		{
			var c = new Point3d[8];
			for (int i = 0; i < 8; i++)
				c[i] = new Point3d((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
			return c;
		}
		public void Union(BoundingBox other)
		{
			if (!other.IsValid)
				return;
			if (!IsValid) { this = other; return; }
			Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
			Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
		}
	}

	public struct Line
	{
		public Point3d From { get; set; }
		public Point3d To { get; set; }
		public Line(Point3d from, Point3d to) { From = from; To = to; }
	}

	public class Polyline : List<Point3d>
	{
		public Polyline() { }
		public Polyline(int capacity) : base(capacity) { }
		public Polyline(IEnumerable<Point3d> points) : base(points) { }
	}

	public struct Rectangle3d
	{
		public Plane Plane { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public Rectangle3d(Plane plane, double width, double height) { Plane = plane; Width = width; Height = height; }
		public Polyline ToPolyline()
		{
			var p = Plane;
			return new Polyline { p.PointAt(0, 0), p.PointAt(Width, 0), p.PointAt(Width, Height), p.PointAt(0, Height), p.PointAt(0, 0) };
		}
	}

	public struct Box
	{
		public BoundingBox BoundingBox { get; set; }
		public Box(BoundingBox box) { BoundingBox = box; }
	}

	public struct Circle
	{
		public Plane Plane { get; set; }
		public double Radius { get; set; }
		public Point3d Center { get { return Plane.Origin; } }
		public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
		public Point3d PointAt(double t) { return Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t)); }
	}

	public struct Arc
	{
		public Plane Plane { get; set; }
		public double Radius { get; set; }
		public double StartAngle { get; set; }
		public double EndAngle { get; set; }
		public Point3d Center { get { return Plane.Origin; } }
		public double Angle { get { return EndAngle - StartAngle; } }
		public bool IsCircle { get { return Math.Abs(Angle - 2 * Math.PI) < 1e-9; } }
		public Arc(Plane plane, double radius, double startAngle, double endAngle) { Plane = plane; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
		public Point3d PointAt(double t) { return new Circle(Plane, Radius).PointAt(t); }
	}

	public struct Sphere
	{
		public Point3d Center { get; set; }
		public double Radius { get; set; }
		public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
	}

	/// <summary>Cylinder along its base circle's plane normal, from Height1 to Height2</summary>
	public struct Cylinder
	{
		public Circle BasePlaneCircle { get; set; }
		public double Height1 { get; set; }
		public double Height2 { get; set; }
		public Point3d Center { get { return BasePlaneCircle.Center; } }
		public Vector3d Axis { get { return BasePlaneCircle.Plane.ZAxis; } }
		public Cylinder(Circle baseCircle, double height) { BasePlaneCircle = baseCircle; Height1 = 0; Height2 = height; }
		public Circle CircleAt(double t)
		{
			var p = BasePlaneCircle.Plane;
			return new Circle(new Plane(p.Origin + Axis * t, p.XAxis, p.YAxis), BasePlaneCircle.Radius);
		}
	}

	public struct ControlPoint
	{
		public Point3d Location { get; set; }
		public double Weight { get; set; }
		public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
	}

	public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }

	[Flags]
	public enum CurveSimplifyOptions { None = 0, SplitAtFullyMultipleKnots = 1, RebuildLines = 2, RebuildArcs = 4, RebuildRationals = 8, AdjustG1 = 16, Merge = 32, All = 63 }

	/// <summary>Base of the geometry that a document object holds</summary>
	public abstract class GeometryBase
	{
		/// <summary>Points that span the geometry, for its bounding box</summary>
		protected internal abstract IEnumerable<Point3d> SpanPoints();
		public BoundingBox GetBoundingBox(Transform xform) { return new BoundingBox(SpanPoints().Select(p => xform * p)); }
	}

	public class Point : GeometryBase
	{
		public Point3d Location { get; set; }
		public Point(Point3d location) { Location = location; }
		protected internal override IEnumerable<Point3d> SpanPoints() { yield return Location; }
	}

	public struct PointCloudItem
	{
		public Point3d Location { get; set; }
	}

	public class PointCloud : GeometryBase, IEnumerable<PointCloudItem>
	{
		private readonly List<Point3d> points = new List<Point3d>();
		public PointCloud() { }
		public PointCloud(IEnumerable<Point3d> pts) { points.AddRange(pts); }
		public int Count { get { return points.Count; } }
		public void Add(Point3d p) { points.Add(p); }
		public void AddRange(IEnumerable<Point3d> pts) { points.AddRange(pts); }
		public Point3d[] GetPoints() { return points.ToArray(); }
		public IEnumerator<PointCloudItem> GetEnumerator() { return points.Select(p => new PointCloudItem { Location = p }).GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
		protected internal override IEnumerable<Point3d> SpanPoints() { return points; }
	}
}
