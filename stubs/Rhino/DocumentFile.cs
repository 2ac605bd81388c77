// Stand-in for Rhino's .3dm reading: builds a RhinoDoc from the JSON document file of DESIGN.md
// (layers, materials, blocks and objects with their attributes).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoHost
{
	public static class DocumentFile
	{
		public static RhinoDoc Read(string path)
		{
			var root = JObject.Parse(File.ReadAllText(path));
			var doc = new RhinoDoc();
			foreach (var l in root["layers"] ?? new JArray())
				doc.Layers.Add(new Layer { Name = (string)l["name"] ?? "", Color = ReadColor(l["color"]) });
			if (doc.Layers.Count == 0)
				doc.Layers.Add(new Layer { Name = "Default" });
			foreach (var m in root["materials"] ?? new JArray())
				doc.Materials.Add(new Material
				{
					DiffuseColor = ReadColor(m["diffuse"]), SpecularColor = ReadColor(m["specular"]),
					EmissionColor = ReadColor(m["emission"]), AmbientColor = ReadColor(m["ambient"]),
					Shine = (double?)m["shine"] ?? 0, Transparency = (double?)m["transparency"] ?? 0
				});
			foreach (var b in root["blocks"] ?? new JArray())
			{
				var parts = b["objects"].Select(o => ReadObject(o, doc)).ToList();
				parts.ForEach(p => p.Document = doc);
				doc.InstanceDefinitions.Add(new InstanceDefinition((string)b["name"], parts));
			}
			foreach (var o in root["objects"] ?? new JArray())
				doc.Objects.Add(ReadObject(o, doc));
			return doc;
		}

		private static RhinoObject ReadObject(JToken o, RhinoDoc doc)
		{
			RhinoObject obj;
			switch ((string)o["type"])
			{
				case "mesh": obj = new MeshObject(ReadMesh(o)); break;
				case "point": obj = new PointObject(new Rhino.Geometry.Point(ReadPoint(o["location"]))); break;
				case "pointcloud": obj = new PointCloudObject(new PointCloud(o["points"].Select(ReadPoint))); break;
				case "block":
					var definition = doc.InstanceDefinitions.First(d => d.Name == (string)o["block"]);
					var m = o["xform"].Select(x => (double)x).ToArray();
					var xform = new Transform();
					for (int i = 0; i < 16; i++)
						xform[i / 4, i % 4] = m[i];
					obj = new InstanceObject(definition, xform);
					break;
				case "brep":
					var brep = new Brep();
					brep.Faces.AddRange(o["faces"].Select(ReadSurface));
					obj = new BrepObject(brep);
					break;
				case "sphere":
				case "cylinder":
				case "surface": obj = new BrepObject(Brep.CreateFromSurface(ReadSurface(o))); break;
				default: obj = new CurveObject(ReadCurve(o)); break;
			}
			var attributes = obj.Attributes;
			attributes.Name = (string)o["name"] ?? "";
			attributes.LayerIndex = (int?)o["layer"] ?? 0;
			attributes.MaterialIndex = (int?)o["material"] ?? -1;
			if (o["color"] != null)
				attributes.ObjectColor = ReadColor(o["color"]);
			var source = (string)o["colorSource"] ?? "layer";
			attributes.ColorSource = source == "object" ? ObjectColorSource.ColorFromObject
				: source == "material" ? ObjectColorSource.ColorFromMaterial
				: source == "parent" ? ObjectColorSource.ColorFromParent : ObjectColorSource.ColorFromLayer;
			return obj;
		}

		private static Mesh ReadMesh(JToken o)
		{
			var mesh = new Mesh();
			foreach (var v in o["vertices"])
				mesh.Vertices.Add(ReadPoint(v));
			foreach (var f in o["faces"])
			{
				var i = f.Select(x => (int)x).ToArray();
				if (i.Length == 4) mesh.Faces.AddFace(i[0], i[1], i[2], i[3]);
				else mesh.Faces.AddFace(i[0], i[1], i[2]);
			}
			foreach (var n in o["normals"] ?? new JArray())
				mesh.Normals.Add(ReadPoint(n) - Point3d.Origin);
			foreach (var t in o["uv"] ?? new JArray())
				mesh.TextureCoordinates.Add((double)t[0], (double)t[1]);
			foreach (var c in o["colors"] ?? new JArray())
				mesh.VertexColors.Add(ReadColor(c));
			return mesh;
		}

		private static Curve ReadCurve(JToken o)
		{
			var plane = new Plane(ReadPoint(o["center"] ?? new JArray(0, 0, 0)), Vector3d.XAxis, Vector3d.YAxis);
			switch ((string)o["type"])
			{
				case "line": return new LineCurve(ReadPoint(o["from"]), ReadPoint(o["to"]));
				case "polyline": return new PolylineCurve(o["points"].Select(ReadPoint));
				case "circle": return new ArcCurve(new Circle(plane, (double)o["radius"]));
				case "arc": return new ArcCurve(new Arc(plane, (double)o["radius"], (double)o["start"], (double)o["end"]));
				case "polycurve": return new PolyCurve(o["segments"].Select(ReadCurve));
				case "nurbscurve":
					var points = o["points"].Select(ReadPoint).ToList();
					var weights = o["weights"]?.Select(w => (double)w).ToList();
					var curve = new NurbsCurve((int)o["degree"], points.Count);
					for (int i = 0; i < points.Count; i++)
						curve.Points[i] = new ControlPoint(points[i], weights == null ? 1 : weights[i]);
					curve.Knots.Clear();
					curve.Knots.AddRange(o["knots"].Select(k => (double)k));
					return curve;
			}
			throw new InvalidDataException("Unknown object type " + o["type"]);
		}

		private static Surface ReadSurface(JToken o)
		{
			var center = ReadPoint(o["center"] ?? new JArray(0, 0, 0));
			switch ((string)o["type"])
			{
				case "sphere": return RevSurface.CreateFromSphere(new Sphere(center, (double)o["radius"]));
				case "cylinder":
					var circle = new Circle(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), (double)o["radius"]);
					return RevSurface.CreateFromCylinder(new Cylinder(circle, (double)o["height"]));
				case "surface":
					var weights = o["weights"]?.Select(w => (double)w).ToList();
					var s = NurbsSurface.Create(3, weights != null, (int)o["degreeU"] + 1, (int)o["degreeV"] + 1, (int)o["countU"], (int)o["countV"]);
					var points = o["points"].Select(ReadPoint).ToList();
					for (int i = 0; i < points.Count; i++)
						s.Points.SetControlPoint(i / s.Points.CountV, i % s.Points.CountV, new ControlPoint(points[i], weights == null ? 1 : weights[i]));
					s.KnotsU.Clear();
					s.KnotsU.AddRange(o["knotsU"].Select(k => (double)k));
					s.KnotsV.Clear();
					s.KnotsV.AddRange(o["knotsV"].Select(k => (double)k));
					return s;
			}
			throw new InvalidDataException("Unknown surface type " + o["type"]);
		}

		private static Point3d ReadPoint(JToken p) { return new Point3d((double)p[0], (double)p[1], (double)p[2]); }

		private static Color ReadColor(JToken c) { return c == null ? Color.Black : Color.FromArgb((int)c[0], (int)c[1], (int)c[2]); }
	}
}
