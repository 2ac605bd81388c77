// Stand-in for RhinoCommon (McNeel's Rhino SDK, not served by NuGet): the document, its objects,
// layers, materials and block definitions, and display materials.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
	/// <summary>Rhino's object type values</summary>
	[Flags]
	public enum ObjectType : uint
	{
		None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20,
		Light = 0x100, Annotation = 0x200, InstanceDefinition = 0x800, InstanceReference = 0x1000,
		AnyObject = 0xFFFFFFFF
	}

	public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

	public class Layer
	{
		public string Name { get; set; } = "";
		public Color Color { get; set; } = Color.Black;
	}

	public class Material
	{
		public Color DiffuseColor { get; set; } = Color.White;
		public Color SpecularColor { get; set; } = Color.White;
		public Color EmissionColor { get; set; } = Color.Black;
		public Color AmbientColor { get; set; } = Color.Black;
		/// <summary>0 (dull) to 1 (shiny), as the document file gives it</summary>
		public double Shine { get; set; }
		public double Transparency { get; set; }
	}

	public class ObjectAttributes
	{
		public string Name { get; set; } = "";
		public int LayerIndex { get; set; }
		public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
		public Color ObjectColor { get; set; } = Color.Black;
		public int MaterialIndex { get; set; } = -1;

		/// <summary>The colour the object is drawn with, by its colour source</summary>
		public Color DrawColor(RhinoDoc document)
		{
			switch (ColorSource)
			{
				case ObjectColorSource.ColorFromObject: return ObjectColor;
				case ObjectColorSource.ColorFromMaterial: return document.Materials.Find(MaterialIndex).DiffuseColor;
				default: return document.Layers[LayerIndex].Color;
			}
		}
	}

	public class InstanceDefinition
	{
		private readonly List<RhinoObject> objects = new List<RhinoObject>();
		public string Name { get; set; }
		public InstanceDefinition(string name, IEnumerable<RhinoObject> objs) { Name = name; objects.AddRange(objs); }
		public RhinoObject[] GetObjects() { return objects.ToArray(); }
	}

	public class RhinoObject
	{
		private bool selected;
		public GeometryBase Geometry { get; internal set; }
		public ObjectAttributes Attributes { get; set; } = new ObjectAttributes();
		public RhinoDoc Document { get; set; }
		public virtual ObjectType ObjectType
		{
			get
			{
				if (Geometry is Mesh) return ObjectType.Mesh;
				if (Geometry is Curve) return ObjectType.Curve;
				if (Geometry is Rhino.Geometry.Point) return ObjectType.Point;
				if (Geometry is PointCloud) return ObjectType.PointSet;
				if (Geometry is Brep b) return b.Faces.Count == 1 ? ObjectType.Surface : ObjectType.Brep;
				return ObjectType.None;
			}
		}
		public RhinoObject(GeometryBase geometry) { Geometry = geometry; }
		public int Select(bool on) { selected = on; return 1; }
		public int IsSelected(bool checkSubObjects) { return selected ? 1 : 0; }
		/// <summary>
		/// The frontMaterial argument is ignored and the attributes' material index is always used,
		/// unlike Rhino, which can give a separate back material.
		/// </summary>
		public Material GetMaterial(bool frontMaterial) { return Document.Materials.Find(Attributes.MaterialIndex); }
	}

	public class MeshObject : RhinoObject
	{
		public MeshObject(Mesh mesh) : base(mesh) { }
		public Mesh MeshGeometry { get { return (Mesh)Geometry; } }
	}

	public class BrepObject : RhinoObject
	{
		public BrepObject(Brep brep) : base(brep) { }
		public Brep BrepGeometry { get { return (Brep)Geometry; } }
	}

	public class CurveObject : RhinoObject
	{
		public CurveObject(Curve curve) : base(curve) { }
		public Curve CurveGeometry { get { return (Curve)Geometry; } }
	}

	public class PointObject : RhinoObject
	{
		public PointObject(Rhino.Geometry.Point point) : base(point) { }
		public Rhino.Geometry.Point PointGeometry { get { return (Rhino.Geometry.Point)Geometry; } }
	}

	public class PointCloudObject : RhinoObject
	{
		public PointCloudObject(PointCloud cloud) : base(cloud) { }
		public PointCloud PointCloudGeometry { get { return (PointCloud)Geometry; } }
	}

	public class InstanceObject : RhinoObject
	{
		public InstanceDefinition InstanceDefinition { get; private set; }
		public Transform InstanceXform { get; private set; }
		/// <summary>
		/// Geometry is null for an instance here, whereas RhinoCommon's InstanceObject gives an
		/// instance reference geometry.
		/// </summary>
		public InstanceObject(InstanceDefinition definition, Transform xform) : base(null) { InstanceDefinition = definition; InstanceXform = xform; }
		public override ObjectType ObjectType { get { return ObjectType.InstanceReference; } }
	}

	public class ObjRef
	{
		private readonly RhinoObject obj;
		public ObjRef(RhinoObject rhinoObject) { obj = rhinoObject; }
		public RhinoObject Object() { return obj; }
	}

	public class ObjectEnumeratorSettings
	{
		public bool NormalObjects { get; set; } = true;
		public bool SelectedObjectsFilter { get; set; }
		public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
	}
}

