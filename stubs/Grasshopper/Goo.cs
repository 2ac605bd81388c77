// Stand-in for Grasshopper (McNeel's visual programming add-on of Rhino, not served by NuGet):
// the goo types that wrap values and geometry, and the component interfaces that ElviDexMaterial's
// obsolete constructor reads.
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
	public interface IGH_Goo
	{
		bool IsValid { get; }
	}

	public interface IGH_GeometricGoo : IGH_Goo
	{
		BoundingBox GetBoundingBox(Transform xform);
	}

	public abstract class GH_Goo<T> : IGH_Goo
	{
		public T Value { get; set; }
		protected GH_Goo(T value) { Value = value; }
		public virtual bool IsValid { get { return Value != null; } }
	}

	/// <summary>Goo that wraps geometry; its bounding box is the geometry's</summary>
	public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
	{
		protected GH_GeometricGoo(T value) : base(value) { }
		protected abstract GeometryBase Geometry { get; }
		public BoundingBox GetBoundingBox(Transform xform) { return Geometry.GetBoundingBox(xform); }
	}

	public class GH_Mesh : GH_GeometricGoo<Mesh>
	{
		public GH_Mesh(Mesh mesh) : base(mesh) { }
		protected override GeometryBase Geometry { get { return Value; } }
	}

	public class GH_Point : GH_GeometricGoo<Point3d>
	{
		public GH_Point(Point3d point) : base(point) { }
		protected override GeometryBase Geometry { get { return new Rhino.Geometry.Point(Value); } }
	}

	public class GH_Box : GH_GeometricGoo<Box>
	{
		public GH_Box(Box box) : base(box) { }
		protected override GeometryBase Geometry { get { return Mesh(); } }
		/// <summary>
		/// Meshes the world-axis bounding box of the value, so a rotated box gives a larger,
		/// axis-aligned mesh and bounding box; Grasshopper's GH_Box bounds the oriented box itself.
		/// </summary>
		public Mesh Mesh() { return Rhino.Geometry.Mesh.CreateFromBox(Value.BoundingBox); }
	}

	public class GH_Arc : GH_GeometricGoo<Arc>
	{
		public GH_Arc(Arc arc) : base(arc) { }
		protected override GeometryBase Geometry { get { return new ArcCurve(Value); } }
	}

	public class GH_Circle : GH_GeometricGoo<Circle>
	{
		public GH_Circle(Circle circle) : base(circle) { }
		protected override GeometryBase Geometry { get { return new ArcCurve(Value); } }
	}

	public class GH_Line : GH_GeometricGoo<Line>
	{
		public GH_Line(Line line) : base(line) { }
		protected override GeometryBase Geometry { get { return new LineCurve(Value); } }
	}

	public class GH_Rectangle : GH_GeometricGoo<Rectangle3d>
	{
		public GH_Rectangle(Rectangle3d rectangle) : base(rectangle) { }
		protected override GeometryBase Geometry { get { return new PolylineCurve(Value.ToPolyline()); } }
	}

	public class GH_Curve : GH_GeometricGoo<Curve>
	{
		public GH_Curve(Curve curve) : base(curve) { }
		protected override GeometryBase Geometry { get { return Value; } }
	}

	public class GH_Brep : GH_GeometricGoo<Brep>
	{
		public GH_Brep(Brep brep) : base(brep) { }
		protected override GeometryBase Geometry { get { return Value; } }
	}

	/// <summary>A surface, held as a brep of one face</summary>
	public class GH_Surface : GH_GeometricGoo<Brep>
	{
		public GH_Surface(Brep brep) : base(brep) { }
		protected override GeometryBase Geometry { get { return Value; } }
	}

	public class GH_Integer : GH_Goo<int> { public GH_Integer(int value) : base(value) { } }
	public class GH_Number : GH_Goo<double> { public GH_Number(double value) : base(value) { } }
	public class GH_String : GH_Goo<string> { public GH_String(string value) : base(value) { } }
	public class GH_Boolean : GH_Goo<bool> { public GH_Boolean(bool value) : base(value) { } }
	public class GH_Colour : GH_Goo<Color> { public GH_Colour(Color value) : base(value) { } }
	public class GH_Material : GH_Goo<DisplayMaterial> { public GH_Material(DisplayMaterial value) : base(value) { } }
}

namespace Grasshopper.Kernel.Data
{
	using Grasshopper.Kernel.Types;

	public interface IGH_Structure
	{
		int DataCount { get; }
		IEnumerable<IGH_Goo> AllData(bool skipNulls);
	}
}

namespace Grasshopper.Kernel
{
	using Grasshopper.Kernel.Data;

	public interface IGH_Param
	{
		string Name { get; }
		IGH_Structure VolatileData { get; }
	}

	public class GH_ComponentParamServer
	{
		public List<IGH_Param> Input { get; } = new List<IGH_Param>();
	}

	public interface IGH_Component
	{
		GH_ComponentParamServer Params { get; }
	}
}
