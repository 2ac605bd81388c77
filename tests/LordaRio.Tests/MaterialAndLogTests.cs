/*
 * Tests ElviDexMaterial, built from Grasshopper values keyed by input name, for how inputs map to
 * fields, version, equality and JSON. One case shows two equal materials collapsing into a single
 * glTF material. LogMessage tests cover the tree children form under a parent: worst level, depth,
 * root, indented text, comparison and console writing. Meshes builds small meshes vertex by
 * vertex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DalraDor;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalnoRio;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace LordaRio.Tests
{
	/// <summary>ElviDexMaterial built from a Grasshopper input dictionary</summary>
	public class ElviDexMaterialTests
	{
		/// <summary>
		/// Pairs alternate input name and value; a repeated name keeps its last value.
		/// </summary>
		private static ElviDexMaterial Material(params object[] pairs)
		{
			var dict = new Dictionary<string, IGH_Goo>();
			for (int i = 0; i < pairs.Length; i += 2)
				dict[(string)pairs[i]] = (IGH_Goo)pairs[i + 1];
			return new ElviDexMaterial(dict);
		}

		[Fact]
		public void TextureUrlsAreKeptOnlyWhenHttpAndOpacityBecomesTransparency()
		{
			// A kept URL is trimmed of spaces; a non-http scheme and plain text are dropped.
			var m = Material("Texture color URL", new GH_String(" https://example.com/c.png "), "Bump map", new GH_String("ftp://example.com/b.png"),
				"Texture environment URL", new GH_String("not a url"), "Opacity", new GH_Number(0.25), "Flat shading", new GH_Boolean(true));

			Assert.Equal("https://example.com/c.png", m.bitmapTextureURL);
			Assert.Null(m.bumpTextureURL);
			Assert.Null(m.environmentTextureURL);
			// Opacity 0.25 becomes transparency 1 - 0.25 = 0.75.
			Assert.Equal(0.75, m.transparency);
			Assert.True(m.FlatShading);
			// None of these inputs move the version off 1.0.
			Assert.Equal("1.0", m.version);

			// A number on the transparency URL input is taken as the transparency itself; a URL
			// sets transparency 0 and keeps the URL.
			Assert.Equal(0.25, Material("Texture transparency URL", new GH_Number(0.25)).transparency);
			var byUrl = Material("Texture transparency URL", new GH_String("http://example.com/t.png"));
			Assert.Equal(0, byUrl.transparency);
			Assert.Equal("http://example.com/t.png", byUrl.transparencyTextureURL);
		}

		[Fact]
		public void MetalnessRoughnessOrNormalMapSwitchToVersion2()
		{
			// Any one of these inputs raises the version to 2.0.
			var metal = Material("Metalness", new GH_Number(0.3));
			Assert.Equal("2.0", metal.version);
			Assert.Equal(0.3, metal.metalness);
			var rough = Material("Roughness", new GH_String("https://example.com/r.png"));
			Assert.Equal("2.0", rough.version);
			// A roughness texture sets roughness to 1.
			Assert.Equal(1, rough.roughness);
			Assert.Equal("https://example.com/r.png", rough.roughnessTextureURL);
			Assert.Equal("2.0", Material("Normal map", new GH_String("https://example.com/n.png")).version);
		}

		[Fact]
		public void EqualMaterialsShareOneHashAndOneGltfMaterial()
		{
			var a = Material("Color", new GH_Colour(Color.FromArgb(10, 20, 30)), "Roughness", new GH_Number(0.2));
			var b = Material("Color", new GH_Colour(Color.FromArgb(10, 20, 30)), "Roughness", new GH_Number(0.2));
			// c differs from a only by one unit of blue.
			var c = Material("Color", new GH_Colour(Color.FromArgb(10, 20, 31)), "Roughness", new GH_Number(0.2));
			Assert.True(a.Equals(b));
			Assert.Equal(a.GetHashCode(), b.GetHashCode());
			Assert.False(a.Equals(c));

			// Two meshes under the same name A, with materials equal by value but distinct
			// objects.
			var tgi = new TransportGeometryInstance();
			var log = LogMessage.Info("", "test");
			tgi.AddGeometry(new GH_Mesh(Meshes.Triangle(0)), "A", a, log);
			tgi.AddGeometry(new GH_Mesh(Meshes.Triangle(5)), "A", b, log);
			var bytes = new byte[0];
			// CreateBinaryGltf fills the array through ref and reports success; Glb then reads it
			// as a glTF 1.0 binary.
			Assert.True(tgi.ToGltfAsset().CreateBinaryGltf(ref bytes));
			var glb = new Glb(bytes);
			Assert.Single((JObject)glb.Json["materials"]);
			// The equal materials merge into one material and one primitive.
			Assert.Single((JArray)glb.Mesh("A")["primitives"]);
		}

		[Fact]
		public void ToObjectForJsonTakesThreeShapes()
		{
			Func<object, JObject> json = o => JObject.Parse(JsonConvert.SerializeObject(o));
			var v2 = json(Material("Metalness", new GH_Number(0.5)).ToObjectForJSON(true));
			Assert.Equal(0.5, (double)v2["metalness"]);
			Assert.Equal("2.0", (string)v2["version"]);

			// A Rhino display material gives diffuse as RGBA integers with alpha 255, plus its
			// shine.
			var rhino = json(Material("Material", new GH_Material(new DisplayMaterial(Color.FromArgb(1, 2, 3)) { Shine = 0.4 })).ToObjectForJSON(true));
			Assert.Equal(new[] { 1, 2, 3, 255 }, rhino["diffuse"].Select(v => (int)v));
			Assert.Equal(0.4, (double)rhino["shine"]);
			var fromColour = json(Material("Color", new GH_Colour(Color.FromArgb(4, 5, 6))).ToObjectForJSON(true));
			Assert.Equal(new[] { 4, 5, 6, 255 }, fromColour["diffuse"].Select(v => (int)v));

			// With false the result holds materialType from MaterialIndex and color, and no
			// diffuse.
			var plain = json(Material("MaterialIndex", new GH_Integer(7), "Color", new GH_Colour(Color.FromArgb(4, 5, 6))).ToObjectForJSON(false));
			Assert.Equal(7, (int)plain["materialType"]);
			Assert.Equal(new[] { 4, 5, 6, 255 }, plain["color"].Select(v => (int)v));
			Assert.Null(plain["diffuse"]);
		}
	}

	public class LogMessageTests
	{
		[Fact]
		public void ChildrenStandUnderTheirParentWithTheWorstLevelOnTop()
		{
			// Root gets two children; the Warning child gets an Error child.
			var root = LogMessage.Info("Starting", "Root");
			var child = LogMessage.Warning("Careful", "Worker", root);
			var grandchild = LogMessage.Error("Broken", "Deep", child);
			LogMessage.Info("Fine", "Other", root);

			// MaxLevel looks through the whole subtree.
			Assert.Equal(LogMessageLevel.Error, root.MaxLevel());
			Assert.Equal(LogMessageLevel.Info, LogMessage.Info("Only info", "Root").MaxLevel());
			// Depth counts the steps up to the root.
			Assert.Equal(2, grandchild.Depth());
			Assert.Same(root, grandchild.Root());
			// Duration finds a source by name in the tree and gives -1 when none has it.
			Assert.True(root.Duration("Deep") >= 0);
			Assert.Equal(-1.0, root.Duration("Nobody"));

			// ToString indents each message by one tab per depth in tree order, so Broken, under
			// Careful, comes before Fine.
			var lines = root.ToString().Split(Environment.NewLine);
			Assert.Contains("Starting", lines);
			Assert.Contains("\tCareful", lines);
			Assert.Contains("\t\tBroken", lines);
			Assert.True(Array.IndexOf(lines, "\t\tBroken") < Array.IndexOf(lines, "\tFine"));
		}

		[Fact]
		public void IsDifferentFromComparesLevelsChildrenAndAskedMessageText()
		{
			var a = LogMessage.Info("Same start A", "x");
			LogMessage.Warning("w", "x", a);
			var b = LogMessage.Info("Same start B", "x");
			LogMessage.Warning("w", "x", b);

			// By default levels and children are compared and text is not; count 10 compares the
			// first 10 characters, which match; -1 compares the whole text.
			Assert.False(a.IsDifferentFrom(b));
			Assert.False(a.IsDifferentFrom(b, 10));
			Assert.True(a.IsDifferentFrom(b, -1));
			// An extra child makes b different.
			LogMessage.Error("e", "x", b);
			Assert.True(a.IsDifferentFrom(b));
			var c = LogMessage.Info("Same start A", "x");
			LogMessage.Error("w", "x", c);
			// Same text, but a child of another level.
			Assert.True(a.IsDifferentFrom(c));
			// messages shorter than the count are compared whole, and children by the same count
			var d = LogMessage.Info("Same", "x");
			LogMessage.Warning("w", "x", d);
			// Same is shorter than 20 characters, so it is compared whole against Same start A.
			Assert.True(a.IsDifferentFrom(d, 20));
			var e = LogMessage.Info("Same start A", "x");
			LogMessage.Warning("v", "x", e);
			// Under -1 the children's text counts too.
			Assert.True(a.IsDifferentFrom(e, -1));
		}

		[Fact]
		public void WriteToRhinoConsoleWritesTheWholeTreeInPieces()
		{
			var root = LogMessage.Info(new string('x', 1500), "Root");
			LogMessage.Warning("Careful", "Worker", root);
			var output = new StringWriter();
			var stdout = Console.Out;
			Console.SetOut(output);
			try
			{
				// Writes to Console.Out, captured here and restored in finally.
				root.WriteToRhinoConsole();
			}
			finally
			{
				Console.SetOut(stdout);
			}
			var text = output.ToString();
			// The long message comes out whole and ends in a newline, with the child indented by a
			// tab.
			Assert.Contains(new string('x', 1500) + Environment.NewLine, text);
			Assert.Contains("\tCareful", text);
		}
	}

	/// <summary>Small meshes for the library tests</summary>
	public static class Meshes
	{
		/// <summary>
		/// A right triangle with legs of 1 in the z = 0 plane, its right angle at x.
		/// </summary>
		public static Mesh Triangle(double x)
		{
			var m = new Mesh();
			m.Vertices.Add(x, 0, 0);
			m.Vertices.Add(x + 1, 0, 0);
			m.Vertices.Add(x, 1, 0);
			m.Faces.AddFace(0, 1, 2);
			return m;
		}

		/// <summary>A flat grid of n x n vertices at height z</summary>
		public static Mesh Grid(int n, double z)
		{
			// Vertex (i, j) gets index i * n + j, and each quad goes i, then i + 1, then back
			// along j + 1; for n = 3 that is nine vertices and four faces, the first 0, 3, 4, 1.
			var m = new Mesh();
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
					m.Vertices.Add(i, j, z);
			for (int i = 0; i + 1 < n; i++)
				for (int j = 0; j + 1 < n; j++)
					m.Faces.AddFace(i * n + j, (i + 1) * n + j, (i + 1) * n + j + 1, i * n + j + 1);
			return m;
		}
	}
}
