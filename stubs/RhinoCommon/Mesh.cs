// Stand-in for RhinoCommon (McNeel's Rhino SDK, not served by NuGet): the mesh, its lists,
// normals, joins, disjoint pieces, a vertex-clustering Reduce and the meshing of breps.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry.Collections
{
	/// <summary>A list of one kind of per-vertex or per-face data</summary>
	public class MeshItemList<T> : IEnumerable<T>
	{
		/// <summary>
		/// Mesh data is kept in plain lists. Decimation, splitting and brep meshing use simple grid
		/// and clustering methods rather than RhinoCommon's own algorithms. Append and Reduce
		/// extend or replace each list's Items directly.
		/// </summary>
		internal List<T> Items = new List<T>();
		public int Count { get { return Items.Count; } }
		public T this[int index] { get { return Items[index]; } set { Items[index] = value; } }
		public void Clear() { Items.Clear(); }
		public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public class MeshVertexList : MeshItemList<Point3f>
	{
		public int Add(double x, double y, double z) { Items.Add(new Point3f((float)x, (float)y, (float)z)); return Count - 1; }
		public int Add(Point3d p) { return Add(p.X, p.Y, p.Z); }
		public float[] ToFloatArray() { return Items.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray(); }
	}

	public class MeshVertexNormalList : MeshItemList<Vector3f>
	{
		internal Mesh Owner;
		public int Add(Vector3d v) { Items.Add(new Vector3f((float)v.X, (float)v.Y, (float)v.Z)); return Count - 1; }

		/// <summary>Each vertex normal is the area-weighted sum of its faces' normals, unitized</summary>
		public bool ComputeNormals()
		{
			var sums = new Vector3d[Owner.Vertices.Count];
			var tris = Owner.Faces.ToIntArray(true);
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				var a = new Point3d(Owner.Vertices[tris[i]]);
				var n = Vector3d.CrossProduct(new Point3d(Owner.Vertices[tris[i + 1]]) - a, new Point3d(Owner.Vertices[tris[i + 2]]) - a);
				for (int k = 0; k < 3; k++)
					sums[tris[i + k]] = sums[tris[i + k]] + n;
			}
			Items.Clear();
			foreach (var s in sums)
			{
				var n = s;
				if (!n.Unitize())
					n = Vector3d.ZAxis;
				Add(n);
			}
			return true;
		}
	}

	public class MeshTextureCoordinateList : MeshItemList<Point2f>
	{
		public int Add(double u, double v) { Items.Add(new Point2f(u, v)); return Count - 1; }

		/// <summary>Sets the coordinate at index, or appends it when index equals the count</summary>
		public bool SetTextureCoordinate(int index, Point2f tc)
		{
			if (index == Count) { Items.Add(tc); return true; }
			if (index < 0 || index > Count) return false;
			Items[index] = tc;
			return true;
		}
	}

	public class MeshVertexColorList : MeshItemList<Color>
	{
		public int Add(Color c) { Items.Add(c); return Count - 1; }
	}

	public class MeshFaceList : MeshItemList<MeshFace>
	{
		public int AddFace(int a, int b, int c) { Items.Add(new MeshFace(a, b, c)); return Count - 1; }
		public int AddFace(int a, int b, int c, int d) { Items.Add(new MeshFace(a, b, c, d)); return Count - 1; }
		public int AddFace(MeshFace f) { Items.Add(f); return Count - 1; }
		public int QuadCount { get { return Items.Count(f => f.IsQuad); } }

		/// <summary>The face indices; with asTriangles, quads are split into two triangles</summary>
		public int[] ToIntArray(bool asTriangles)
		{
			var r = new List<int>();
			foreach (var f in Items)
			{
				r.AddRange(new[] { f.A, f.B, f.C });
				if (f.IsQuad)
				{
					if (asTriangles) r.AddRange(new[] { f.A, f.C, f.D });
					else r.Add(f.D);
				}
				else if (!asTriangles)
					r.Add(f.C);
			}
			return r.ToArray();
		}
	}
}

namespace Rhino.Geometry
{
	using Rhino.Geometry.Collections;