namespace Rhino.DocObjects.Tables
{
	public class ObjectTable : IEnumerable<RhinoObject>
	{
		private readonly RhinoDoc doc;
		private readonly List<RhinoObject> objects = new List<RhinoObject>();
		internal ObjectTable(RhinoDoc document) { doc = document; }

		public void Add(RhinoObject obj) { obj.Document = doc; objects.Add(obj); }

		/// <summary>The objects of the filter's types; only selected ones with SelectedObjectsFilter
		/// (every object here is a normal one)</summary>
		public RhinoObject[] FindByFilter(ObjectEnumeratorSettings filter)
		{
			return objects.Where(o => filter.NormalObjects && (o.ObjectType & filter.ObjectTypeFilter) != 0
				&& (!filter.SelectedObjectsFilter || o.IsSelected(false) > 0)).ToArray();
		}

		/// <summary>Puts the mesh in place of the referenced object's geometry</summary>
		public bool Replace(ObjRef objref, Mesh mesh)
		{
			var obj = objref.Object();
			if (obj == null || !objects.Contains(obj))
				return false;
			obj.Geometry = mesh;
			return true;
		}

		public IEnumerator<RhinoObject> GetEnumerator() { return objects.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public class LayerTable : List<Layer> { }

	public class MaterialTable : List<Material>
	{
		/// <summary>The material at index, or the default material for none</summary>
		public Material Find(int index) { return index >= 0 && index < Count ? this[index] : new Material(); }
	}

	public class ViewTable
	{
		/// <summary>No views are open in the stand-in: nothing to draw</summary>
		public void Redraw() { }
	}
}

namespace Rhino
{
	using Rhino.DocObjects;
	using Rhino.DocObjects.Tables;

	public class RhinoDoc
	{
		public ObjectTable Objects { get; private set; }
		public LayerTable Layers { get; } = new LayerTable();
		public MaterialTable Materials { get; } = new MaterialTable();
		public ViewTable Views { get; } = new ViewTable();
		public List<InstanceDefinition> InstanceDefinitions { get; } = new List<InstanceDefinition>();
		public RhinoDoc() { Objects = new ObjectTable(this); }
		/// <summary>The document that the command line's getters pick from</summary>
		public static RhinoDoc ActiveDoc { get; set; }
	}
}

namespace Rhino.Display
{
	public class DisplayMaterial
	{
		public Color Diffuse { get; set; } = Color.White;
		public Color Specular { get; set; } = Color.White;
		public Color Emission { get; set; } = Color.Black;
		public Color Ambient { get; set; } = Color.Black;
		public double Shine { get; set; }
		public double Transparency { get; set; }
		public Color BackDiffuse { get; set; } = Color.White;
		public Color BackSpecular { get; set; } = Color.White;
		public Color BackEmission { get; set; } = Color.Black;
		public Color BackAmbient { get; set; } = Color.Black;
		public double BackShine { get; set; }
		public double BackTransparency { get; set; }
		public bool IsTwoSided { get; set; }

		public DisplayMaterial() { }
		public DisplayMaterial(Color diffuse) { Diffuse = BackDiffuse = diffuse; }
		public DisplayMaterial(Rhino.DocObjects.Material material)
		{
			Diffuse = BackDiffuse = material.DiffuseColor;
			Specular = BackSpecular = material.SpecularColor;
			Emission = BackEmission = material.EmissionColor;
			Ambient = BackAmbient = material.AmbientColor;
			Shine = BackShine = material.Shine;
			Transparency = BackTransparency = material.Transparency;
		}
	}
}
