// Stand-in for RhinoCommon (McNeel's Rhino SDK, not served by NuGet): curves (line, polyline, arc,
// NURBS, polycurve) with their kind queries answered from what each curve is, and NURBS evaluation
// with Rhino's knot count (points + degree - 1).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
	public class NurbsCurvePointList : List<ControlPoint> { }

	/// <summary>Knots in Rhino's count: control points + degree - 1</summary>
	public class NurbsCurveKnotList : List<double>
	{
		internal NurbsCurve Owner;
		private int Degree { get { return Owner.Degree; } }
		public bool IsClampedStart { get { return this.Take(Degree).All(k => k == this[0]); } }
		public bool IsClampedEnd { get { return this.Skip(Count - Degree).All(k => k == this[Count - 1]); } }

		/// <summary>Clamps the end by knot insertion; the curve keeps its shape and point count</summary>
		public bool ClampEnd(CurveEnd end)
		{
			if ((end & CurveEnd.Start) != 0)
				Owner.ClampStart();
			if ((end & CurveEnd.End) != 0)
			{
				Owner.Reverse();
				Owner.ClampStart();
				Owner.Reverse();
			}
			return true;
		}
	}
}

namespace Rhino.Geometry
{
	using Rhino.Geometry.Collections;

	public abstract class Curve : GeometryBase
	{
		public abstract Interval Domain { get; }
		public abstract Point3d PointAt(double t);
		public Point3d PointAtStart { get { return PointAt(Domain.T0); } }
		public Point3d PointAtEnd { get { return PointAt(Domain.T1); } }

		protected internal override IEnumerable<Point3d> SpanPoints() { return Samples(64); }
		internal IEnumerable<Point3d> Samples(int n) { for (int i = 0; i <= n; i++) yield return PointAt(Domain.ParameterAt((double)i / n)); }
		/// <summary>
		/// Sums the chords between 257 sampled points, so curved spans come out slightly short;
		/// RhinoCommon's GetLength measures the curve itself to a tolerance.
		/// </summary>
		public double GetLength()
		{
			var pts = Samples(256).ToList();
			return pts.Zip(pts.Skip(1), (a, b) => a.DistanceTo(b)).Sum();
		}

		public virtual bool IsLinear() { return false; }
		public virtual bool IsPolyline() { return false; }
		public virtual bool IsArc() { return false; }
		public bool IsCircle() { Arc a; return TryGetArc(out a) && a.IsCircle; }
		public virtual bool TryGetPolyline(out Polyline polyline) { polyline = null; return false; }
		public virtual bool TryGetArc(out Arc arc) { arc = new Arc(); return false; }
		public bool TryGetCircle(out Circle circle)
		{
			Arc a;
			bool ok = TryGetArc(out a) && a.IsCircle;
			circle = ok ? new Circle(a.Plane, a.Radius) : new Circle();
			return ok;
		}
		public virtual int HasNurbsForm() { return 0; }
		public virtual NurbsCurve ToNurbsCurve() { return null; }
		public abstract Curve DuplicateCurve();

		/// <summary>Whether all the points lie on the line through the first and the last</summary>
		internal static bool AreCollinear(IList<Point3d> pts)
		{
			if (pts.Count < 2) return false;
			var d = pts[pts.Count - 1] - pts[0];
			if (d.Length < 1e-12) return false;
			return pts.All(p => Vector3d.CrossProduct(p - pts[0], d).Length <= 1e-9 * d.Length * Math.Max(1, (p - pts[0]).Length));
		}

		internal static NurbsCurve PolylineToNurbs(IList<Point3d> pts)
		{
			var nc = new NurbsCurve(1, pts.Count);
			for (int i = 0; i < pts.Count; i++)
			{
				nc.Points[i] = new ControlPoint(pts[i], 1);
				nc.Knots[i] = i;
			}
			return nc;
		}
	}

