using System.Collections.Generic;
using Rhino.DocObjects;

namespace ElviDex.Public.Rhino.Assets
{
    /// <summary>
    /// A converted file: glTF 1.0 binary (with the sdgTF block), or glTF 2.0 JSON
    /// </summary>
    public class GeometryAsset
    {
        public GeometryAsset(System.IO.Stream stream)
        {
            Stream = stream;
        }

        /// <summary>The file's bytes</summary>
        public System.IO.Stream Stream { get; private set; }
    }

    /// <summary>
    /// Converts Rhino objects to a glTF geometry asset
    /// </summary>
    public interface IRhObjectToGeometryAssetConverter
    {
        /// <summary>The asset of the objects, or null when none could be exported; strings says what was done</summary>
        GeometryAsset CreateGeometryAssetFromRhinoObjects(List<RhinoObject> rhinoObjects,
            bool exportMaterial, bool materialSourceIsMaterial,
            bool exportNormals, bool exportTextureCoordinates, bool exportVertexColors, bool useObjectNames,
            bool useGltfv1Extension, bool useGltfv2, out List<string> strings);
    }
}
