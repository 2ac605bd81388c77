/*
 * Turns a list of Rhino objects into one in-memory glTF file. Each object is handed, with a name,
 * a material and the options, to a TransportGeometryInstance. That instance then writes glTF 2.0
 * JSON, glTF 1.0 binary with the sdgTF block, or plain glTF 1.0 binary. Block instances are
 * collapsed, so a block's parts are added once under the block's name and each placement becomes a
 * transform of that name. AddObject decides for each geometry whether it is kept exactly, meshed
 * or left out, and PrepareMesh strips the per-vertex data the options turn off.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using DalraDor;
using ElviDex.Public.Rhino.Assets;

namespace RalnoRio
{
    /// <summary>
    /// Converts Rhino objects, through a TransportGeometryInstance, to glTF 1.0 binary (with the
    /// ElviDex sdgTF block) or to glTF 2.0 JSON
    /// </summary>
    public class RhObjectToGeometryAssetConverter : IRhObjectToGeometryAssetConverter
    {
        private const string _logHeader = "RhObjectToGeometryAssetConverter";

        /// <summary>
        /// Returns null, after adding a reason to strings, when nothing exportable was found or the
        /// writer produced no bytes. Otherwise it returns a GeometryAsset over the file. strings is
        /// a fresh list even on those null results.
        /// </summary>
        public GeometryAsset CreateGeometryAssetFromRhinoObjects(List<RhinoObject> rhinoObjects,
            bool exportMaterial, bool materialSourceIsMaterial,
            bool exportNormals, bool exportTextureCoordinates, bool exportVertexColors, bool useObjectNames,
            bool useGltfv1Extension, bool useGltfv2, out List<string> strings)
        {
            strings = new List<string>();
            // One log for the whole call: every AddObject and the writer report into it, and it is
            // read back at the end.
            var log = LogMessage.Info("Converting " + rhinoObjects.Count + " objects", _logHeader);
            // useGltfv2 wins over useGltfv1Extension. With both true, UseExtension is false, so
            // AddObject meshes breps and leaves out curves and points.
            var options = new ConversionOptions
            {
                ExportMaterial = exportMaterial, MaterialSourceIsMaterial = materialSourceIsMaterial,
                ExportNormals = exportNormals, ExportTextureCoordinates = exportTextureCoordinates,
                ExportVertexColors = exportVertexColors, UseExtension = useGltfv1Extension && !useGltfv2
            };

            // block instances: the block's geometry once, under the block's name, with one transform per instance
            var tgi = new TransportGeometryInstance();
            // Maps a block name to its placement transforms. An existing key also marks that the
            // block's parts were already added, so a block placed three times adds its geometry
            // once and holds up to three transforms; equal transforms collapse in the set.
            var blockTransforms = new Dictionary<string, HashSet<Transform>>();
            foreach (var rhinoObject in rhinoObjects)
            {
                var instance = rhinoObject as InstanceObject;
                if (instance == null)
                {
                    // Plain objects take their own name when useObjectNames is set, otherwise the
                    // name of their layer.
                    var name = useObjectNames ? rhinoObject.Attributes.Name : rhinoObject.Document.Layers[rhinoObject.Attributes.LayerIndex].Name;
                    AddObject(tgi, rhinoObject, name, options, strings, log);
                    continue;
                }
                var blockName = instance.InstanceDefinition.Name;
                if (!blockTransforms.ContainsKey(blockName))
                {
                    blockTransforms.Add(blockName, new HashSet<Transform>());
                    // The parts go in under the block's name, not their own, so the transforms set
                    // for that name below cover all of them.
                    foreach (var part in instance.InstanceDefinition.GetObjects())
                        AddObject(tgi, part, blockName, options, strings, log);
                }
                blockTransforms[blockName].Add(instance.InstanceXform);
            }
            // Transforms are set only after every object is in, once per block name with its whole
            // set.
            foreach (var block in blockTransforms)
                tgi.SetTransformationsForName(block.Key, block.Value);

            // Checked before any writing, for example when AddObject left out every object.
            if (!tgi.HasBufferGeometry())
            {
                strings.Add("Nothing to export: none of the objects holds geometry that this file type carries.");
                return null;
            }

            // Starts empty, so a writer that fails leaves length 0, which the check below turns
            // into a null result.
            byte[] bytes = new byte[0];
            if (useGltfv2)
            {
                string json = "";
                if (tgi.ToGltfAsset().GetJSONv2(ref json))
                    bytes = Encoding.UTF8.GetBytes(json);
            }
            else if (options.UseExtension)
                bytes = tgi.ToBuffer(log);
            else
                tgi.ToGltfAsset().CreateBinaryGltf(ref bytes);

            // The log reaches the caller only when its highest level is not Info, so a run that
            // logged only its start adds nothing.
            if (log.MaxLevel() != LogMessageLevel.Info)
                strings.Add(log.ToString());
            if (bytes.Length == 0)
            {
                strings.Add("Writing the glTF data failed.");
                return null;
            }
            return new GeometryAsset(new MemoryStream(bytes));
        }

        private class ConversionOptions
        {
            public bool ExportMaterial, MaterialSourceIsMaterial, ExportNormals, ExportTextureCoordinates, ExportVertexColors, UseExtension;
        }

        /// <summary>Adds a duplicate of the object's geometry; breps are meshed unless the extension carries the surface</summary>
        private static void AddObject(TransportGeometryInstance tgi, RhinoObject rhinoObject, string name, ConversionOptions options, List<string> strings, LogMessage log)
        {
            ElviDexMaterial material = null;
            if (options.ExportMaterial)
            {
                // GetMaterial(true) asks for the front material. The flag chooses between that
                // material's diffuse colour, with a display material built from it, and the
                // object's draw colour as resolved in its document.
                var rhinoMaterial = rhinoObject.GetMaterial(true);
                if (options.MaterialSourceIsMaterial)
                    material = new ElviDexMaterial(0, rhinoMaterial.DiffuseColor, new DisplayMaterial(rhinoMaterial));
                else
                    material = new ElviDexMaterial(0, rhinoObject.Attributes.DrawColor(rhinoObject.Document));
                // Without exported normals the material asks for flat shading, in line with
                // PrepareMesh, which clears them.
                material.FlatShading = !options.ExportNormals;
            }

            // Meshes are tested first. Next come single-surface breps, which are kept as surfaces
            // only under the extension, and then all other breps, which are meshed. What remains
            // is kept only under the extension and only as a curve, point or point cloud; every
            // other case is reported in strings. A sphere brep stays a surface with the extension,
            // while a two-face brep is meshed either way.
            var geometry = rhinoObject.Geometry;
            // The mesh is duplicated because PrepareMesh changes it in place, which would
            // otherwise alter the document's mesh.
            if (geometry is Mesh)
                tgi.AddGeometry(new GH_Mesh(PrepareMesh(((Mesh)geometry).DuplicateMesh(), options)), name, material, log);
            else if (geometry is Brep && options.UseExtension && ((Brep)geometry).IsSurface)
                tgi.AddGeometry(new GH_Surface(((Brep)geometry).DuplicateBrep()), name, material, log);
            else if (geometry is Brep)
            {
                // Each mesh made from the brep with the instance's meshing parameters goes through
                // AddMeshAndReduceIfRequired.
                foreach (var mesh in Mesh.CreateFromBrep((Brep)geometry, tgi.mMeshingParameters))
                    tgi.AddMeshAndReduceIfRequired(PrepareMesh(mesh, options), name, material, log);
            }
            else if (!options.UseExtension || !(geometry is Curve || geometry is Point || geometry is PointCloud))
                strings.Add(string.Format("Left out {0} object \"{1}\": its type needs glTF 1.0 with the ElviDex extension.", rhinoObject.ObjectType, rhinoObject.Attributes.Name));
            else if (geometry is Curve)
                tgi.AddGeometry(new GH_Curve(((Curve)geometry).DuplicateCurve()), name, material, log);
            else if (geometry is Point)
                tgi.AddPoint(((Point)geometry).Location, name, material);
            else
                foreach (var point in ((PointCloud)geometry).GetPoints())
                    tgi.AddPoint(point, name, material);
        }

        /// <summary>Keeps the per-vertex data that the options ask for; normals are computed where missing</summary>
        private static Mesh PrepareMesh(Mesh mesh, ConversionOptions options)
        {
            // Works in place and returns the same mesh. A normal count that differs from the
            // vertex count triggers a recompute: 4 vertices with no normals get 4 computed ones,
            // while 4 of 4 are kept.
            if (!options.ExportNormals)
                mesh.Normals.Clear();
            else if (mesh.Normals.Count != mesh.Vertices.Count)
                mesh.Normals.ComputeNormals();
            if (!options.ExportTextureCoordinates)
                mesh.TextureCoordinates.Clear();
            if (!options.ExportVertexColors)
                mesh.VertexColors.Clear();
            return mesh;
        }
    }

    /// <summary>
    /// Registers the Rhino object converter of SdGhPublicLib
    /// </summary>
    public class SdGhPublicLibInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // OnlyNewServices makes Windsor skip this registration when the interface is already
            // registered, so an earlier registration stays in effect.
            container.Register(Component.For<IRhObjectToGeometryAssetConverter>().ImplementedBy<RhObjectToGeometryAssetConverter>().OnlyNewServices());
        }
    }
}
