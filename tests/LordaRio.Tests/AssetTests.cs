/*
 * Unit tests of the glTF writing. The first class fills TransportGeometryInstance objects with
 * meshes, curves, surfaces, merged instances and external URLs, writes them with ToBuffer and
 * reads them back through the Glb helper. It then checks vertex counts per primitive, sdgTF
 * entries and raw floats. The second class checks the byte layouts of the sdgTF buffer and of
 * binary glTF, the base64 text buffer, and file writing into a fresh folder from Host.NewFolder.
 * Most checks go through accessor ids: an entry names an accessor, whose count or byteOffset gives
 * the value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ElraVo;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using RalnoRio;
using Rhino.Geometry;
using Xunit;

namespace LordaRio.Tests
{
	public class TransportGeometryInstanceTests
	{
		/// <summary>
		/// One Info-level log shared by every test of the class; its content is never checked.
		/// </summary>
		private static readonly LogMessage Log = LogMessage.Info("", "test");

		/// <summary>
		/// ToBuffer gives glTF 1.0 binary with the sdgTF block, which Glb splits into JSON, sdgTF
		/// JSON and bodies.
		/// </summary>
		private static Glb ToGlb(TransportGeometryInstance tgi)
		{
			return new Glb(tgi.ToBuffer(Log));
		}

		/// <summary>
		/// Gives, in primitive order, the vertex count of each primitive of the named mesh, read
		/// from the accessor its POSITION attribute points to.
		/// </summary>
		private static int[] PositionCounts(Glb glb, string mesh)
		{
			return glb.Mesh(mesh)["primitives"].Select(p => int.Parse((string)glb.Json["accessors"][(string)p["attributes"]["POSITION"]]["count"])).ToArray();
		}

		[Fact]
		public void MeshesOverTheIndexLimitAreSplitOrReduced()
		{
			var tgi = new TransportGeometryInstance();
			// Two grids appended into one mesh must come out as two primitives of 40000 positions
			// each. The 300 grid, added whole, must end as a single primitive of between 1000 and
			// 65535 positions, 65535 being the largest 16-bit index.
			var pieces = Meshes.Grid(200, 0);
			pieces.Append(Meshes.Grid(200, 5));
			Assert.True(tgi.AddMeshAndReduceIfRequired(pieces, "Pieces", null, Log));
			Assert.True(tgi.AddGeometry(new GH_Mesh(Meshes.Grid(300, 0)), "Large", null, Log));

			var glb = ToGlb(tgi);
			Assert.Equal(new[] { 40000, 40000 }, PositionCounts(glb, "Pieces"));
			var large = PositionCounts(glb, "Large");
			Assert.Single(large);
			Assert.InRange(large[0], 1000, 65535);
		}

		[Fact]
		public void APolycurveIsSplitIntoPolylinesArcsCirclesAndNurbsCurves()
		{
			var nurbs = new NurbsCurve(2, 3);
			for (int i = 0; i < 3; i++)
				nurbs.Points[i] = new ControlPoint(new Point3d(6 + i, i % 2, 0), 1);
			// ToList forces the lazy Select, whose only job is the side effect of writing the
			// knots 0, 0, 1, 1. Degree 2 with 3 points needs 3 + 2 - 1 = 4 knots in RhinoCommon's
			// count.
			new[] { 0.0, 0, 1, 1 }.Select((k, i) => nurbs.Knots[i] = k).ToList();
			var xy = Plane.WorldXY;
			var poly = new PolyCurve(new Curve[] {
				new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)),
				new LineCurve(new Point3d(1, 0, 0), new Point3d(2, 0, 0)),
				new ArcCurve(new Arc(new Plane(new Point3d(2, 1, 0), Vector3d.XAxis, Vector3d.YAxis), 1, -Math.PI / 2, 0)),
				new PolyCurve(new Curve[] { new LineCurve(new Point3d(3, 1, 0), new Point3d(4, 2, 0)), new LineCurve(new Point3d(4, 2, 0), new Point3d(5, 2, 0)) }),
				new ArcCurve(new Circle(new Plane(new Point3d(5, 3, 0), Vector3d.XAxis, Vector3d.YAxis), 1)),
				nurbs });
			var tgi = new TransportGeometryInstance();
			tgi.AddGeometry(new GH_Curve(poly), "Route", null, Log);
			Assert.False(tgi.IsEmpty());

			// The flattened polycurve must give two polylines of 2 and 3 vertices, one arc, one
			// circle and one Bezier curve entry, the nested polycurve included.
			var sdgtf = ToGlb(tgi).Sdgtf;
			var polylines = ((JObject)sdgtf["polylines"]).Properties().Select(p => int.Parse((string)sdgtf["accessors"][(string)p.Value["attributes"]["VERTICES"]]["count"])).ToArray();
			Assert.Equal(new[] { 2, 3 }, polylines);
			Assert.Equal("1", (string)sdgtf["accessors"][(string)sdgtf["arcs"]["attributes"]["ARCS"]]["count"]);
			Assert.Equal("1", (string)sdgtf["accessors"][(string)sdgtf["circles"]["attributes"]["CIRCLES"]]["count"]);
			Assert.Single((JObject)sdgtf["beziercurves"]);
		}

		[Fact]
		public void SpheresCylindersAndPatchesAreRecognisedAndBrepsMeshed()
		{
			var tgi = new TransportGeometryInstance();
			tgi.AddGeometry(new GH_Surface(Brep.CreateFromSurface(RevSurface.CreateFromSphere(new Sphere(new Point3d(1, 2, 3), 4)))), "S", null, Log);
			var circle = new Circle(new Plane(new Point3d(0, 0, 1), Vector3d.XAxis, Vector3d.YAxis), 0.5);
			tgi.AddGeometry(new GH_Surface(Brep.CreateFromSurface(RevSurface.CreateFromCylinder(new Cylinder(circle, 2)))), "C", null, Log);
			// Bilinear patch: order 2 and 2 points per direction give 2 knots each, and the second
			// is set to 1. The last corner is raised to z 1.
			var patch = NurbsSurface.Create(3, false, 2, 2, 2, 2);
			var corners = new[] { new Point3d(0, 0, 0), new Point3d(0, 1, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 1) };
			for (int i = 0; i < 4; i++)
				patch.Points.SetControlPoint(i / 2, i % 2, new ControlPoint(corners[i], 1));
			patch.KnotsU[1] = patch.KnotsV[1] = 1;
			tgi.AddGeometry(new GH_Surface(Brep.CreateFromSurface(patch)), "P", null, Log);
			var weights = new[] { 1, 1, 0.7071, 0.7071, 1, 1 };
			// Rational patch: order 3 with 3 points in U gives 4 knots, of which the last two are
			// set to 1. V has order 2 and 2 knots, with the second set to 1. The weights follow
			// the control points row by row.
			var arch = NurbsSurface.Create(3, true, 3, 2, 3, 2);
			for (int i = 0; i < 6; i++)
				arch.Points.SetControlPoint(i / 2, i % 2, new ControlPoint(new Point3d(i / 2, i % 2, i / 2 == 1 ? 1 : 0), weights[i]));
			arch.KnotsU[2] = arch.KnotsU[3] = arch.KnotsV[1] = 1;
			tgi.AddGeometry(new GH_Surface(Brep.CreateFromSurface(arch)), "R", null, Log);
			// The second face makes this brep more than one surface, so it is meshed. An 8 x 8
			// grid has 9 x 9 = 81 vertices per face.
			var brep = Brep.CreateFromSurface(patch);
			brep.Faces.Add(patch);
			tgi.AddGeometry(new GH_Brep(brep), "B", null, Log);

			var glb = ToGlb(tgi);
			var sdgtf = glb.Sdgtf;
			// Reads float32 values from the accessor's byteOffset to the end of the sdgTF body, so
			// Take picks the first values of that entry.
			Func<string, float[]> floats = attribute =>
			{
				var accessor = sdgtf["accessors"][attribute];
				int start = int.Parse((string)accessor["byteOffset"]);
				return Enumerable.Range(0, (int)((glb.SdgtfBody.Length - start) / 4)).Select(i => BitConverter.ToSingle(glb.SdgtfBody, start + 4 * i)).ToArray();
			};
			// Sphere centre (1, 2, 3) then radius 4.
			Assert.Equal(new float[] { 1, 2, 3, 4 }, floats((string)sdgtf["spheres"]["attributes"]["SPHERES"]).Take(4));
			// The cylinder's seven floats start at z 3, which is the circle's z 1 plus the height
			// 2, and end with the radius 0.5.
			Assert.Equal(new float[] { 0, 0, 3, 0, 0, 1, 0.5f }, floats((string)sdgtf["cylinders"]["attributes"]["CYLINDERS"]).Take(7));
			// Sphere and cylinder go to their own lists, so surfacepatch_0 is the bilinear patch
			// and surfacepatch_1 the rational one.
			Assert.Equal(2, (int)sdgtf["surfacepatches"]["surfacepatch_0"]["controlPointCountV"]);
			// weights only for the rational patch, in the order of its control points
			Assert.Null(sdgtf["surfacepatches"]["surfacepatch_0"]["attributes"]["WEIGHTS"]);
			Assert.Equal(weights.Select(w => (float)w), floats((string)sdgtf["surfacepatches"]["surfacepatch_1"]["attributes"]["WEIGHTS"]).Take(6));
			// two faces meshed on the coarse 8 x 8 grid, joined in one primitive
			Assert.Equal(new[] { 2 * 81 }, PositionCounts(glb, "B"));
		}

		[Fact]
		public void MergeJoinsGeometryMaterialsAndTransforms()
		{
			var material = new DalraDor.ElviDexMaterial(0, System.Drawing.Color.Red);
			var a = new TransportGeometryInstance();
			a.AddGeometry(new GH_Mesh(Meshes.Triangle(0)), "A", material, Log);
			var b = new TransportGeometryInstance();
			b.AddGeometry(new GH_Mesh(Meshes.Triangle(5)), "A", material, Log);
			b.AddPoint(new Point3d(1, 2, 3), "P");
			b.SetTransformationsForName("A", new HashSet<Transform> { Transform.Translation(1, 0, 0), Transform.Translation(2, 0, 0) });
			a.SetTransformationsForName("A", new HashSet<Transform> { Transform.Translation(1, 0, 0), Transform.Translation(3, 0, 0) });
			// Both instances hold a triangle under A, so the merge must give one primitive of 3 +
			// 3 = 6 positions and one shared material. The transform sets {1, 3} and {1, 2} join
			// into three, one node each.
			a.Merge(b);

			// The second of two conversions is checked, so a first ToBuffer must leave the
			// instance as it was.
			ToGlb(a);
			var glb = ToGlb(a);
			Assert.Equal(new[] { 6 }, PositionCounts(glb, "A"));
			Assert.Single((JObject)glb.Json["materials"]);
			Assert.Equal(3, ((JObject)glb.Json["nodes"]).Count);
			Assert.Equal("1", (string)glb.Sdgtf["accessors"][(string)glb.Sdgtf["points"]["point_0"]["attributes"]["POINTS"]]["count"]);
			Assert.Equal(6, a.BoundingBox.Max.X);
		}

		[Fact]
		public void ExternalGeometryComesWithTheTransformsOfItsName()
		{
			var tgi = new TransportGeometryInstance();
			// Only Bolt gets transforms. Its single matrix carries the translation in its last
			// four floats, 7, 8, 9, 1, in glTF's column-major order, while Nut, with no
			// transforms, gives null.
			Assert.True(tgi.AddExternalGeometryURL("Bolt", "https://example.com/bolt.glb"));
			tgi.AddExternalGeometryURL("Nut", "https://example.com/nut.glb");
			tgi.SetTransformationsForName("Bolt", new HashSet<Transform> { Transform.Translation(7, 8, 9) });

			var external = tgi.ExternalGeometryIterator().ToList();
			Assert.Equal("https://example.com/bolt.glb", external[0].Item1);
			var matrix = (float[])((object[])external[0].Item2).Single();
			Assert.Equal(new float[] { 7, 8, 9, 1 }, matrix.Skip(12));
			Assert.Null(external[1].Item2);
		}
	}

	public class AssetTests
	{
		[Fact]
		public async System.Threading.Tasks.Task SdgtfBufferHasItsHeaderPaddedJsonAndAccessorOffsets()
		{
			// One polyline of 9 floats (36 bytes) and one sphere of 4 floats (16 bytes) make a
			// body of 52 bytes.
			var asset = new SdgtfAsset();
			asset.polylines.Add(new SdgtfPolyline { vertices = new float[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 } });
			asset.spheres.Add(new SdgtfSphere { center = new float[] { 1, 1, 1 }, radius = 2 });
			var bytes = asset.ToBuffer();

			// The header is "sdgTF" in 5 bytes, then a version 1, the total length and the JSON
			// length, so the JSON starts at 5 + 4 * 4 = 21. It is padded so that 21 + length is a
			// multiple of 4.
			Assert.Equal("sdgTF", Encoding.ASCII.GetString(bytes, 0, 5));
			Assert.Equal(1u, BitConverter.ToUInt32(bytes, 5));
			Assert.Equal((uint)bytes.Length, BitConverter.ToUInt32(bytes, 9));
			int jsonLength = (int)BitConverter.ToUInt32(bytes, 13);
			Assert.Equal(0, (21 + jsonLength) % 4);
			Assert.Equal(21 + jsonLength + 36 + 16, bytes.Length);
			var json = JObject.Parse(Encoding.ASCII.GetString(bytes, 21, jsonLength));
			// The sphere's accessor starts after the polyline's 36 bytes, and its radius is the
			// fourth float, at 36 + 12.
			Assert.Equal("36", (string)json["accessors"]["accessor_1"]["byteOffset"]);
			Assert.Equal(2f, BitConverter.ToSingle(bytes, 21 + jsonLength + 36 + 12));

			var path = Path.Combine(Host.NewFolder(), "asset.sdgtf");
			Assert.True(asset.ExportBinarySdcf(path));
			Assert.Equal(bytes, File.ReadAllBytes(path));

			// more accessors than a 16-bit counter holds
			var many = new SdgtfAsset();
			// The loop runs from 0 to 65535 inclusive, 65536 arrays, so accessor names reach
			// accessor_65535.
			for (int i = 0; i <= ushort.MaxValue; i++)
				many.points.Add(new SdgtfPointArray { points = new float[] { i, 0, 0 } });
			var writing = System.Threading.Tasks.Task.Run(() => many.ToBuffer());
			// WhenAny against a 30-second delay makes the test fail instead of hang if the writing
			// never finishes.
			Assert.Same(writing, await System.Threading.Tasks.Task.WhenAny(writing, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(30))));
			Assert.Contains("\"accessor_65535\"", Encoding.ASCII.GetString(await writing));
		}

		/// <summary>
		/// A one-triangle instance named T turned into a GltfAsset, shared by the tests below.
		/// </summary>
		private static GltfAssets.GltfAsset Asset()
		{
			var tgi = new TransportGeometryInstance();
			tgi.AddGeometry(new GH_Mesh(Meshes.Triangle(0)), "T", null, LogMessage.Info("", "test"));
			return tgi.ToGltfAsset();
		}

		[Fact]
		public void BinaryGltfHasItsHeaderPaddedJsonAndTheBuffer()
		{
			var asset = Asset();
			var bytes = new byte[0];
			Assert.True(asset.CreateBinaryGltf(ref bytes));

			var glb = new Glb(bytes);
			Assert.Equal(bytes.Length, glb.Length);
			// In the glTF 1.0 binary header the int at byte 12 is the JSON content length, which
			// must keep the body 4-byte aligned.
			Assert.Equal(0, BitConverter.ToInt32(bytes, 12) % 4);
			Assert.Equal(asset.GetBinaryBuffer(0), glb.Body);
			// The binary body is named binary_glTF, as in the glTF 1.0 binary extension.
			Assert.Equal("binary_glTF", (string)glb.Json["bufferViews"]["bufferView_0"]["buffer"]);

			var path = Path.Combine(Host.NewFolder(), "t.glb");
			Assert.True(asset.ExportBinaryGltf(path));
			Assert.Equal(bytes, File.ReadAllBytes(path));
		}

		[Fact]
		public void TextBuffersAreOneBase64StringAndPrimitivesWithoutFacesHaveNoIndices()
		{
			var quad = new Mesh();
			// Indices 0, 1, 3, 2 give (0,0), (0,1), (1,1), (1,0), a loop round the unit square, so
			// face 0, 1, 2, 3 is one quad.
			foreach (var i in new[] { 0, 1, 3, 2 })
			{
				quad.Vertices.Add(i / 2, i % 2, 0);
				quad.TextureCoordinates.Add(i / 2, i % 2);
			}
			quad.Faces.AddFace(0, 1, 2, 3);
			var first = quad.ToGltf(false);
			var second = quad.ToGltf(false);
			var meshData = new List<Tuple<List<GltfAssets.GltfMeshPrimitiveData>, string, HashSet<Transform>>> {
				Tuple.Create(new List<GltfAssets.GltfMeshPrimitiveData> { first, second }, "Q", (HashSet<Transform>)null) };
			var json = "";
			Assert.True(new GltfAssets.GltfAsset(meshData, new List<DalraDor.ElviDexMaterial>(), true).GetJSON(ref json, new List<string>(), false));
			var uri = (string)JObject.Parse(json)["buffers"]["buffer_0"]["uri"];
			// Both primitives share one data URI whose base64 part, after the comma, decodes to
			// the first primitive's bytes followed by the second's.
			Assert.Equal(first.data.Concat(second.data), Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1)));

			// Two vertices with normals and no faces make a primitive that must have no indices.
			var points = new Mesh();
			points.Vertices.Add(0, 0, 0);
			points.Vertices.Add(1, 0, 0);
			points.Normals.Add(Vector3d.ZAxis);
			points.Normals.Add(Vector3d.ZAxis);
			var tgi = new TransportGeometryInstance();
			tgi.AddGeometry(new GH_Mesh(points), "Points", null, LogMessage.Info("", "test"));
			var glb = new Glb(tgi.ToBuffer(LogMessage.Info("", "test")));
			Assert.Null(glb.Primitive("Points")["indices"]);
		}

		[Fact]
		public void JsonAndBufferFilesAreWrittenAndAMissingFolderRefused()
		{
			var asset = Asset();
			var dir = Host.NewFolder();
			Assert.True(asset.ExportJSON(Path.Combine(dir, "t.gltf"), new List<string> { "t.bin" }));
			Assert.True(asset.ExportBinaryBuffer(Path.Combine(dir, "t.bin"), 0));
			// The asset holds one buffer, so index 1 is refused.
			Assert.False(asset.ExportBinaryBuffer(Path.Combine(dir, "u.bin"), 1));

			var json = JObject.Parse(File.ReadAllText(Path.Combine(dir, "t.gltf")));
			Assert.Equal("t.bin", (string)json["buffers"]["buffer_0"]["uri"]);
			Assert.Equal("buffer_0", (string)json["bufferViews"]["bufferView_0"]["buffer"]);
			Assert.Equal(asset.GetBinaryBuffer(0), File.ReadAllBytes(Path.Combine(dir, "t.bin")));
			// A folder that does not exist gives false, not an exception.
			Assert.False(asset.ExportJSON(Path.Combine(dir, "missing", "t.gltf"), new List<string> { "t.bin" }));
		}
	}
}