	public struct MeshFace
	{
		public int A { get; set; }
		public int B { get; set; }
		public int C { get; set; }
		public int D { get; set; }
		public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
		public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
		public bool IsQuad { get { return C != D; } }
		internal int[] Indices { get { return IsQuad ? new[] { A, B, C, D } : new[] { A, B, C }; } }
	}

	public class MeshingParameters
	{
		/// <summary>Segments a face's surface is sampled with in each direction</summary>
		public int GridMinCount { get; set; }
		public static MeshingParameters Coarse { get { return new MeshingParameters { GridMinCount = 8 }; } }
		public static MeshingParameters Default { get { return new MeshingParameters { GridMinCount = 16 }; } }
	}

	public class Mesh : GeometryBase
	{
		public MeshVertexList Vertices { get; } = new MeshVertexList();
		public MeshVertexNormalList Normals { get; }
		public MeshTextureCoordinateList TextureCoordinates { get; } = new MeshTextureCoordinateList();
		public MeshVertexColorList VertexColors { get; } = new MeshVertexColorList();
		public MeshFaceList Faces { get; } = new MeshFaceList();

		public Mesh() { Normals = new MeshVertexNormalList { Owner = this }; }

		protected internal override IEnumerable<Point3d> SpanPoints() { return Vertices.Select(v => new Point3d(v)); }

		public Mesh DuplicateMesh()
		{
			var m = new Mesh();
			m.Append(this);
			return m;
		}

		/// <summary>Appends the other mesh; per-vertex data stays where both meshes have it</summary>
		public void Append(Mesh other)
		{
			int n = Vertices.Count, on = other.Vertices.Count;
			bool empty = n == 0 && Faces.Count == 0;
			AppendItems(Normals, other.Normals, n, on, empty);
			AppendItems(TextureCoordinates, other.TextureCoordinates, n, on, empty);
			AppendItems(VertexColors, other.VertexColors, n, on, empty);
			Vertices.Items.AddRange(other.Vertices);
			foreach (var f in other.Faces)
				Faces.AddFace(new MeshFace(f.A + n, f.B + n, f.C + n, f.D + n));
		}

		private static void AppendItems<T>(MeshItemList<T> to, MeshItemList<T> from, int n, int on, bool empty)
		{
			if (empty || (to.Count == n && from.Count == on))
				to.Items.AddRange(from);
			else
				to.Clear();
		}

