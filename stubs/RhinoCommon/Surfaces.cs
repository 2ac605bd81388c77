// Stand-in for RhinoCommon (McNeel's Rhino SDK, not served by NuGet): NURBS, sphere and cylinder
// surfaces and the brep of faces; trims are not modelled.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
	/// <summary>Control points, index u * CountV + v</summary>
	public class NurbsSurfacePointList
	{
		/// <summary>
		/// Surfaces are evaluated in managed code, and a brep holds its surfaces directly as its
		/// faces.
		/// </summary>
		internal ControlPoint[] Items;
		public int CountU { get; private set; }
		public int CountV { get; private set; }
		public NurbsSurfacePointList(int countU, int countV) { CountU = countU; CountV = countV; Items = new ControlPoint[countU * countV]; }
		public ControlPoint GetControlPoint(int u, int v) { return Items[u * CountV + v]; }
		public bool SetControlPoint(int u, int v, ControlPoint cp) { Items[u * CountV + v] = cp; return true; }
	}

	public class NurbsSurfaceKnotList : List<double> { }

	public class BrepFaceList : List<Surface>
	{
		/// <summary>Shrinks the faces' surfaces to their trims; trims are not modelled, so none shrinks</summary>
		public bool ShrinkFaces() { return true; }
	}
}

namespace Rhino.Geometry
{
	using Rhino.Geometry.Collections;

	public abstract class Surface : GeometryBase
	{
		public abstract Interval Domain(int direction);
		public abstract Point3d PointAt(double u, double v);
		public virtual bool IsSolid { get { return false; } }
		public virtual bool IsSphere() { Sphere s; return TryGetSphere(out s); }
		public virtual bool IsCylinder() { Cylinder c; return TryGetCylinder(out c); }
		public virtual bool TryGetSphere(out Sphere sphere) { sphere = new Sphere(); return false; }
		public virtual bool TryGetCylinder(out Cylinder cylinder) { cylinder = new Cylinder(); return false; }
		public virtual int HasNurbsForm() { return 0; }
		public virtual NurbsSurface ToNurbsSurface() { return null; }
		public Brep ToBrep() { return Brep.CreateFromSurface(this); }
		protected internal override IEnumerable<Point3d> SpanPoints()
		{
			Interval du = Domain(0), dv = Domain(1);
			for (int i = 0; i <= 16; i++)
				for (int j = 0; j <= 16; j++)
					yield return PointAt(du.ParameterAt(i / 16.0), dv.ParameterAt(j / 16.0));
		}
	}

	public class NurbsSurface : Surface
	{
		public int OrderU { get; private set; }
		public int OrderV { get; private set; }
		public NurbsSurfacePointList Points { get; private set; }
		public NurbsSurfaceKnotList KnotsU { get; private set; } = new NurbsSurfaceKnotList();
		public NurbsSurfaceKnotList KnotsV { get; private set; } = new NurbsSurfaceKnotList();
		/// <summary>
		/// Derived from the weights, whereas RhinoCommon reports the isRational flag given to
		/// Create; this stub ignores that flag along with dimension. Control points start with
		/// weight 0, so a new surface reads as rational until every weight is set to 1.
		/// </summary>
		public bool IsRational { get { return Points.Items.Any(p => p.Weight != 1.0); } }

		public static NurbsSurface Create(int dimension, bool isRational, int orderU, int orderV, int controlPointCountU, int controlPointCountV)
		{
			var s = new NurbsSurface { OrderU = orderU, OrderV = orderV, Points = new NurbsSurfacePointList(controlPointCountU, controlPointCountV) };
			s.KnotsU.AddRange(new double[controlPointCountU + orderU - 2]);
			s.KnotsV.AddRange(new double[controlPointCountV + orderV - 2]);
			return s;
		}

		public override Interval Domain(int direction)
		{
			return direction == 0 ? new Interval(KnotsU[OrderU - 2], KnotsU[Points.CountU - 1]) : new Interval(KnotsV[OrderV - 2], KnotsV[Points.CountV - 1]);
		}

		/// <summary>Evaluates each row in v, then the column of results in u</summary>
		public override Point3d PointAt(double u, double v)
		{
			var column = new List<double[]>();
			for (int i = 0; i < Points.CountU; i++)
			{
				var row = Enumerable.Range(0, Points.CountV).Select(j => Points.GetControlPoint(i, j))
					.Select(p => new[] { p.Location.X * p.Weight, p.Location.Y * p.Weight, p.Location.Z * p.Weight, p.Weight }).ToList();
				column.Add(Bspline.Evaluate(OrderV - 1, KnotsV, row, v));
			}
			var h = Bspline.Evaluate(OrderU - 1, KnotsU, column, u);
			return new Point3d(h[0] / h[3], h[1] / h[3], h[2] / h[3]);
		}

		public override int HasNurbsForm() { return 1; }
		public override NurbsSurface ToNurbsSurface() { return this; }
	}

	/// <summary>A surface of revolution: here a sphere or a cylinder</summary>
	public class RevSurface : Surface
	{
		private Sphere? sphere;
		private Cylinder? cylinder;
		public static RevSurface CreateFromSphere(Sphere sphere) { return new RevSurface { sphere = sphere }; }
		public static RevSurface CreateFromCylinder(Cylinder cylinder) { return new RevSurface { cylinder = cylinder }; }

		public override Interval Domain(int direction)
		{
			if (direction == 0) return new Interval(0, 2 * Math.PI);
			return sphere.HasValue ? new Interval(-Math.PI / 2, Math.PI / 2) : new Interval(cylinder.Value.Height1, cylinder.Value.Height2);
		}

		public override Point3d PointAt(double u, double v)
		{
			if (sphere.HasValue)
			{
				var s = sphere.Value;
				return s.Center + new Vector3d(Math.Cos(v) * Math.Cos(u), Math.Cos(v) * Math.Sin(u), Math.Sin(v)) * s.Radius;
			}
			return cylinder.Value.CircleAt(v).PointAt(u);
		}

		/// <summary>A whole sphere encloses a volume; a cylinder without caps does not</summary>
		public override bool IsSolid { get { return sphere.HasValue; } }
		public override bool TryGetSphere(out Sphere s) { s = sphere ?? new Sphere(); return sphere.HasValue; }
		public override bool TryGetCylinder(out Cylinder c) { c = cylinder ?? new Cylinder(); return cylinder.HasValue; }
	}

	public class Brep : GeometryBase
	{
		public BrepFaceList Faces { get; } = new BrepFaceList();
		/// <summary>
		/// The same list as Faces here, and DuplicateBrep shares the surface objects. RhinoCommon
		/// keeps separate face and surface lists and makes a deep copy.
		/// </summary>
		public BrepFaceList Surfaces { get { return Faces; } }
		public bool IsSurface { get { return Faces.Count == 1; } }
		public static Brep CreateFromSurface(Surface surface) { var b = new Brep(); b.Faces.Add(surface); return b; }
		public Brep DuplicateBrep() { var b = new Brep(); b.Faces.AddRange(Faces); return b; }
		protected internal override IEnumerable<Point3d> SpanPoints() { return Faces.SelectMany(f => f.SpanPoints()); }
	}
}
