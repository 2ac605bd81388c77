/*
 * Runs sdColorPaletteTextureCoordinates on an inline document whose meshes take their colour from
 * the object, the layer, a material or their vertices, then reads back the texture coordinates the
 * command set. With 16 bits the palette is 256 by 256 texels, one per 16-bit colour; with 24 bits
 * it is 4096 by 4096, one per 24-bit colour. Coordinates scales back to texel units, where every
 * expected value ends in .5. A line object and an empty selection check which objects are changed.
 */
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace LordaRio.Tests
{
	/// <summary>sdColorPaletteTextureCoordinates, run from the start command</summary>
	public class PaletteCommandTests
	{
		// layer blue, material green, object cyan; the vertex colours green, blue, cyan
		private const string Document = @"{
			""layers"": [ { ""name"": ""Default"", ""color"": [0, 0, 255] } ],
			""materials"": [ { ""diffuse"": [0, 255, 0] } ],
			""objects"": [
				{ ""type"": ""mesh"", ""name"": ""ObjectColored"", ""colorSource"": ""object"", ""color"": [0, 255, 255],
				  ""vertices"": [[0,0,0], [1,0,0], [1,1,0]], ""faces"": [[0,1,2]] },
				{ ""type"": ""mesh"", ""name"": ""LayerColored"", ""vertices"": [[0,0,0], [1,0,0], [1,1,0]], ""faces"": [[0,1,2]] },
				{ ""type"": ""mesh"", ""name"": ""MaterialColored"", ""colorSource"": ""material"", ""material"": 0,
				  ""vertices"": [[0,0,0], [1,0,0], [1,1,0]], ""faces"": [[0,1,2]] },
				{ ""type"": ""mesh"", ""name"": ""VertexColored"", ""vertices"": [[0,0,0], [1,0,0], [1,1,0]], ""faces"": [[0,1,2]],
				  ""colors"": [[0,255,0], [0,0,255], [0,255,255]] },
				{ ""type"": ""mesh"", ""name"": ""Olive"", ""colorSource"": ""object"", ""color"": [90, 100, 50],
				  ""vertices"": [[0,0,0], [1,0,0], [1,1,0]], ""faces"": [[0,1,2]] },
				{ ""type"": ""line"", ""name"": ""NotAMesh"", ""from"": [0,0,0], ""to"": [1,0,0] } ] }";

		/// <summary>
		/// Reads from RhinoDoc.ActiveDoc after Host.Run returns, so the command's changes are still
		/// there; scale turns coordinates from 0 to 1 into texels.
		/// </summary>
		private static float[][] Coordinates(string name, float scale)
		{
			var mesh = RhinoDoc.ActiveDoc.Objects.Single(o => o.Attributes.Name == name).Geometry as Mesh;
			return mesh.TextureCoordinates.Select(t => new[] { t.X * scale, t.Y * scale }).ToArray();
		}

		/// <summary>
		/// A single expected pair means all three vertices share it; otherwise there is one pair
		/// per vertex, in order.
		/// </summary>
		private static void AssertAll(float[][] coordinates, params float[][] expected)
		{
			Assert.Equal(expected.Length == 1 ? 3 : expected.Length, coordinates.Length);
			for (int i = 0; i < coordinates.Length; i++)
				Assert.Equal(expected[expected.Length == 1 ? 0 : i], coordinates[i]);
		}

		[Fact]
		public void SetsThe16BitPaletteCoordinateOfEachMeshsDisplayColour()
		{
			// No option toggled, so 16 bits, then All.
			var output = Host.Run(Document, "sdColorPaletteTextureCoordinates", "All");

			Assert.Contains("Use the following texture image: rgb_16bits_palette.png", output);
			// The pair printed is the one ObjectColored gets.
			Assert.Contains("Using mesh global texture coordinates (127.5,192.5).", output);
			Assert.Equal(new[] { "Success" }, Host.Results(output));
			AssertAll(Coordinates("ObjectColored", 256), new[] { 127.5f, 192.5f });
			// LayerColored has no colour of its own and takes its layer's blue.
			AssertAll(Coordinates("LayerColored", 256), new[] { 127.5f, 255.5f });
			AssertAll(Coordinates("MaterialColored", 256), new[] { 96.5f, 192.5f });
			// Each vertex of VertexColored gets its own colour's texel: green, blue, cyan.
			AssertAll(Coordinates("VertexColored", 256), new[] { 96.5f, 192.5f }, new[] { 127.5f, 255.5f }, new[] { 127.5f, 192.5f });
			// channels quantized to 5, 6 and 5 bits: the centre of a texel
			AssertAll(Coordinates("Olive", 256), new[] { 6.5f, 166.5f });
		}

		[Fact]
		public void With24BitsAndMaterialSourceEveryMeshTakesItsMaterialButVertexColoursStay()
		{
			// ColorPaletteBits switches to 24 bits and ColorSource to materials.
			var output = Host.Run(Document, "sdColorPaletteTextureCoordinates", "ColorPaletteBits", "ColorSource", "All");

			Assert.Contains("Use the following texture image: rgb_24bits_palette.png", output);
			// no material: Rhino's default, white
			AssertAll(Coordinates("ObjectColored", 4096), new[] { 4095.5f, 0.5f });
			AssertAll(Coordinates("LayerColored", 4096), new[] { 4095.5f, 0.5f });
			AssertAll(Coordinates("MaterialColored", 4096), new[] { 255.5f, 4095.5f });
			// Vertex colours win over the material: green here lands on MaterialColored's texel.
			AssertAll(Coordinates("VertexColored", 4096), new[] { 255.5f, 4095.5f }, new[] { 3840.5f, 255.5f }, new[] { 4095.5f, 255.5f });
		}

		[Fact]
		public void OnlyTheNamedMeshesChangeAndAnEmptySelectionCancels()
		{
			// NotAMesh is a line and is passed over without failing; the second run gets an empty
			// selection.
			var output = Host.Run(Document, "sdColorPaletteTextureCoordinates", "LayerColored NotAMesh", "sdColorPaletteTextureCoordinates", "");

			Assert.Equal(new[] { "Success", "Cancel" }, Host.Results(output));
			// Only LayerColored got coordinates, one for each of its three vertices.
			Assert.Equal(3, Coordinates("LayerColored", 1).Length);
			Assert.Empty(Coordinates("ObjectColored", 1));
			Assert.Empty(Coordinates("VertexColored", 1));
		}
	}
}