	public class LineCurve : Curve
	{
		public Line Line { get; set; }
		public LineCurve(Line line) { Line = line; }
		public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
		public override Interval Domain { get { return new Interval(0, 1); } }
		public override Point3d PointAt(double t) { return Line.From + (Line.To - Line.From) * t; }
		public override bool IsLinear() { return true; }
		public override bool IsPolyline() { return true; }
		public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline { Line.From, Line.To }; return true; }
		public override int HasNurbsForm() { return 1; }
		public override NurbsCurve ToNurbsCurve() { return PolylineToNurbs(new[] { Line.From, Line.To }); }
		public override Curve DuplicateCurve() { return new LineCurve(Line); }
	}

	public class PolylineCurve : Curve
	{
		private readonly Polyline points;
		public PolylineCurve(IEnumerable<Point3d> pts) { points = new Polyline(pts); }
		public override Interval Domain { get { return new Interval(0, points.Count - 1); } }
		public override Point3d PointAt(double t)
		{
			int i = Math.Min((int)Math.Floor(t), points.Count - 2);
			return points[i] + (points[i + 1] - points[i]) * (t - i);
		}
		public override bool IsLinear() { return AreCollinear(points); }
		public override bool IsPolyline() { return true; }
		public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(points); return true; }
		public override int HasNurbsForm() { return 1; }
		public override NurbsCurve ToNurbsCurve() { return PolylineToNurbs(points); }
		public override Curve DuplicateCurve() { return new PolylineCurve(points); }
	}

	/// <summary>An arc, or a circle when its angle is a full turn</summary>
	public class ArcCurve : Curve
	{
		public Arc Arc { get; set; }
		public ArcCurve(Arc arc) { Arc = arc; }
		public ArcCurve(Circle circle) : this(new Arc(circle.Plane, circle.Radius, 0, 2 * Math.PI)) { }
		public override Interval Domain { get { return new Interval(Arc.StartAngle, Arc.EndAngle); } }
		public override Point3d PointAt(double t) { return Arc.PointAt(t); }
		/// <summary>
		/// HasNurbsForm stays 0 and ToNurbsCurve stays null here, unlike RhinoCommon, whose
		/// ArcCurve converts to an exact rational NURBS curve.
		/// </summary>
		public override bool IsArc() { return true; }
		public override bool TryGetArc(out Arc arc) { arc = Arc; return true; }
		public override Curve DuplicateCurve() { return new ArcCurve(Arc); }
	}

	public class NurbsCurve : Curve
	{
		public int Degree { get; private set; }
		public NurbsCurvePointList Points { get; private set; } = new NurbsCurvePointList();
		public NurbsCurveKnotList Knots { get; private set; }
		public bool IsRational { get { return Points.Any(p => p.Weight != 1.0); } }

		public NurbsCurve(int degree, int pointCount)
		{
			Degree = degree;
			Knots = new NurbsCurveKnotList { Owner = this };
			for (int i = 0; i < pointCount; i++) Points.Add(new ControlPoint(Point3d.Origin, 1));
			for (int i = 0; i < pointCount + degree - 1; i++) Knots.Add(0);
		}

		public override Interval Domain { get { return new Interval(Knots[Degree - 1], Knots[Points.Count - 1]); } }

		/// <summary>de Boor's evaluation in homogeneous coordinates</summary>
		public override Point3d PointAt(double t)
		{
			var pts = Points.Select(p => new[] { p.Location.X * p.Weight, p.Location.Y * p.Weight, p.Location.Z * p.Weight, p.Weight }).ToList();
			var h = Bspline.Evaluate(Degree, Knots, pts, t);
			return new Point3d(h[0] / h[3], h[1] / h[3], h[2] / h[3]);
		}

		public override bool IsLinear() { return AreCollinear(Points.Select(p => p.Location).ToList()); }
		public override bool IsPolyline() { return Degree == 1; }
		public override bool TryGetPolyline(out Polyline polyline)
		{
			polyline = IsPolyline() ? new Polyline(Points.Select(p => p.Location)) : null;
			return polyline != null;
		}
		/// <summary>
		/// IsArc and TryGetArc keep Curve's false even for a rational curve shaped as an arc, and
		/// so IsCircle is false too; RhinoCommon's NurbsCurve recognises such arcs.
		/// </summary>
		public override int HasNurbsForm() { return 1; }
		public override NurbsCurve ToNurbsCurve() { return (NurbsCurve)DuplicateCurve(); }
		public override Curve DuplicateCurve()
		{
			var nc = new NurbsCurve(Degree, 0);
			nc.Points.AddRange(Points);
			nc.Knots.Clear();
			nc.Knots.AddRange(Knots);
			return nc;
		}

		internal void Reverse()
		{
			Points.Reverse();
			var k = Knots.Select(x => -x).Reverse().ToList();
			Knots.Clear();
			Knots.AddRange(k);
		}

		/// <summary>Inserts the domain start until its multiplicity is the degree, then drops the
		/// leading points and knots that no longer act on the domain</summary>
		internal void ClampStart()
		{
			double t0 = Domain.T0;
			while (Knots.Take(Degree).Any(k => k != t0))
			{
				var pts = Points.Select(p => new[] { p.Location.X * p.Weight, p.Location.Y * p.Weight, p.Location.Z * p.Weight, p.Weight }).ToList();
				var knots = Knots.ToList();
				Bspline.InsertKnot(Degree, knots, pts, t0);
				Points.Clear();
				Points.AddRange(pts.Select(h => new ControlPoint(new Point3d(h[0] / h[3], h[1] / h[3], h[2] / h[3]), h[3])));
				Knots.Clear();
				Knots.AddRange(knots);
				// the first point and knot fall out of the domain's reach
				Points.RemoveAt(0);
				Knots.RemoveAt(0);
			}
		}
	}

	/// <summary>B-spline algorithms on Rhino's knot vector (no superfluous end knots)</summary>
	internal static class Bspline
	{
		/// <summary>Span index s with knots[s] &lt;= t &lt; knots[s+1], kept within the domain</summary>
		internal static int Span(int degree, IList<double> knots, int pointCount, double t)
		{
			int s = degree - 1;
			while (s < pointCount - 2 && knots[s + 1] <= t)
				s++;
			return s;
		}

		internal static double[] Evaluate(int degree, IList<double> knots, IList<double[]> pts, double t)
		{
			int s = Span(degree, knots, pts.Count, t);
			// with Rhino's knots, span s uses points s-degree+1 .. s+1
			var d = Enumerable.Range(0, degree + 1).Select(j => (double[])pts[s - degree + 1 + j].Clone()).ToArray();
			for (int r = 1; r <= degree; r++)
				for (int j = degree; j >= r; j--)
				{
					int i = s - degree + 1 + j;
					double lo = knots[i - 1], hi = knots[i + degree - r];
					double a = hi == lo ? 0 : (t - lo) / (hi - lo);
					for (int c = 0; c < d[j].Length; c++)
						d[j][c] = (1 - a) * d[j - 1][c] + a * d[j][c];
				}
			return d[degree];
		}

		/// <summary>Boehm's knot insertion of t once</summary>
		internal static void InsertKnot(int degree, List<double> knots, List<double[]> pts, double t)
		{
			int s = Span(degree, knots, pts.Count, t);
			var np = new List<double[]>();
			for (int i = 0; i <= pts.Count; i++)
			{
				// new point i lies between old points i-1 and i, over the knots i-1 .. i+degree-1
				if (i <= s - degree + 1) np.Add(pts[i]);
				else if (i > s + 1) np.Add(pts[i - 1]);
				else
				{
					double lo = knots[i - 1], hi = knots[i + degree - 1];
					double a = hi == lo ? 0 : (t - lo) / (hi - lo);
					np.Add(pts[i].Zip(pts[i - 1], (p, q) => a * p + (1 - a) * q).ToArray());
				}
			}
			knots.Insert(s + 1, t);
			pts.Clear();
			pts.AddRange(np);
		}
	}

	public class PolyCurve : Curve
	{
		private readonly List<Curve> segments = new List<Curve>();
		public PolyCurve() { }
		public PolyCurve(IEnumerable<Curve> curves) { segments.AddRange(curves); }
		public override Interval Domain { get { return new Interval(0, segments.Count); } }
		public override Point3d PointAt(double t)
		{
			int i = Math.Min((int)Math.Floor(t), segments.Count - 1);
			var d = segments[i].Domain;
			return segments[i].PointAt(d.ParameterAt(t - i));
		}
		public bool IsNested { get { return segments.Any(s => s is PolyCurve); } }
		public bool RemoveNesting()
		{
			var flat = Flatten().ToList();
			segments.Clear();
			segments.AddRange(flat);
			return true;
		}
		public Curve[] Explode() { return segments.Select(s => s.DuplicateCurve()).ToArray(); }
		private IEnumerable<Curve> Flatten()
		{
			return segments.SelectMany(s => s is PolyCurve pc ? pc.Flatten() : new[] { s });
		}

		/// <summary>Flattens the nesting and joins neighbouring linear segments that lie on one line;
		/// one segment left is returned as such</summary>
		public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
		{
			// The options and both tolerances are ignored here, and only collinear line segments
			// are merged, with a fixed relative tolerance; RhinoCommon's Simplify applies the
			// given tolerances and also merges arcs.
			var result = new List<Curve>();
			foreach (var s in Flatten())
			{
				var last = result.LastOrDefault();
				if (last != null && last.IsLinear() && s.IsLinear() && AreCollinear(new[] { last.PointAtStart, last.PointAtEnd, s.PointAtEnd }))
					result[result.Count - 1] = new LineCurve(last.PointAtStart, s.PointAtEnd);
				else
					result.Add(s.DuplicateCurve());
			}
			if (result.Count == 0)
				return null;
			return result.Count == 1 ? result[0] : new PolyCurve(result);
		}
		public override bool IsLinear() { return segments.All(s => s.IsLinear()) && AreCollinear(Samples(8 * segments.Count).ToList()); }
		/// <summary>
		/// HasNurbsForm stays 0, ToNurbsCurve null and TryGetPolyline false here even when every
		/// segment is a line, unlike RhinoCommon's PolyCurve, which converts to NURBS and reports
		/// polylines.
		/// </summary>
		public override Curve DuplicateCurve() { return new PolyCurve(segments.Select(s => s.DuplicateCurve())); }
	}
}
