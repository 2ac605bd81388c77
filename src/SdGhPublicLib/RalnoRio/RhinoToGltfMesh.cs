/*
 * Packs a Rhino mesh into one byte array laid out for glTF: positions, then optional normals,
 * texture coordinates and vertex colors, then triangle indices, each section starting where the
 * previous one ended. ToGltf drives the sequence. GltfBufferAlloc sizes the array; each writer
 * copies its section and returns the bytes written, which ToGltf adds to the previous offset to
 * get the next one. A writer returning 0 leaves the next offset equal to its own, which is how an
 * absent section is recognized when bounds are computed. The array is then trimmed to the bytes
 * actually written.
 */
using System;
using System.Linq;
using Rhino.Geometry;

using GltfAssets;

namespace RalnoRio
{
  public static class RhinoExtensions
  {
    /// <summary>
    /// Copies mesh vertices buffer to gltf buffer
    /// OpenGL-compatible Gltf buffer data types are created
    /// </summary>
    /// <param name="mesh"></param>
    /// <param name="buffer"></param>
    /// <returns>Size of vertices buffer in bytes</returns>
    public static int VerticesToGltfBuffer(this Mesh mesh, Byte[] buffer, int byteOffset)
    {
      int verticesBufferByteLength = mesh.Vertices.Count * (3 * 4);
      if (buffer.Length < byteOffset + verticesBufferByteLength)
        return 0;
      Buffer.BlockCopy(mesh.Vertices.ToFloatArray(), 0, buffer, byteOffset, verticesBufferByteLength);
      return verticesBufferByteLength;
    }

    /// <summary>
    /// Writes one x, y, z float triple per normal. Normals are recomputed first when their count
    /// differs from the vertex count or any of the first ten is within 0.001 of zero. Returns 0
    /// without writing if normals are null, recomputation fails or leaves a count mismatch, or the
    /// buffer is too small.
    /// </summary>
    public static int NormalsToGltfBuffer(this Mesh mesh, Byte[] buffer, int byteOffset)
    {
      if (mesh.Normals == null)
        return 0;

      bool bComputeNormals = false;
      if (mesh.Vertices.Count != mesh.Normals.Count)
        bComputeNormals = true;
      else
      {
        // Check a few normals
        int lNormCount = Math.Min(10, mesh.Normals.Count);
        for (int lNorm = 0; lNorm < lNormCount; lNorm++)
        {
          var n = new Vector3f(0, 0, 0);
          if (mesh.Normals[lNorm].EpsilonEquals(n, 0.001f))
          {
            bComputeNormals = true;
            break;
          }
        }
      }
      if (bComputeNormals)
      {
        if (!mesh.Normals.ComputeNormals())
          return 0;
        if (mesh.Vertices.Count != mesh.Normals.Count)
          // ComputeNormals() does not always work on vertex-unwelded meshes
          return 0;
      }

      int numNormals = mesh.Normals.Count;
      int normalsBufferByteLength = numNormals * (3 * 4);
      if (buffer.Length < byteOffset + normalsBufferByteLength)
        return 0;
      // Normals buffer
      float[] normalComponents = new float[3 * numNormals];
      for (int i = 0; i < numNormals; i++)
      {
        var curNormal = mesh.Normals[i];
        normalComponents[3 * i + 0] = curNormal.X;
        normalComponents[3 * i + 1] = curNormal.Y;
        normalComponents[3 * i + 2] = curNormal.Z;
      }
      Buffer.BlockCopy(normalComponents, 0, buffer, byteOffset, normalsBufferByteLength);
      return normalsBufferByteLength;
    }

    /// <summary>
    /// True whenever there is one coordinate per vertex, including a mesh with no vertices and no
    /// coordinates.
    /// </summary>
    public static bool HasTextureCoordinates(this Mesh mesh)
    {
      if (mesh.TextureCoordinates.Count != mesh.Vertices.Count)
        return false;
      return true;
    }

