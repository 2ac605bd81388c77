/*
 * Assigns mesh texture coordinates that point into a color palette image, so that a mesh textured
 * with that image shows a chosen color. The user picks meshes and toggles between a 16-bit or
 * 24-bit palette and between display color or material as the color source. For each mesh,
 * per-vertex colors are mapped when every vertex has one; otherwise a single object color is
 * mapped to all vertices. ColorPaletteTextureCoordinatesFromColor turns one color into one palette
 * coordinate, and an edited mesh copy replaces the document object.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Drawing;
using System.Collections.Generic;

namespace LordaRio
{
	[System.Runtime.InteropServices.Guid("3CE5E751-76A2-4ED8-A71E-BFC5B7DE0365")]
  public class ElviDexColorPaletteTextureCoordinatesCommand : Command
  {
      /// <summary>
      /// Last chosen toggle values, used as the toggle defaults when RunCommand starts and written
      /// back after selection, so they carry over between runs.
      /// </summary>
      private bool mbUse24bitPalette;
      private bool mbColorSourceIsMaterial;

      public ElviDexColorPaletteTextureCoordinatesCommand()
      {
          // Rhino only creates one instance of each command class defined in a
          // plug-in, so it is safe to store a refence in a static property.
          Instance = this;
      }

      ///<summary>The command instance.</summary>
      public static ElviDexColorPaletteTextureCoordinatesCommand Instance { get; private set; }

      public override string EnglishName
      {
          get { return "sdColorPaletteTextureCoordinates"; }
      }

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
				var bUse24bitPalette = new OptionToggle(mbUse24bitPalette, new LocalizeStringPair("16", "16"), new LocalizeStringPair("24", "24"));
				var bColorSource = new OptionToggle(mbColorSourceIsMaterial, new LocalizeStringPair("DisplayColor", "DisplayColor"), new LocalizeStringPair("Material", "Material"));

				//
				// Select mesh objects pipeline
				//

				var go = new Rhino.Input.Custom.GetObject();
          go.SetCommandPrompt("Select meshes for setting texture coordinates");
          go.GeometryFilter = ObjectType.Mesh;
					go.AddOptionToggle("ColorPaletteBits", ref bUse24bitPalette);
					go.AddOptionToggle("ColorSource", ref bColorSource);
					go.GroupSelect = true;
					go.SubObjectSelect = false;
					go.EnableClearObjectsOnEntry(false);
					go.EnableUnselectObjectsOnExit(false);
					go.DeselectAllBeforePostSelect = false;

					bool was_selected = false;
					// Choosing an option, or arriving with preselected objects, turns preselection
					// off and prompts again so options can still be changed. Objects already
					// picked are kept because clearing on entry is disabled. Any result other than
					// an object or an option cancels.
					while (true)
					{
						var _res = go.GetMultiple(1, 0);
						if (_res == Rhino.Input.GetResult.Option)
						{
							go.EnablePreSelect(false, true);
							continue;
						}
						else if (_res != Rhino.Input.GetResult.Object)
						{
							return Rhino.Commands.Result.Cancel;
						}
						else if (go.ObjectsWerePreselected)
						{
							was_selected = true;
							go.EnablePreSelect(false, true);
							continue;
						}
						break;
					}

					// Deselect all objects
					if (was_selected)
					{
						// The settings above leave preselected objects selected, so they are
						// deselected once picking ends.
						for (int i = 0; i < go.ObjectCount; i++)
						{
							var _rhobject = go.Object(i).Object();
							if (_rhobject != null)
								_rhobject.Select(false);
						}
						doc.Views.Redraw();
					}

					//
					// /Select mesh objects pipeline
					//



				mbUse24bitPalette = bUse24bitPalette.CurrentValue;
				mbColorSourceIsMaterial = bColorSource.CurrentValue;
				if (mbUse24bitPalette) {
					RhinoApp.WriteLine("Setting texture coordinates for color palette with 24 bits.");
					RhinoApp.WriteLine("Use the following texture image: rgb_24bits_palette.png");
				} else {
					RhinoApp.WriteLine("Setting texture coordinates for color palette with 16 bits.");
					RhinoApp.WriteLine("Use the following texture image: rgb_16bits_palette.png");
				}



				// Create a list containing all mesh objects from the selection pipeline.
				var list_of_mesh_objects = new List<Tuple<ObjRef, MeshObject>>();
				for (var i = 0; i < go.ObjectCount; i++)
				{
					var objref = go.Object(i);
					var rhinoobject = objref.Object();
					if (rhinoobject == null)
						continue;
			
					var meshobject = rhinoobject as MeshObject;
					if (meshobject == null)
						continue;

					list_of_mesh_objects.Add(new Tuple<ObjRef, MeshObject>(objref, meshobject));
				}



				// Iterate over all mesh objects
				foreach (var tpl in list_of_mesh_objects) {

					ObjRef objref = tpl.Item1;
					MeshObject mesh_object = tpl.Item2;

					// Color material, that default to the object's color or material.
					var color_material = Color.FromArgb(10, 18, 198);
					// With the Material toggle, or when the object takes its color from its
					// material, the material's diffuse color is used. Layer and parent sources
					// both use the layer color, and any other source keeps the fixed default.
					bool bMaterialColor = mbColorSourceIsMaterial;
					if (!bMaterialColor) {
						var attributes = mesh_object.Attributes;
						if (attributes.ColorSource == ObjectColorSource.ColorFromObject) {
							color_material = attributes.ObjectColor;
						} else if (attributes.ColorSource == ObjectColorSource.ColorFromLayer || attributes.ColorSource == ObjectColorSource.ColorFromParent) {
							color_material = doc.Layers[attributes.LayerIndex].Color;
						} else if (attributes.ColorSource == ObjectColorSource.ColorFromMaterial) {
							bMaterialColor = true;
						}
					}

					if (bMaterialColor) {
						color_material = mesh_object.GetMaterial(true).DiffuseColor;
					}

					// Update the mesh object's texture coordinates.
					var mesh_replace = mesh_object.MeshGeometry.DuplicateMesh();
					var point2f_color = ColorPaletteTextureCoordinatesFromColor(color_material, mbUse24bitPalette);
					// Per-vertex colors are used only when there is exactly one per vertex.
					if (mesh_replace.VertexColors.Count == mesh_replace.Vertices.Count) {
						for (var i = 0; i < mesh_replace.VertexColors.Count; ++i) {
							mesh_replace.TextureCoordinates.SetTextureCoordinate(i, ColorPaletteTextureCoordinatesFromColor(mesh_replace.VertexColors[i], mbUse24bitPalette));
						}
					} else {
						if (mbUse24bitPalette) {
							// Multiplying by the palette size prints the texel position, for
							// example 0.5 for the center of the first texel.
							RhinoApp.WriteLine(string.Format("Using mesh global texture coordinates ({0},{1}).", point2f_color.X*4096, point2f_color.Y*4096));
						} else {
							RhinoApp.WriteLine(string.Format("Using mesh global texture coordinates ({0},{1}).", point2f_color.X*256, point2f_color.Y*256));
						}
						for (var i = 0; i < mesh_replace.Vertices.Count; ++i) {
							mesh_replace.TextureCoordinates.SetTextureCoordinate(i, point2f_color);
						}
					}
					doc.Objects.Replace(objref, mesh_replace);
				}

				// Redraw the document after the modification of texture coordinates.
				doc.Views.Redraw();

				return Result.Success;
		}

		/// <summary>
		/// Maps a color to the center of its texel, hence the 0.5 offsets. The 24-bit image is 4096
		/// wide, split into 16 by 16 tiles of 256: blue picks the tile, green the column and
		/// inverted red the row. For example, R=255, G=0, B=17 gives tile column 1 and tile row 14,
		/// so X=(0.5+256)/4096 and Y=(0.5+14*256)/4096.
		/// </summary>
		private Point2f ColorPaletteTextureCoordinatesFromColor(System.Drawing.Color meshColor, bool bUse24bitPalette)
		{
			Point2f pt_tex_coord = new Point2f(0.0f, 0.0f);
			if (bUse24bitPalette) {
				float fR = 255 - meshColor.R;
				float fG = meshColor.G;
				float fB = meshColor.B;
				pt_tex_coord.X = (0.5f + fG + (fB % 16) * 256)/4096.0f;
				pt_tex_coord.Y = (0.5f + fR + (15 - (float)Math.Floor(fB/16)) * 256)/4096.0f;
			} else {
				// The 16-bit image is 256 wide: red and blue are scaled to 0..31 and green to
				// 0..63 inverted. For example, black gives fR=0, fG=63, fB=0, so X=(0.5+96)/256
				// and Y=(0.5+63+192)/256.
				float fR = (float)Math.Round(meshColor.R * 31f / 255f);
				float fG = (float)Math.Round((255 - meshColor.G) * 63f / 255f);
				float fB = (float)Math.Round(meshColor.B * 31f / 255f);
				pt_tex_coord.X = (0.5f + fB + (3 - fR % 8) * 32)/256.0f;
				pt_tex_coord.Y = (0.5f + fG + (3 - (float)Math.Floor(fR/8)) * 64)/256.0f;
			}

			return pt_tex_coord;
		}
  }
}