		/// <summary>The mesh made of the given vertices (old indices) and faces (old indices)</summary>
		private Mesh SubMesh(IList<int> vertexIndices, IEnumerable<MeshFace> faces)
		{
			var m = new Mesh();
			var map = new Dictionary<int, int>();
			foreach (var vi in vertexIndices)
			{
				map[vi] = m.Vertices.Count;
				m.Vertices.Items.Add(Vertices[vi]);
				if (Normals.Count == Vertices.Count) m.Normals.Items.Add(Normals[vi]);
				if (TextureCoordinates.Count == Vertices.Count) m.TextureCoordinates.Items.Add(TextureCoordinates[vi]);
				if (VertexColors.Count == Vertices.Count) m.VertexColors.Items.Add(VertexColors[vi]);
			}
			foreach (var f in faces)
				m.Faces.AddFace(new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]));
			return m;
		}

		/// <summary>The pieces whose faces share no vertex with another piece</summary>
		public Mesh[] SplitDisjointPieces()
		{
			var parent = Enumerable.Range(0, Vertices.Count).ToArray();
			Func<int, int> find = null;
			find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
			foreach (var f in Faces)
				foreach (var vi in f.Indices)
					parent[find(vi)] = find(f.A);
			var pieces = Faces.GroupBy(f => find(f.A)).ToList();
			if (pieces.Count < 2)
				return new[] { DuplicateMesh() };
			return pieces.Select(g => SubMesh(g.SelectMany(f => f.Indices).Distinct().ToList(), g)).ToArray();
		}

		/// <summary>Vertex-clustering decimation toward the face count asked: vertices in one grid cell
		/// become one; faces that collapse are dropped</summary>
		public bool Reduce(int desiredPolygonCount, bool allowDistortion, int accuracy, bool normalizeSize)
		{
			// The allowDistortion, accuracy and normalizeSize arguments are ignored, unlike in
			// RhinoCommon's Reduce. With a desiredPolygonCount of zero on a mesh that has faces,
			// cells starts at zero, so the mesh is left unchanged and false is returned.
			if (Faces.Count <= desiredPolygonCount)
				return true;
			var box = GetBoundingBox(Transform.Identity);
			double size = Math.Max(box.Max.X - box.Min.X, Math.Max(box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z));
			int cells = (int)Math.Ceiling(Math.Sqrt(desiredPolygonCount));
			while (cells >= 1)
			{
				double cell = size / cells;
				var key = Vertices.Select(v => Tuple.Create((int)Math.Floor((v.X - box.Min.X) / cell), (int)Math.Floor((v.Y - box.Min.Y) / cell), (int)Math.Floor((v.Z - box.Min.Z) / cell))).ToArray();
				var cluster = new Dictionary<Tuple<int, int, int>, int>();
				var rep = new int[key.Length];
				for (int i = 0; i < key.Length; i++)
				{
					if (!cluster.ContainsKey(key[i]))
						cluster[key[i]] = i;
					rep[i] = cluster[key[i]];
				}
				var faces = new List<MeshFace>();
				foreach (var f in Faces)
				{
					var idx = f.Indices.Select(i => rep[i]).Distinct().ToArray();
					if (idx.Length == 4) faces.Add(new MeshFace(idx[0], idx[1], idx[2], idx[3]));
					else if (idx.Length == 3) faces.Add(new MeshFace(idx[0], idx[1], idx[2]));
				}
				if (faces.Count <= desiredPolygonCount || cells == 1)
				{
					var reduced = SubMesh(cluster.Values.OrderBy(i => i).ToList(), faces);
					Vertices.Items = reduced.Vertices.Items;
					Normals.Items = reduced.Normals.Items;
					TextureCoordinates.Items = reduced.TextureCoordinates.Items;
					VertexColors.Items = reduced.VertexColors.Items;
					Faces.Items = reduced.Faces.Items;
					return true;
				}
				cells = cells * 4 / 5;
			}
			return false;
		}

		public static Mesh[] CreateFromBrep(Brep brep)
		{
			return CreateFromBrep(brep, MeshingParameters.Default);
		}

		/// <summary>One mesh a face: the face's surface sampled on a grid of its domain, with the
		/// normalized surface parameters as texture coordinates and computed normals</summary>
		public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
		{
			// GridMinCount here is the exact segment count each face gets in both directions,
			// giving (n+1)² vertices and n² quads per face; with Default that is 17×17 vertices
			// and 256 quads. RhinoCommon's mesher treats it only as a minimum and also follows
			// trims.
			int n = Math.Max(1, meshingParameters.GridMinCount);
			var meshes = new List<Mesh>();
			foreach (var srf in brep.Surfaces)
			{
				var m = new Mesh();
				Interval du = srf.Domain(0), dv = srf.Domain(1);
				for (int i = 0; i <= n; i++)
					for (int j = 0; j <= n; j++)
					{
						m.Vertices.Add(srf.PointAt(du.ParameterAt((double)i / n), dv.ParameterAt((double)j / n)));
						m.TextureCoordinates.Add((double)i / n, (double)j / n);
					}
				for (int i = 0; i < n; i++)
					for (int j = 0; j < n; j++)
						m.Faces.AddFace(i * (n + 1) + j, (i + 1) * (n + 1) + j, (i + 1) * (n + 1) + j + 1, i * (n + 1) + j + 1);
				m.Normals.ComputeNormals();
				meshes.Add(m);
			}
			return meshes.ToArray();
		}

		/// <summary>The box's six sides as quads</summary>
		public static Mesh CreateFromBox(BoundingBox box)
		{
			var m = new Mesh();
			foreach (var c in box.GetCorners())
				m.Vertices.Add(c);
			int[][] sides = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
			foreach (var s in sides)
				m.Faces.AddFace(s[0], s[1], s[2], s[3]);
			return m;
		}
	}
}