    public static int TextureCoordinatesToGltfBuffer(this Mesh mesh, Byte[] buffer, int byteOffset)
    {
      if (!HasTextureCoordinates(mesh))
        return 0;

      int numTexCoords = mesh.Vertices.Count;
      int texCoordsBufferByteLength = numTexCoords * (2 * 4);
      if (buffer.Length < byteOffset + texCoordsBufferByteLength)
        return 0;
      // Texcoords
      var texCoords = mesh.TextureCoordinates;
      float[] texCoordComponents = new float[2 * numTexCoords];
      for (int i = 0; i < numTexCoords; i++)
      {
        var curCoords = texCoords[i];
        texCoordComponents[2 * i + 0] = curCoords.X;
        texCoordComponents[2 * i + 1] = curCoords.Y;
      }
      Buffer.BlockCopy(texCoordComponents, 0, buffer, byteOffset, texCoordsBufferByteLength);
      return texCoordsBufferByteLength;
    }

    /// <summary>
    /// Writes R, G and B as one byte each per vertex, dropping alpha, so 10 vertices give 30 bytes;
    /// if the color count differs from the vertex count, nothing is written.
    /// </summary>
    public static int VertexColorsToGltfBuffer(this Mesh mesh, Byte[] buffer, int byteOffset)
    {
      if (mesh.VertexColors.Count != mesh.Vertices.Count)
        return 0;

      int numColors = mesh.Vertices.Count;
      int colorBufferByteLength = numColors * (3 * 1);
      if (buffer.Length < byteOffset + colorBufferByteLength)
        return 0;
      // colors
      var colorContainer = mesh.VertexColors;
      byte[] colorComponents = new byte[3 * numColors];
      for (int i = 0; i < numColors; i++)
      {
        var curColor = colorContainer[i];
        colorComponents[3 * i + 0] = curColor.R;
        colorComponents[3 * i + 1] = curColor.G;
        colorComponents[3 * i + 2] = curColor.B;
      }
      Buffer.BlockCopy(colorComponents, 0, buffer, byteOffset, colorBufferByteLength);
      return colorBufferByteLength;
    }

    public static int FacesToGltfBuffer(this Mesh mesh, ref GltfMeshPrimitiveData md)
    {
      var faces = mesh.Faces.ToIntArray(true); // Quads are split into two triangles
      if (faces.Length % 3 != 0)
        return 0;
      int facesLength = faces.Length / 3;
      // Despite its name this is a byte count: one quad gives 6 indices, which at 2 bytes each is
      // 12 bytes.
      int numberOfIndices = md.bytesPerIndex * 3 * facesLength;
      if (md.data.Length < md.indicesByteOffset + numberOfIndices)
        return 0;
      if (md.bytesPerIndex == 4)
        Buffer.BlockCopy(faces, 0, md.data, md.indicesByteOffset, numberOfIndices);
      else
      {
        // Narrows each index to ushort for 2-byte mode, which GltfBufferAlloc picks only for
        // meshes with at most 65536 vertices.
        var shortIndices = Array.ConvertAll<int, ushort>(faces, (int b) => { return (ushort)b; });
        Buffer.BlockCopy(shortIndices, 0, md.data, md.indicesByteOffset, numberOfIndices);
      }
      return numberOfIndices;
    }

    /// <summary>
    /// Sizes md.data for the largest layout: positions and normals always, texture coordinates and
    /// colors when present, plus indices. Example: 4 vertices and one quad give 96 bytes of
    /// positions and normals, plus 2 triangles times 3 indices times 2 bytes, 108 in all.
    /// </summary>
    public static int GltfBufferAlloc(this Mesh mesh, ref GltfMeshPrimitiveData md)
    {
      // Count bytes
      int numVertices = mesh.Vertices.Count;
      int numberOfBytes = 4 * 3 * 2 * numVertices;    // vertex positions, normals
      if (mesh.HasTextureCoordinates())
        numberOfBytes += 4 * 2 * numVertices;         // texture coords
      if (mesh.VertexColors.Count == numVertices)
        numberOfBytes += 1 * 3 * numVertices;         // vertex colors
      int numFaces = mesh.Faces.Count;
      int numQuads = mesh.Faces.QuadCount;
      int numIndexSets = numFaces + numQuads; // quads count as two triangles
      md.bytesPerIndex = 2;
      // Above 65536 vertices the indices no longer fit in 2 bytes, so 4-byte indices are used.
      if (numVertices > 65536)
        md.bytesPerIndex = 4;
      numberOfBytes += md.bytesPerIndex * 3 * numIndexSets;  // indices
      md.data = new byte[numberOfBytes];
      return numberOfBytes;
    }

