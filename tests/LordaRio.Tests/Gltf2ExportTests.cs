/*
 * Exports the sample document without the Version toggle, giving glTF 2.0 JSON whose single buffer
 * is embedded as a base64 data URI. The first test decodes that buffer, then checks accessor
 * alignment, raw position and colour bytes against the JSON, the materials and the repeated Bolt
 * nodes. The second checks that without Materials no material list or reference is written.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LordaRio.Tests
{
	/// <summary>sdGltfExporter with Version=glTF2, the default: one .gltf JSON file with a data URI</summary>
	public class Gltf2ExportTests
	{
		[Fact]
		public void WritesGltf2JsonWithTheDocumentsMeshesMaterialsAndInstances()
		{
			string output;
			// No Version and no glTFv1Extension: curves are left out and Ball is meshed.
			var bytes = Host.Export(Host.SamplePath, "Materials MaterialSource Normals TextureCoord VertexColors ObjectNames", "All", out output);

			// The file is named model.gltf, although model.glb was asked for.
			Assert.Contains("model.gltf", output);
			Assert.Contains("Left out Curve object \"Spline\"", output);
			var json = JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes));
			Assert.Equal("2.0", (string)json["asset"]["version"]);
			var uri = (string)json["buffers"][0]["uri"];
			Assert.StartsWith("data:application/octet-stream;base64,", uri);
			// The payload follows the comma of the data URI.
			var data = Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));
			// byteLength must match the decoded payload exactly.
			Assert.Equal((int)json["buffers"][0]["byteLength"], data.Length);

			// every accessor on its component's boundary, vertex data on 4 bytes
			foreach (var accessor in json["accessors"])
			{
				var view = json["bufferViews"][(int)accessor["bufferView"]];
				// Component type 5123 counts as two bytes and every other type as four, so even
				// byte-sized colours are held to four-byte boundaries.
				int size = (int)accessor["componentType"] == 5123 ? 2 : 4;
				Assert.Equal(0, ((int)view["byteOffset"] + (int)accessor["byteOffset"]) % size);
				Assert.Contains((int)accessor["componentType"], new[] { 5121, 5123, 5125, 5126 });
			}

			var meshes = json["meshes"].ToList();
			Func<string, JToken> primitive = name => meshes.Single(m => (string)m["name"] == name)["primitives"][0];
			// Byte position of an accessor's data in the buffer, taken from its buffer view.
			Func<JToken, int> offset = accessor => (int)json["bufferViews"][(int)json["accessors"][(int)accessor]["bufferView"]]["byteOffset"];
			Assert.Contains("Ball", meshes.Select(m => (string)m["name"]));

			var plate = primitive("Plate");
			var position = json["accessors"][(int)plate["attributes"]["POSITION"]];
			// Plate's max corner is 4, 2, 0, and its third vertex, floats 6 to 8, holds that
			// corner in the buffer.
			Assert.Equal(new float[] { 4, 2, 0 }, position["max"].Select(v => (float)v));
			Assert.Equal(new float[] { 4, 2, 0 }, new[] { 6, 7, 8 }.Select(i => BitConverter.ToSingle(data, offset(plate["attributes"]["POSITION"]) + 4 * i)));
			Assert.NotNull(plate["attributes"]["TEXCOORD_0"]);

			// vertex colours: 4 bytes each, normalized
			var pyramid = primitive("Pyramid");
			var color = json["accessors"][(int)pyramid["attributes"]["COLOR_0"]];
			Assert.True((bool)color["normalized"]);
			// A stride of 4 per vertex, so skipping 4 bytes lands on the second vertex, whose RGB
			// is green.
			Assert.Equal(4, (int)json["bufferViews"][(int)color["bufferView"]]["byteStride"]);
			Assert.Equal(new byte[] { 0, 255, 0 }, data.Skip(offset(pyramid["attributes"]["COLOR_0"]) + 4).Take(3));
			Assert.NotNull(pyramid["attributes"]["NORMAL"]);

			// the material's diffuse and transparency; no material: Rhino's default white
			var tile = json["materials"][(int)primitive("Tile")["material"]];
			// Alpha 0.75 is the number glTF 1.0 writes as transparency, and it comes with BLEND
			// mode.
			Assert.Equal(new float[] { 0, 128 / 255f, 1, 0.75f }, tile["pbrMetallicRoughness"]["baseColorFactor"].Select(v => (float)v));
			Assert.Equal("BLEND", (string)tile["alphaMode"]);
			// Plate has no material and gets opaque white.
			Assert.Equal(new float[] { 1, 1, 1, 1 }, json["materials"][(int)plate["material"]]["pbrMetallicRoughness"]["baseColorFactor"].Select(v => (float)v));

			var bolts = json["nodes"].Where(n => (string)n["name"] == "Bolt").ToList();
			Assert.Equal(2, bolts.Count);
			// Both Bolt nodes point to the one Bolt mesh; the second sits at 14, 2, 0.
			Assert.All(bolts, b => Assert.Equal("Bolt", (string)meshes[(int)b["mesh"]]["name"]));
			Assert.Equal(new float[] { 14, 2, 0, 1 }, bolts[1]["matrix"].Skip(12).Select(v => (float)v));
			// The default scene lists as many nodes as the file holds.
			Assert.Equal(json["nodes"].Count(), json["scenes"][(int)json["scene"]]["nodes"].Count());
		}
	

		[Fact]
		public void WithoutMaterialsNoMaterialListIsWritten()
		{
			string output;
			var json = JObject.Parse(System.Text.Encoding.UTF8.GetString(Host.Export(Host.SamplePath, "", "Plate", out output)));

			// Unlike the glTF 1.0 export, which writes an empty materials object, the key is left
			// out.
			Assert.Null(json["materials"]);
			Assert.Null(json["meshes"][0]["primitives"][0]["material"]);
		}
	}
}
