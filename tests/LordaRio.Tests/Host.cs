using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

// The host reads standard input and writes standard output: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordaRio.Tests
{
	/// <summary>Runs the Rhino stand-in as its start command does: a document file, lines on standard input</summary>
	public static class Host
	{
		/// <summary>
		/// sample.json is copied next to the test assembly.
		/// </summary>
		public static string SamplePath { get { return Path.Combine(AppContext.BaseDirectory, "sample.json"); } }

		public static string NewFolder()
		{
			// A new folder per call, so Export can find the one file written in it whatever its
			// extension.
			var dir = Path.Combine(Path.GetTempPath(), "lordario-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Writes the document (JSON text) to a file, or takes it as a path when it names one</summary>
		public static string Run(string document, params string[] lines)
		{
			// A string that is not an existing path is taken as JSON text and written to doc.json.
			var path = File.Exists(document) ? document : Path.Combine(NewFolder(), "doc.json");
			if (path != document)
				File.WriteAllText(path, document);
			var output = new StringWriter();
			var stdout = Console.Out;
			var stdin = Console.In;
			Console.SetOut(output);
			// The trailing newline makes the last answer a complete line.
			Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
			try
			{
				// Main returns 0 even when commands fail or cancel; the outcome is read from the
				// printed results.
				Assert.Equal(0, RhinoHost.Program.Main(new[] { path }));
			}
			finally
			{
				// Restored in finally so a failed assert leaves the console working for the next
				// test.
				Console.SetOut(stdout);
				Console.SetIn(stdin);
			}
			return output.ToString();
		}

		/// <summary>The results printed after each command</summary>
		public static string[] Results(string output)
		{
			// "Result: " is 8 characters; Trim drops a trailing carriage return.
			return output.Split('\n').Where(l => l.StartsWith("Result: ")).Select(l => l.Substring(8).Trim()).ToArray();
		}

		/// <summary>sdGltfExporter with the option names toggled, the objects named (or All), to a new file; the bytes written</summary>
		public static byte[] Export(string document, string options, string objects, out string output, string fileName = "model.glb")
		{
			var file = Path.Combine(NewFolder(), fileName);
			// One line per option name, then an empty line closes the options, then the objects,
			// then the file.
			var lines = options.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			lines.Insert(0, "sdGltfExporter");
			lines.AddRange(new[] { "", objects, file });
			output = Run(document, lines.ToArray());
			var written = Directory.GetFiles(Path.GetDirectoryName(file));
			// null unless exactly one file was written.
			return written.Length == 1 ? File.ReadAllBytes(written[0]) : null;
		}
	}

	/// <summary>A glTF 1.0 binary file with the sdgTF block that may follow it</summary>
	public class Glb
	{
		public JObject Json;
		public byte[] Body;
		public int Length;
		public JObject Sdgtf;
		public byte[] SdgtfBody;

		public Glb(byte[] bytes)
		{
			// The glTF 1.0 binary header is 20 bytes: magic, version 1, total length, JSON length
			// and content format 0.
			Assert.Equal("glTF", Encoding.ASCII.GetString(bytes, 0, 4));
			Assert.Equal(1u, BitConverter.ToUInt32(bytes, 4));
			Length = (int)BitConverter.ToUInt32(bytes, 8);
			int jsonLength = (int)BitConverter.ToInt32(bytes, 12);
			Assert.Equal(0, BitConverter.ToInt32(bytes, 16));
			Json = JObject.Parse(Encoding.ASCII.GetString(bytes, 20, jsonLength));
			// The body runs from the end of the JSON to the total length.
			Body = bytes.Skip(20 + jsonLength).Take(Length - 20 - jsonLength).ToArray();
			// Any bytes past the total length are the sdgTF block.
			if (bytes.Length > Length)
			{
				// Block layout: 5-byte magic, version at +5, block length at +9 (the rest of the
				// file), JSON length at +13, JSON from +21.
				Assert.Equal("sdgTF", Encoding.ASCII.GetString(bytes, Length, 5));
				Assert.Equal(1u, BitConverter.ToUInt32(bytes, Length + 5));
				Assert.Equal(bytes.Length - Length, (int)BitConverter.ToUInt32(bytes, Length + 9));
				int sdgLength = (int)BitConverter.ToUInt32(bytes, Length + 13);
				Sdgtf = JObject.Parse(Encoding.ASCII.GetString(bytes, Length + 21, sdgLength));
				SdgtfBody = bytes.Skip(Length + 21 + sdgLength).ToArray();
			}
		}

		public JObject Mesh(string name)
		{
			return ((JObject)Json["meshes"]).Properties().Select(p => (JObject)p.Value).Single(m => (string)m["name"] == name);
		}

		public JObject Primitive(string meshName) { return (JObject)Mesh(meshName)["primitives"][0]; }

		/// <summary>The floats an accessor reads from the body</summary>
		public float[] Floats(string accessorName)
		{
			var accessor = Json["accessors"][accessorName];
			var view = Json["bufferViews"][(string)accessor["bufferView"]];
			// Any type other than VEC2 is read as 3 floats per element, packed from the view's
			// byteOffset.
			int count = int.Parse((string)accessor["count"]) * ((string)accessor["type"] == "VEC2" ? 2 : 3);
			return Enumerable.Range(0, count).Select(i => BitConverter.ToSingle(Body, (int)view["byteOffset"] + 4 * i)).ToArray();
		}
	}
}
