/*
 * Drives the exporter commands on the sample document through Host, which feeds each answer as a
 * line of standard input and returns what was printed, then reads the written file back. Most
 * tests go through ExportSample, which always toggles Version and ObjectNames, giving the glTF 1.0
 * binary that Glb parses, with meshes named after their objects. They then check the JSON, the
 * buffer bytes or the sdgTF block that Glb splits off after the glTF length. Other tests check
 * command results read from the printed "Result:" lines, refused and cancelled runs, and gzip
 * output.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LordaRio.Tests
{
	/// <summary>sdGltfExporter, Export and SaveAs on the sample document, the written file read back</summary>
	public class ExportTests
	{
		/// <summary>
		/// Answers the sdGltfExporter prompts in order: option names to toggle, an empty line to
		/// end them, the objects, then a fresh file path. Version is always toggled, which gives
		/// the version 1 binary Glb insists on, and ObjectNames, so meshes can be found by object
		/// name; LayerNamesWithoutObjectNames shows the other case.
		/// </summary>
		private static Glb ExportSample(string options, out string output, string objects = "All")
		{
			return new Glb(Host.Export(Host.SamplePath, "Version ObjectNames " + options, objects, out output));
		}

		private static string[] MeshNames(Glb glb)
		{
			// glTF 1.0 keeps meshes in a JSON object keyed by id, not an array, so names are read
			// from its properties and sorted to make the comparison independent of id order.
			return ((JObject)glb.Json["meshes"]).Properties().Select(p => (string)p.Value["name"]).OrderBy(n => n).ToArray();
		}

		private static string[] Attributes(Glb glb, string mesh)
		{
			// Attribute names come in the order the exporter wrote them, so the tests also pin
			// that order.
			return ((JObject)glb.Primitive(mesh)["attributes"]).Properties().Select(p => p.Name).ToArray();
		}

		[Fact]
		public void SdGltfExporterWritesGlbWithTheElviDexBlock()
		{
			string output;
			// glTFv1Extension turns on the sdgTF block appended after the glTF binary; the other
			// four options add materials and vertex data.
			var glb = ExportSample("glTFv1Extension Materials Normals TextureCoord VertexColors", out output);

			Assert.Contains("Result: Success", output);
			// Only five meshes: Ball, Patch and Pipe, which SaveAs writes as meshes, are not among
			// them while the extension is on.
			Assert.Equal(new[] { "Bolt", "Fold", "Plate", "Pyramid", "Tile" }, MeshNames(glb));
			// Plate's four corners, three floats each, read through its POSITION accessor: a 4 by
			// 2 rectangle in the z = 0 plane.
			Assert.Equal(new float[] { 0, 0, 0, 4, 0, 0, 4, 2, 0, 0, 2, 0 }, glb.Floats((string)glb.Primitive("Plate")["attributes"]["POSITION"]));
			var position = glb.Json["accessors"][(string)glb.Primitive("Plate")["attributes"]["POSITION"]];
			// These accessor fields must be JSON integers, not strings or floats.
			foreach (var key in new[] { "byteOffset", "byteStride", "count" })
				Assert.Equal(JTokenType.Integer, position[key].Type);
			// Two nodes share the name Bolt, one for each placement of the same mesh.
			var bolts = ((JObject)glb.Json["nodes"]).Properties().Select(p => p.Value).Where(n => (string)n["name"] == "Bolt").ToList();
			Assert.Equal(2, bolts.Count);
			// glTF matrices are column-major, so elements 12 to 15 are the last column: the first
			// Bolt sits at x = 12.
			Assert.Equal(new float[] { 12, 0, 0, 1 }, bolts[0]["matrix"].Skip(12).Select(v => (float)v));

			var sdgtf = glb.Sdgtf;
			// Four polylines and one Bezier curve, each kind a JSON object keyed by id.
			Assert.Equal(4, ((JObject)sdgtf["polylines"]).Count);
			Assert.Single((JObject)sdgtf["beziercurves"]);
			// The point set behind point_0 holds four points.
			Assert.Equal("4", (string)sdgtf["accessors"][(string)sdgtf["points"]["point_0"]["attributes"]["POINTS"]]["count"]);
			Assert.Equal("1", (string)sdgtf["accessors"]["accessor_7"]["count"]);
			foreach (var kind in new[] { "spheres", "cylinders", "circles", "arcs" })
				Assert.NotNull(sdgtf[kind]);
			// A surface patch with three control points along U; transformations, unlike the other
			// kinds, is a JSON array.
			Assert.Equal(3, (int)sdgtf["surfacepatches"]["surfacepatch_0"]["controlPointCountU"]);
			Assert.Equal(2, ((JArray)sdgtf["transformations"]).Count);

			// the unclamped spline is clamped at both ends
			var knots = sdgtf["accessors"][(string)sdgtf["beziercurves"]["beziercurve_0"]["attributes"]["KNOTS"]];
			// Seven knots, four bytes each, read straight from the block's body starting at the
			// accessor's byteOffset.
			var values = Enumerable.Range(0, 7).Select(i => BitConverter.ToSingle(glb.SdgtfBody, int.Parse((string)knots["byteOffset"]) + 4 * i)).ToArray();
			Assert.Equal(new float[] { 2, 2, 2, 3, 4, 4, 4 }, values);
		}

		[Fact]
		public void ExportWritesTheSelectedObjectsAndSaveAsTheWholeDocument()
		{
			var dir = Host.NewFolder();
			// Export takes the objects, the file, then option toggles ended by an empty line, an
			// order unlike sdGltfExporter's, where options come first.
			var output = Host.Run(Host.SamplePath,
				"Export", "Plate Pyramid Edge", Path.Combine(dir, "selected.glb"), "Version", "ObjectNames", "",
				"SaveAs", Path.Combine(dir, "all.glb"), "");

			// One Success per command, in run order.
			Assert.Equal(new[] { "Success", "Success" }, Host.Results(output));
			// Edge, a curve, is dropped without the extension, which leaves the two meshes named.
			Assert.Equal(new[] { "Plate", "Pyramid" }, MeshNames(new Glb(File.ReadAllBytes(Path.Combine(dir, "selected.glb")))));
			// SaveAs takes the whole document: eight meshes, including Ball, Patch and Pipe, which
			// the extension export in the first test keeps out of meshes.
			Assert.Equal(new[] { "Ball", "Bolt", "Fold", "Patch", "Pipe", "Plate", "Pyramid", "Tile" }, MeshNames(new Glb(File.ReadAllBytes(Path.Combine(dir, "all.glb")))));
		}

		[Fact]
		public void MaterialsComeFromTheDisplayColourOrTheMaterialOrNotAtAll()
		{
			string output;
			// Without Materials no primitive refers to a material, yet the materials object is
			// still written, empty.
			var none = ExportSample("", out output);
			Assert.Null(none.Primitive("Plate")["material"]);
			Assert.Empty((JObject)none.Json["materials"]);

			var display = ExportSample("Materials", out output);
			// Follows primitive to material id to the KHR_materials_common values of that
			// material.
			Func<Glb, string, JToken> values = (glb, mesh) => glb.Json["materials"][(string)glb.Primitive(mesh)["material"]]["extensions"]["KHR_materials_common"]["values"];
			// Display colours as RGBA floats: Plate green, Pyramid red.
			Assert.Equal(new float[] { 0, 1, 0, 1 }, values(display, "Plate")["diffuse"].Select(v => (float)v));
			Assert.Equal(new float[] { 1, 0, 0, 1 }, values(display, "Pyramid")["diffuse"].Select(v => (float)v));
			// Tile's display colour 0, 128, 255 divided by 255, alpha 1; a display colour gives no
			// specular.
			Assert.Equal(new float[] { 0, 128 / 255f, 1, 1 }, values(display, "Tile")["diffuse"].Select(v => (float)v));
			Assert.Null(values(display, "Tile")["specular"]);
			// values sits inside the extension object, which carries version 1.0.
			Assert.Equal("1.0", (string)values(display, "Tile").Parent.Parent["version"]);

			// MaterialSource takes the values from the object's Rhino material instead of its
			// display colour.
			var material = ExportSample("Materials MaterialSource", out output);
			var tile = values(material, "Tile");
			Assert.Equal(new float[] { 1, 1, 1, 1 }, tile["specular"].Select(v => (float)v));
			// Byte channels become floats divided by 255: 10 gives 10/255.
			Assert.Equal(new float[] { 10 / 255f, 0, 0, 1 }, tile["emission"].Select(v => (float)v));
			Assert.Equal(new float[] { 20 / 255f, 20 / 255f, 20 / 255f, 1 }, tile["ambient"].Select(v => (float)v));
			Assert.Equal(50f, (float)tile["shininess"]);
			Assert.Equal(0.75f, (float)tile["transparency"]);
			// Plate has no material and gets white.
			Assert.Equal(new float[] { 1, 1, 1, 1 }, values(material, "Plate")["diffuse"].Select(v => (float)v));
		}

		[Fact]
		public void NormalsTextureCoordinatesAndVertexColoursOnlyWhenAsked()
		{
			string output;
			// Materials only and none of the vertex data options, so POSITION is the sole
			// attribute.
			var none = ExportSample("Materials", out output);
			Assert.Equal(new[] { "POSITION" }, Attributes(none, "Plate"));
			Assert.Equal(new[] { "POSITION" }, Attributes(none, "Pyramid"));
			// Six indices: Plate's four vertices split into two triangles.
			Assert.Equal(6, (int)none.Json["accessors"][(string)none.Primitive("Plate")["indices"]]["count"]);

			var all = ExportSample("Normals TextureCoord VertexColors", out output);
			// Each attribute appears only where the mesh carries that data: texture coordinates on
			// Plate, vertex colours on Pyramid, neither on Tile.
			Assert.Equal(new[] { "POSITION", "NORMAL", "TEXCOORD_0" }, Attributes(all, "Plate"));
			Assert.Equal(new[] { "POSITION", "NORMAL", "COLOR" }, Attributes(all, "Pyramid"));
			Assert.Equal(new[] { "POSITION", "NORMAL" }, Attributes(all, "Tile"));
			// Tile's first three normals all point along +z.
			Assert.Equal(new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }, all.Floats((string)all.Primitive("Tile")["attributes"]["NORMAL"]).Take(9));
			// Plate's four texture coordinates go round the unit square in vertex order.
			Assert.Equal(new float[] { 0, 0, 1, 0, 1, 1, 0, 1 }, all.Floats((string)all.Primitive("Plate")["attributes"]["TEXCOORD_0"]));
		}

		[Fact]
		public void LayerNamesWithoutObjectNames()
		{
			string output;
			// Without ObjectNames the meshes take layer names, Default and Parts, beside Bolt.
			var glb = new Glb(Host.Export(Host.SamplePath, "Version", "All", out output));

			Assert.Equal(new[] { "Bolt", "Default", "Parts" }, MeshNames(glb));
		}

		[Fact]
		public void WithoutTheExtensionSurfacesAreMeshedAndCurvesLeftOut()
		{
			string output;
			var glb = ExportSample("", out output);

			// Glb leaves Sdgtf null when the file ends at the glTF length.
			Assert.Null(glb.Sdgtf);
			Assert.Contains("Ball", MeshNames(glb));
			// Objects that are not meshed are reported by type and name, and the export goes on.
			Assert.Contains("Left out Curve object \"Edge\"", output);
			Assert.Contains("Left out Point object \"Marker\"", output);
		}

		[Fact]
		public void ZipGzipsTheSameBytes()
		{
			string output;
			// The same single object with and without Zip; Host.Export returns whichever one file
			// the folder holds, whatever its extension.
			var zipped = Host.Export(Host.SamplePath, "Version Zip", "Plate", out output);
			var plain = Host.Export(Host.SamplePath, "Version", "Plate", out output);

			var unzipped = new MemoryStream();
			// Decompressing the zipped file must give the plain file byte for byte.
			new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress).CopyTo(unzipped);
			Assert.Equal(plain, unzipped.ToArray());
		}

		[Fact]
		public void AnExistingFileIsRefusedAlsoBehindDot3dm()
		{
			var dir = Host.NewFolder();
			var file = Path.Combine(dir, "model.glb");
			// Placeholder content that must survive every refused write.
			File.WriteAllText(file, "kept");

			// glTF 2.0 writes the name with .gltf: that file is refused too
			var gltf = Path.Combine(dir, "other.gltf");
			File.WriteAllText(gltf, "kept");

			// The first exporter run targets the existing path with .3dm appended, which still
			// counts as that file, and SaveAs then targets the same path. The second pair targets
			// other.glb, which is absent itself but is written as other.gltf when Version is not
			// toggled.
			var output = Host.Run(Host.SamplePath, "sdGltfExporter", "", "All", file + ".3dm", "SaveAs", file,
				"sdGltfExporter", "", "All", Path.Combine(dir, "other.glb"), "SaveAs", Path.Combine(dir, "other.glb"), "");

			Assert.Equal(new[] { "Failure", "Failure", "Failure", "Failure" }, Host.Results(output));
			Assert.Contains("File exists, refusing to proceed.", output);
			// Neither file was overwritten.
			Assert.Equal("kept", File.ReadAllText(file));
			Assert.Equal("kept", File.ReadAllText(gltf));
		}

		[Fact]
		public void AnEmptySelectionOrFileNameCancels()
		{
			// The first sdGltfExporter gets an empty object list, the second gets All and an empty
			// file name, Export gets an empty selection and SaveAs an empty file name.
			var output = Host.Run(Host.SamplePath, "sdGltfExporter", "", "", "sdGltfExporter", "", "All", "", "Export", "", "SaveAs", "");

			Assert.Equal(new[] { "Cancel", "Cancel", "Cancel", "Cancel" }, Host.Results(output));
		}

		[Fact]
		public void NothingExportableFailsAndSaysWhy()
		{
			string output;
			// Edge and Ring give nothing to write without the extension, so the folder stays empty
			// and Host.Export returns null.
			var written = Host.Export(Host.SamplePath, "Version", "Edge Ring", out output);

			Assert.Null(written);
			Assert.Contains("Nothing to export", output);
			Assert.Equal(new[] { "Failure" }, Host.Results(output));
		}
	}
}