    /// <summary>
    /// When bIncludeNormals is false, the normals section is skipped entirely; bounds are filled
    /// only for sections that were written.
    /// </summary>
    public static GltfMeshPrimitiveData ToGltf(this Mesh mesh, bool bIncludeNormals)
    {
      GltfMeshPrimitiveData md = new GltfMeshPrimitiveData();
      // Must run first, since it sets bytesPerIndex and allocates the md.data that every writer
      // below copies into.
      mesh.GltfBufferAlloc(ref md);
      md.positionByteOffset = 0;
      // With 4 vertices and one quad, positions fill bytes 0 to 48 and normals 48 to 96; with no
      // texture coordinates or colors, the texcoord, color and index offsets all equal 96.
      md.normalByteOffset = md.positionByteOffset + mesh.VerticesToGltfBuffer(md.data, md.positionByteOffset);
      if (bIncludeNormals)
        md.texcoordByteOffset = md.normalByteOffset + mesh.NormalsToGltfBuffer(md.data, md.normalByteOffset);
      else
        md.texcoordByteOffset = md.normalByteOffset;
      md.colorByteOffset = md.texcoordByteOffset + mesh.TextureCoordinatesToGltfBuffer(md.data, md.texcoordByteOffset);
      md.indicesByteOffset = md.colorByteOffset + mesh.VertexColorsToGltfBuffer(md.data, md.colorByteOffset);
      // FacesToGltfBuffer reads md.indicesByteOffset, so that offset must be set before this call.
      Array.Resize(ref md.data, md.indicesByteOffset + mesh.FacesToGltfBuffer(ref md)); // no room left for normals that were not written

      // Compute bounds
      if(md.normalByteOffset != md.positionByteOffset && mesh.Vertices.Count > 0)
      {
        var posBoundsMin = new Point3f(mesh.Vertices.Min(v => v.X), mesh.Vertices.Min(v => v.Y), mesh.Vertices.Min(v => v.Z));
        md.positionsMin[0] = posBoundsMin.X;
        md.positionsMin[1] = posBoundsMin.Y;
        md.positionsMin[2] = posBoundsMin.Z;
        var posBoundsMax = new Point3f(mesh.Vertices.Max(v => v.X), mesh.Vertices.Max(v => v.Y), mesh.Vertices.Max(v => v.Z));
        md.positionsMax[0] = posBoundsMax.X;
        md.positionsMax[1] = posBoundsMax.Y;
        md.positionsMax[2] = posBoundsMax.Z;
      }
      // Normal bounds are taken only when normals were written, which also excludes the case where
      // bIncludeNormals is false.
      if (md.texcoordByteOffset != md.normalByteOffset && mesh.Normals.Count > 0)
      {
        var normalBoundsMin = new Vector3f(mesh.Normals.Min(n => n.X), mesh.Normals.Min(n => n.Y), mesh.Normals.Min(n => n.Z));
        md.normalsMin[0] = normalBoundsMin.X;
        md.normalsMin[1] = normalBoundsMin.Y;
        md.normalsMin[2] = normalBoundsMin.Z;
        var normalBoundsMax = new Vector3f(mesh.Normals.Max(n => n.X), mesh.Normals.Max(n => n.Y), mesh.Normals.Max(n => n.Z));
        md.normalsMax[0] = normalBoundsMax.X;
        md.normalsMax[1] = normalBoundsMax.Y;
        md.normalsMax[2] = normalBoundsMax.Z;
      }
      if (md.colorByteOffset != md.texcoordByteOffset && mesh.TextureCoordinates.Count > 0)
      {
        var texCoordsMin = new Point2f(mesh.TextureCoordinates.Min(t => t.X), mesh.TextureCoordinates.Min(t => t.Y));
        md.texCoordsMin[0] = texCoordsMin.X;
        md.texCoordsMin[1] = texCoordsMin.Y;
        var texCoordsMax = new Point2f(mesh.TextureCoordinates.Max(t => t.X), mesh.TextureCoordinates.Max(t => t.Y));
        md.texCoordsMax[0] = texCoordsMax.X;
        md.texCoordsMax[1] = texCoordsMax.Y;
      }
      return md;
    }

  }
}
