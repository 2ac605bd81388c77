/*
 * Builds a glTF asset in memory from lists of per-primitive byte blocks and materials, then writes
 * it as glTF 1.0 JSON, as glTF 2.0 JSON, or as a binary container. The constructor joins every
 * primitive's bytes into one buffer. It then walks the same primitives in the same order to cut
 * that buffer into buffer views and accessors, making one mesh per input entry and one node per
 * instance transform. GetJSON and GetJSONv2 only read the lists the constructor filled, and the
 * export and CreateBinaryGltf methods call GetJSON before writing text or bytes. Each block is
 * read as positions, normals, texture coordinates, colors and indices, laid out in that order by
 * the block's byte offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using DalraDor;

namespace GltfAssets
{
  // class to expose a gltf asset
  // *.gltf or *.glb
  public class GltfAsset
  {
    /// <summary>
    /// Position in scenes of the scene written as the default; the constructor sets it to the one
    /// scene it creates.
    /// </summary>
    private ushort sceneIndex = 0;

    // top level elements
    private List<GltfAccessor> accessors = new List<GltfAccessor>();
    /// <summary>
    /// Accessors refer to buffer views, and views refer to buffers, by list position. Entries are
    /// only ever appended, so those positions stay valid.
    /// </summary>
    private List<GltfBufferView> bufferViews = new List<GltfBufferView>();
    private List<GltfBuffer> buffers = new List<GltfBuffer>();
    /// <summary>
    /// Nothing in this class adds to cameras, techniques, programs or shaders, so GetJSON writes
    /// them as empty objects.
    /// </summary>
    private List<GltfCamera> cameras = new List<GltfCamera>();
    private List<GltfMesh> meshes = new List<GltfMesh>();
    private List<GltfNode> nodes = new List<GltfNode>();
    private List<GltfMaterial> materials = new List<GltfMaterial>();
    private List<GltfTechnique> techniques = new List<GltfTechnique>();
    private List<GltfProgram> programs = new List<GltfProgram>();
    private List<GltfShader> shaders = new List<GltfShader>();
    private List<GltfScene> scenes = new List<GltfScene>();

    /// <summary>
    /// Each meshData entry holds a list of primitive blocks, a name shared by its mesh and nodes,
    /// and an optional set of instance transforms; each entry becomes one mesh. mesh_materials
    /// become materials in list order, and a primitive's materialIndex points into that order.
    /// bText chooses a base64 text buffer over a raw byte buffer, and only the raw form is accepted
    /// by GetJSONv2 and ExportBinaryBuffer.
    /// </summary>
    public GltfAsset(List<Tuple<List<GltfMeshPrimitiveData>, string, HashSet<Transform>>> meshData, List<ElviDexMaterial> mesh_materials, bool bText)
    {
      // get the total buffer length
      // get the bufferviews containing the vertex attributes
      // get the accessors

      int num_prims = 0;
      // This first pass only counts primitives across all entries, so that dataLength can be sized
      // before any bytes are read.
      for(int i=0; i<meshData.Count; i++)
      {
        for(int j=0; j<meshData[i].Item1.Count; j++)
        {
          num_prims++;
        }
      }

      int totalBufferLength = 0;
      int[] dataLength = new int[num_prims];
      int index = 0;
      // Records each block's length in the flattened order also used for copying and for view
      // offsets; e.g. entries holding 2 and 1 primitives fill dataLength[0], [1] and [2].
      for(ushort i=0; i<meshData.Count; i++)
      {
        for(int j=0; j<meshData[i].Item1.Count; j++)
        {
          dataLength[index] = meshData[i].Item1[j].data.Length;
          totalBufferLength += dataLength[index];
          index++;
        }
      }

      // seperating this out, because otherwise we'll just have to do this twice or refactor lots of things. still a bit ugly.
      if(!bText)
      {
        // Raw mode: one array of exactly totalBufferLength bytes takes all blocks back to back.
        GltfBuffer buffer = new GltfBuffer((uint)totalBufferLength, GltfBufferTypes.GltfBufferTypeBinary);
        buffer.binaryContent = new byte[totalBufferLength];

        int offset = 0;

        index = 0;
        for(ushort i=0; i<meshData.Count; i++)
        {
          for(ushort j=0; j<meshData[i].Item1.Count; j++)
          {
            // offset grows by each block's length, so block k starts at the sum of the lengths
            // before it; e.g. blocks of 300 and 120 bytes land at 0 and 300.
            Buffer.BlockCopy(meshData[i].Item1[j].data, 0, buffer.binaryContent, offset, dataLength[index]);
            offset += dataLength[index];
            index++;
          }
        }

        buffers.Add(buffer);
      }
      else
      {
        // Text mode writes the same joined bytes into a stream and stores them base64-encoded;
        // binaryContent is not assigned in this branch.
        MemoryStream bufferData = new MemoryStream();

        for(ushort i=0; i<meshData.Count; i++)
        {
          for(ushort j=0; j<meshData[i].Item1.Count; j++)
          {
            bufferData.Write(meshData[i].Item1[j].data, 0, meshData[i].Item1[j].data.Length);
          }
        }

        GltfBuffer buffer = new GltfBuffer((uint)totalBufferLength, GltfBufferTypes.GltfBufferTypeText);
        buffer.base64Content = Convert.ToBase64String(bufferData.ToArray());

        buffers.Add(buffer);
      }

      // loop over all primitives - "meshes" in gltf
      // create the accessors
      UInt32 lastOffset = 0;

      // lastOffset is the running position in the shared buffer and grows only by sections that
      // get a view, so it follows the copied layout when each block's sections fill it from byte 0
      // to its end. nodeIndex counts finished entries, which equals the position of the mesh
      // appended for this entry.
      int nodeIndex = 0;

      for (ushort i = 0; i < meshData.Count; i++)
      {
        List<GltfMeshPrimitiveData> currentPrimList = meshData[i].Item1;
        String currentPrimListName = meshData[i].Item2;
        HashSet<Rhino.Geometry.Transform> instanceTransforms = meshData[i].Item3;

        // One mesh per entry; each block in the entry becomes one of its primitives.
        GltfMesh m = new GltfMesh();
        m.name = currentPrimListName;

        for (ushort j = 0; j < currentPrimList.Count; j++)
        {
          // prepare to create a node
          GltfPrimitive p = new GltfPrimitive();

          // shortcut
          GltfMeshPrimitiveData primdata = currentPrimList[j];

          // create buffer view for the vertex coordinates - always exists
          GltfBufferView bvVertexCoordinates = new GltfBufferView();
          // Positions take bytes 0 up to normalByteOffset of the block, so that offset is also
          // their length. Every view points at buffer 0, the only buffer the constructor creates.
          bvVertexCoordinates.bufferIndex = 0;
          bvVertexCoordinates.byteLength = primdata.normalByteOffset;
          bvVertexCoordinates.byteOffset = (int)lastOffset;
          bvVertexCoordinates.target = GltfBufferViewTypes.GltfBufferViewTypeArrayBuffer;
          bufferViews.Add(bvVertexCoordinates);

          lastOffset += (UInt32)primdata.normalByteOffset;

          // create accessor for the vertex coordinates
          GltfAccessor accessorVertexCoordinates = new GltfAccessor();
          accessorVertexCoordinates.bufferViewIndex = (short)(bufferViews.Count - 1);
          accessorVertexCoordinates.byteOffset = 0;
          accessorVertexCoordinates.byteStride = 3 * sizeof(float);
          accessorVertexCoordinates.componentType = GltfComponentTypes.GltfComponentTypeFloat;
          // Count is bytes divided by 12, one vec3 of floats per vertex; e.g. a normalByteOffset
          // of 1200 gives 100 vertices.
          accessorVertexCoordinates.count = (UInt32)(primdata.normalByteOffset / (3 * sizeof(float)));
          accessorVertexCoordinates.type = GltfAccessorTypes.GltfAccessorTypeVec3;
          // The bounds arrive already computed with the block. GetJSON writes them for float
          // vector accessors, and GetJSONv2 writes them for positions only.
          accessorVertexCoordinates.min = primdata.positionsMin;
          accessorVertexCoordinates.max = primdata.positionsMax;

          accessors.Add(accessorVertexCoordinates);

          // The primitive refers to the accessor by its position in accessors, which is the last
          // one added.
          p.attributeAccessorIndexPosition = (short)(accessors.Count - 1);

          //quickfix to make gltf exporter work when indices are not stored
          int normalsByteLength = primdata.texcoordByteOffset - primdata.normalByteOffset;
          if (normalsByteLength < 0)
          {
            normalsByteLength = 0;
          }
          // create buffer view for the vertex normals
          if (normalsByteLength > 0)
          {
            GltfBufferView bvVertexNormals = new GltfBufferView();
            bvVertexNormals.bufferIndex = 0;
            bvVertexNormals.byteLength = normalsByteLength;
            bvVertexNormals.byteOffset = (int)lastOffset;
            bvVertexNormals.target = GltfBufferViewTypes.GltfBufferViewTypeArrayBuffer;
            bufferViews.Add(bvVertexNormals);

            lastOffset += (UInt32)normalsByteLength;

            // create accessor for the vertex normals
            GltfAccessor accessorVertexNormals = new GltfAccessor();
            accessorVertexNormals.bufferViewIndex = (short)(bufferViews.Count - 1);
            accessorVertexNormals.byteOffset = 0;
            accessorVertexNormals.byteStride = 3 * sizeof(float);
            accessorVertexNormals.componentType = GltfComponentTypes.GltfComponentTypeFloat;
            // Same arithmetic as for positions: 1200 bytes of normals give 100 vectors.
            accessorVertexNormals.count = (UInt32)(normalsByteLength / (3 * sizeof(float)));
            accessorVertexNormals.type = GltfAccessorTypes.GltfAccessorTypeVec3;
            accessorVertexNormals.min = primdata.normalsMin;
            accessorVertexNormals.max = primdata.normalsMax;
            accessors.Add(accessorVertexNormals);

            p.attributeAccessorIndexNormal = (short)(accessors.Count - 1);
          }

          //quickfix to make gltf exporter work when indices are not stored
          int texCoordsByteLength = primdata.colorByteOffset - primdata.texcoordByteOffset;
          if (texCoordsByteLength < 0)
          {
            texCoordsByteLength = 0;
          }
          // create buffer view for the vertex texcoords
          if (texCoordsByteLength > 0)
          {
            GltfBufferView bvVertexTexCoords = new GltfBufferView();
            bvVertexTexCoords.bufferIndex = 0;
            bvVertexTexCoords.byteLength = texCoordsByteLength;
            bvVertexTexCoords.byteOffset = (int)lastOffset;
            bvVertexTexCoords.target = GltfBufferViewTypes.GltfBufferViewTypeArrayBuffer;
            bufferViews.Add(bvVertexTexCoords);

            lastOffset += (UInt32)texCoordsByteLength;

            // create accessor for the vertex texcoords
            GltfAccessor accessorTexCoords = new GltfAccessor();
            accessorTexCoords.bufferViewIndex = (short)(bufferViews.Count - 1);
            accessorTexCoords.byteOffset = 0;
            accessorTexCoords.byteStride = 2 * sizeof(float);
            accessorTexCoords.componentType = GltfComponentTypes.GltfComponentTypeFloat;
            // Two floats, 8 bytes, per coordinate pair, so 800 bytes give 100 pairs.
            accessorTexCoords.count = (UInt32)(texCoordsByteLength / (2 * sizeof(float)));
            accessorTexCoords.type = GltfAccessorTypes.GltfAccessorTypeVec2;
            accessorTexCoords.min = primdata.texCoordsMin;
            accessorTexCoords.max = primdata.texCoordsMax;
            accessors.Add(accessorTexCoords);

            p.attributeAccessorIndexTexcoord = (short)(accessors.Count - 1);
          }

          //quickfix to make gltf exporter work when indices are not stored
          int colorsByteLength = primdata.indicesByteOffset - primdata.colorByteOffset;
          if (colorsByteLength < 0)
          {
            colorsByteLength = 0;
          }
          // create buffer view for the vertex colors
          if (colorsByteLength > 0)
          {
            GltfBufferView bvVertexColor = new GltfBufferView();
            bvVertexColor.bufferIndex = 0;
            bvVertexColor.byteLength = colorsByteLength;
            bvVertexColor.byteOffset = (int)lastOffset;
            bvVertexColor.target = GltfBufferViewTypes.GltfBufferViewTypeArrayBuffer;
            bufferViews.Add(bvVertexColor);

            lastOffset += (UInt32)colorsByteLength;

            // create accessor for the vertex colors
            GltfAccessor accessorColor = new GltfAccessor();
            accessorColor.bufferViewIndex = (short)(bufferViews.Count - 1);
            accessorColor.byteOffset = 0;
            // Colors are three unsigned bytes per vertex with no padding, so 300 bytes give 100
            // colors. GetJSONv2 widens each to four bytes.
            accessorColor.byteStride = 3 * sizeof(byte);
            accessorColor.componentType = GltfComponentTypes.GltfComponentTypeUnsignedByte;
            accessorColor.count = (UInt32)(colorsByteLength / (3 * sizeof(byte)));
            accessorColor.type = GltfAccessorTypes.GltfAccessorTypeVec3;
            // No bounds are kept for colors, so GetJSON writes no min or max for them.
            accessorColor.min = null;
            accessorColor.max = null;
            accessors.Add(accessorColor);

            p.attributeAccessorIndexColor = (short)(accessors.Count - 1);
          }

          //quickfix to make gltf exporter work when indices are not stored
          int indicesByteLength = primdata.data.Length - primdata.indicesByteOffset;
          if (indicesByteLength < 0)
          {
            indicesByteLength = 0;
          }
          
          // create buffer view for the vertex indices
          if (indicesByteLength > 0)
          {
            GltfBufferView bvIndices = new GltfBufferView();
            bvIndices.bufferIndex = 0;
            bvIndices.byteLength = indicesByteLength;
            bvIndices.byteOffset = (int)lastOffset;
            // Index views use the element array target; every other view uses the array buffer
            // target.
            bvIndices.target = GltfBufferViewTypes.GltfBufferViewTypeElementArrayBuffer;
            bufferViews.Add(bvIndices);

            lastOffset += (UInt32)indicesByteLength;

            // create accessor for the vertex indices
            GltfAccessor accessorIndices = new GltfAccessor();
            accessorIndices.bufferViewIndex = (short)(bufferViews.Count - 1);
            accessorIndices.byteOffset = 0;
            accessorIndices.byteStride = primdata.bytesPerIndex;
            // Two bytes per index maps to unsigned short, and any other width maps to the Int
            // component type, which GetJSONv2 writes as unsigned int. E.g. 600 bytes at 2 bytes
            // each give 300 indices, or 100 triangles.
            if (primdata.bytesPerIndex == 2)
              accessorIndices.componentType = GltfComponentTypes.GltfComponentTypeUnsignedShort;
            else
              accessorIndices.componentType = GltfComponentTypes.GltfComponentTypeInt;
            accessorIndices.count = (UInt32)(indicesByteLength / (primdata.bytesPerIndex));
            accessorIndices.type = GltfAccessorTypes.GltfAccessorTypeScalar;
            accessors.Add(accessorIndices);

            p.accessorIndexIndices = (short)(accessors.Count - 1);
          }

          // Only a non-negative index is copied onto the primitive; the writers emit a material
          // only for values above -1.
          if (primdata.materialIndex >= 0)
            p.materialIndex = primdata.materialIndex;

          // complete the mesh primitive
          m.primitives.Add(p);
        }

        // add the mesh
        meshes.Add(m);

        // add another node
        // create as many nodes as there are instances
        if (instanceTransforms == null)
        {
          // Without instance transforms the entry gets a single node with no matrix, referring to
          // the mesh just added.
          GltfNode n = new GltfNode();
          n.name = currentPrimListName;
          n.meshIndices.Add((ushort)nodeIndex);
          nodes.Add(n);
        }
        else
        {
          // One node per transform, all sharing the same mesh. Equal transforms are held once by
          // the set, and an empty set adds no node for this mesh.
          foreach(Rhino.Geometry.Transform t in instanceTransforms)
          {
            GltfNode n = new GltfNode();
            n.name = currentPrimListName;
            n.meshIndices.Add((ushort)nodeIndex);
            // ToFloatArray(false) gives the 16 values in column-major order, the order glTF uses
            // for node matrices; true in Item1 marks the matrix as present for the writers.
            n.matrix = new Tuple<bool,float[]>(true, t.ToFloatArray(false));
            nodes.Add(n);
          }
        }

        // Advanced once per entry, however many nodes were added, so it keeps matching
        // meshes.Count.
        nodeIndex++;
      }

      // Materials are built in mesh_materials order so primitive material indices resolve against
      // it.
      foreach (ElviDexMaterial mesh_mat in mesh_materials)
      {
        // A 1.0 material using the common-materials Blinn extension.
        GltfMaterial mat = new GltfMaterial("1.0");
        mat.isCommonExtension = true;
        mat.extension = GltfCommonMaterials.BLINN;

        System.Drawing.Color col = mesh_mat.color;
        // Channels are scaled from 0–255 to 0–1; e.g. R 128 gives about 0.502. This color stands
        // when there is no Rhino material.
        mat.setDiffuse(new float[] { (float)(col.R / 255.0), (float)(col.G / 255.0), (float)(col.B / 255.0), (float)(col.A / 255.0) });

        if (mesh_mat.rhmaterial != null)
        {
          // A Rhino material replaces the diffuse color and adds specular, emission and ambient
          // colors scaled the same way.
          col = mesh_mat.rhmaterial.Diffuse;
          mat.setDiffuse(new float[] { (float)(col.R / 255.0), (float)(col.G / 255.0), (float)(col.B / 255.0), (float)(col.A / 255.0) });
          col = mesh_mat.rhmaterial.Specular;
          mat.setSpecular(new float[] { (float)(col.R / 255.0), (float)(col.G / 255.0), (float)(col.B / 255.0), (float)(col.A / 255.0) });
          col = mesh_mat.rhmaterial.Emission;
          mat.setEmission(new float[] { (float)(col.R / 255.0), (float)(col.G / 255.0), (float)(col.B / 255.0), (float)(col.A / 255.0) });
          col = mesh_mat.rhmaterial.Ambient;
          mat.setAmbient(new float[] { (float)(col.R / 255.0), (float)(col.G / 255.0), (float)(col.B / 255.0), (float)(col.A / 255.0) });
          // Shine is multiplied by 100; e.g. 0.5 becomes 50.
          mat.setShininess((float)mesh_mat.rhmaterial.Shine * 100f);
          // Rhino transparency is turned into opacity: 0.25 becomes 0.75.
          mat.setTransparency((float)(1.0 - mesh_mat.rhmaterial.Transparency));
        }
        materials.Add(mat);
      }

      // add a default scene containing all nodes
      GltfScene scene = new GltfScene();

      // The one scene lists every node by index, so every instance is part of the default scene.
      for (ushort i = 0; i < nodes.Count; i++)
        scene.NodeIndices.Add(i);

      // The scene's name is also its key and its default-scene reference in GetJSON.
      scene.name = "defaultScene";

      scenes.Add(scene);

      sceneIndex = 0;
    }

    /// <summary>
    /// Returns a buffer's binaryContent, or an empty array when index is at or past the end.
    /// </summary>
    public byte[] GetBinaryBuffer(int index)
    {
      if (index >= buffers.Count)
        return new byte[0];

      return buffers[index].binaryContent;
    }

    /// <summary>
    /// Counts all buffers, raw or text alike.
    /// </summary>
    public int BinaryBufferCount()
    {
      return buffers.Count;
    }

    /// <summary>
    /// Writes glTF 1.0 JSON in which each top-level collection is an object keyed by generated ids
    /// such as accessor_0 or node_2, and references use those ids. binaryUris gives, by buffer
    /// index, the uri of each raw buffer in the non-binary case. forBinaryGltf points every view at
    /// the embedded binary_glTF buffer and drops uris. Always returns true.
    /// </summary>
    public bool GetJSON(ref String jsonString, List<String> binaryUris, bool forBinaryGltf = false)
    {
      StringBuilder sb = new StringBuilder();

      using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
      {
        writer.WriteStartObject();

        // start of accessors
        writer.WritePropertyName("accessors");
        writer.WriteStartObject();
        for (int i = 0; i < accessors.Count; i++)
        {
          // Ids come from list positions, so they match the indices stored on primitives, views
          // and nodes.
          writer.WritePropertyName("accessor_" + i.ToString());
          writer.WriteStartObject();
          writer.WritePropertyName("bufferView");
          writer.WriteValue("bufferView_" + accessors[i].bufferViewIndex);
          writer.WritePropertyName("byteOffset");
          writer.WriteValue(accessors[i].byteOffset);
          writer.WritePropertyName("byteStride");
          writer.WriteValue(accessors[i].byteStride);
          writer.WritePropertyName("componentType");
          writer.WriteValue((int)(accessors[i].componentType));
          writer.WritePropertyName("count");
          writer.WriteValue(accessors[i].count);

          // Bounds are written only for float VEC2, VEC3 and VEC4 accessors that have them: two
          // components always, a third for VEC3 and VEC4, and a fourth for VEC4.
          if (accessors[i].componentType == GltfComponentTypes.GltfComponentTypeFloat)
          {
            if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec2 ||
                accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec3 ||
                accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec4)
            {
              if (accessors[i].max != null)
              {
                writer.WritePropertyName("max");
                writer.WriteStartArray();
                for (int j = 0; j < 2; j++)
                  writer.WriteValue(accessors[i].max[j]);
                if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec3 ||
                    accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec4)
                {
                  writer.WriteValue(accessors[i].max[2]);
                  if(accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec4)
                    writer.WriteValue(accessors[i].max[3]);
                }
                writer.WriteEndArray();
              }
              if (accessors[i].min != null)
              {
                writer.WritePropertyName("min");
                writer.WriteStartArray();
                for (int j = 0; j < 2; j++)
                  writer.WriteValue(accessors[i].min[j]);
                if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec3 ||
                    accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec4)
                {
                  writer.WriteValue(accessors[i].min[2]);
                  if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec4)
                    writer.WriteValue(accessors[i].min[3]);
                }
                writer.WriteEndArray();
              }
            }
          }

          writer.WritePropertyName("type");

          // Maps the accessor type to its glTF string; any unmatched value is written as an empty
          // string.
          if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeMat2)
            writer.WriteValue("MAT2");
          else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeMat3)
            writer.WriteValue("MAT3");
          else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeMat4)
            writer.WriteValue("MAT4");
          else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec2)
            writer.WriteValue("VEC2");
          else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec3)
            writer.WriteValue("VEC3");
          else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec4)
            writer.WriteValue("VEC4");
          else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeScalar)
            writer.WriteValue("SCALAR");
          else
            writer.WriteValue("");

          writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // end of accessors

        // start of animations
        writer.WritePropertyName("animations");
        // Animations are always written as an empty object.
        writer.WriteStartObject();
        writer.WriteEndObject();
        // end of animations

        // start of asset
        writer.WritePropertyName("asset");
        // The asset block declares a WebGL profile and format version 1.
        writer.WriteStartObject();
        writer.WritePropertyName("generator");
        writer.WriteValue("ElviDexGltfWriter");
        writer.WritePropertyName("premultipliedAlpha");
        writer.WriteValue(true);
        writer.WritePropertyName("profile");
        writer.WriteStartObject();
        writer.WritePropertyName("api");
        writer.WriteValue("WebGL");
        writer.WritePropertyName("version");
        writer.WriteValue("1.0.2");
        writer.WriteEndObject();
        writer.WritePropertyName("version");
        writer.WriteValue(1);
        writer.WriteEndObject();
        // end of asset

        // start of bufferViews
        writer.WritePropertyName("bufferViews");
        writer.WriteStartObject();
        for (int i = 0; i < bufferViews.Count; i++)
        {
          writer.WritePropertyName("bufferView_" + i.ToString());
          writer.WriteStartObject();
          writer.WritePropertyName("buffer");
          // In binary mode every view names the embedded binary buffer; otherwise the name is
          // buffer_ plus its buffer index.
          if (!forBinaryGltf)
            writer.WriteValue("buffer_" + bufferViews[i].bufferIndex);
          else
            writer.WriteValue("binary_glTF");
          writer.WritePropertyName("byteLength");
          writer.WriteValue(bufferViews[i].byteLength);
          writer.WritePropertyName("byteOffset");
          writer.WriteValue(bufferViews[i].byteOffset);
          writer.WritePropertyName("target");
          writer.WriteValue((int)bufferViews[i].target);
          writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // end of bufferViews

        // start of buffers
        writer.WritePropertyName("buffers");
        writer.WriteStartObject();
        // In binary mode each buffer is written under the same binary_glTF key, so that form
        // expects a single buffer.
        for (UInt16 i = 0; i < buffers.Count; i++)
        {
          if (!forBinaryGltf)
            writer.WritePropertyName("buffer_" + i.ToString());
          else
            writer.WritePropertyName("binary_glTF");

          writer.WriteStartObject();
          writer.WritePropertyName("byteLength");
          writer.WriteValue(buffers[i].byteLength);
          writer.WritePropertyName("type");
          writer.WriteValue("arraybuffer");

          if (!forBinaryGltf)
          {
            writer.WritePropertyName("uri");
            // Raw buffers take their uri from binaryUris at the same index, so the list needs an
            // entry at each raw buffer's index. Text buffers are written as a base64 data URI.
            if (buffers[i].type == GltfBufferTypes.GltfBufferTypeBinary)
              writer.WriteValue(binaryUris[i]);
            else
              writer.WriteValue("data:application/octet-stream;base64," + buffers[i].base64Content);
          }
          writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // end of buffers

        // begin of materials
        writer.WritePropertyName("materials");
        writer.WriteStartObject();
        for (UInt16 i = 0; i < materials.Count; i++)
        {
          writer.WritePropertyName("material_" + i.ToString());
          // Each material writes its own object through the shared writer.
          materials[i].write(writer);
        }
        writer.WriteEndObject();
        // end of materials

        // begin of techniques - used in materials
        writer.WritePropertyName("techniques");
        writer.WriteStartObject();
        // Each technique writes attribute, parameter, program, state and uniform sections; with an
        // empty list this loop writes nothing.
        for (UInt16 i = 0; i < techniques.Count; i++)
        {
          writer.WritePropertyName("technique_" + i.ToString());
          writer.WriteStartObject();

          // write technique attributes
          writer.WritePropertyName("attributes");
          writer.WriteStartObject();
          for (int j = 0; j < techniques[i].attributes.Count; j++)
          {
            writer.WritePropertyName(techniques[i].attributes[j].Item1);
            writer.WriteValue(techniques[i].attributes[j].Item2);
          }
          writer.WriteEndObject();

          // write technique parameters
          writer.WritePropertyName("parameters");
          writer.WriteStartObject();
          for (int j = 0; j < techniques[i].parameters.Count; j++)
          {
            writer.WritePropertyName(techniques[i].parameters[j].name);
            writer.WriteStartObject();

            // write parameter
            if (techniques[i].parameters[j].semantic != "")
            {
              writer.WritePropertyName("semantic");
              writer.WriteValue(techniques[i].parameters[j].semantic);
            }

            writer.WritePropertyName("type");
            // Enum values are written as decimal strings through the d format.
            writer.WriteValue(((UInt16)techniques[i].parameters[j].type).ToString("d"));
            writer.WriteEndObject();
          }
          writer.WriteEndObject();

          // write program if it exists already at the time of writing gltf
          if (techniques[i].program < programs.Count)
          {
            writer.WritePropertyName("program");
            writer.WriteValue("program_" + techniques[i].program.ToString());
          }

          writer.WritePropertyName("states");
          writer.WriteStartObject();
          writer.WritePropertyName("enable");
          writer.WriteStartArray();

          for (int j = 0; j < techniques[i].enabledStates.Count; j++)
            writer.WriteValue(((UInt16)techniques[i].enabledStates[j]).ToString("d"));

          writer.WriteEndArray();
          writer.WriteEndObject();

          writer.WritePropertyName("uniforms");
          writer.WriteStartObject();
          for (int j = 0; j < techniques[i].uniforms.Count; j++)
          {
            writer.WritePropertyName(techniques[i].uniforms[j].Item1);
            writer.WriteValue(techniques[i].uniforms[j].Item2);
          }
          writer.WriteEndObject();

          writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // end of techniques

        // begin of programs - for webgl shaders
        writer.WritePropertyName("programs");
        writer.WriteStartObject();
        for (UInt16 i = 0; i < programs.Count; i++)
        {
          writer.WritePropertyName("program_" + i.ToString());
          writer.WriteStartObject();
          writer.WritePropertyName("attributes");
          writer.WriteStartArray();
          for (int j = 0; j < programs[i].attributes.Count; j++)
            writer.WriteValue(programs[i].attributes[j]);
          writer.WriteEndArray();

          // A shader reference is written only when its index is in range and that shader has the
          // matching type.
          if (programs[i].fragmentShader < shaders.Count && shaders[programs[i].fragmentShader].type == GltfShaderTypes.GltfFragmentShader)
          {
            writer.WritePropertyName("fragmentShader");
            writer.WriteValue("shader_" + programs[i].fragmentShader);
          }
          if (programs[i].vertexShader < shaders.Count && shaders[programs[i].vertexShader].type == GltfShaderTypes.GltfVertexShader)
          {
            writer.WritePropertyName("vertexShader");
            writer.WriteValue("shader_" + programs[i].vertexShader);
          }
          writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // end of programs

        // begin of shaders - referred to by programs
        writer.WritePropertyName("shaders");
        writer.WriteStartObject();
        for (UInt16 i = 0; i < shaders.Count; i++)
        {
          writer.WritePropertyName("shader_" + i.ToString());
          writer.WriteStartObject();
          writer.WritePropertyName("type");
          writer.WriteValue(((UInt16)shaders[i].type).ToString("d"));
          writer.WritePropertyName("uri");
          writer.WriteValue(shaders[i].shaderURI);
          writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // end of shaders
        
        // begin of cameras
        writer.WritePropertyName("cameras");
        writer.WriteStartObject();
        for (UInt16 i = 0; i < cameras.Count; i++)
        {
          writer.WritePropertyName("camera_" + i.ToString());
          writer.WriteStartObject();
          writer.WritePropertyName("name");
          writer.WriteValue(cameras[i].name);

          // Any camera type other than perspective is written as orthographic.
          if (cameras[i].type == GltfCameraTypes.GltfCameraTypePerspective)
          {
            writer.WritePropertyName("perspective");
            writer.WriteStartObject();
            writer.WritePropertyName("aspect_ratio");
            writer.WriteValue(cameras[i].perspectiveAspectRatio);
            writer.WritePropertyName("yfov");
            writer.WriteValue(cameras[i].perspectiveYfov);
            writer.WritePropertyName("zfar");
            writer.WriteValue(cameras[i].Zfar);
            writer.WritePropertyName("znear");
            writer.WriteValue(cameras[i].Znear);
            writer.WriteEndObject();
            writer.WritePropertyName("type");
            writer.WriteValue("perspective");
          }
          else
          {
            writer.WritePropertyName("orthographic");
            writer.WriteStartObject();
            writer.WritePropertyName("xmag");
            writer.WriteValue(cameras[i].orthographicXmag);
            writer.WritePropertyName("ymag");
            writer.WriteValue(cameras[i].orthographicYmag);
            writer.WritePropertyName("zfar");
            writer.WriteValue(cameras[i].Zfar);
            writer.WritePropertyName("znear");
            writer.WriteValue(cameras[i].Znear);
            writer.WriteEndObject();
            writer.WritePropertyName("type");
            writer.WriteValue("orthographic");
          }

          writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // end of cameras

        // start of meshes
        writer.WritePropertyName("meshes");
        writer.WriteStartObject();
        for (UInt16 i = 0; i < meshes.Count; i++)
        {
          writer.WritePropertyName("mesh_" + i.ToString());
          writer.WriteStartObject();
          writer.WritePropertyName("name");
          writer.WriteValue(meshes[i].name);
          writer.WritePropertyName("primitives");
          writer.WriteStartArray();
          // Attributes are written only for accessor indices above -1, using the glTF 1.0 names
          // for position, normal, texcoord, color and weight.
          foreach (GltfPrimitive p in meshes[i].primitives)
          {
            writer.WriteStartObject();
            writer.WritePropertyName("attributes");
            writer.WriteStartObject();

            if (p.attributeAccessorIndexPosition > -1)
            {
              writer.WritePropertyName("POSITION");
              writer.WriteValue("accessor_" + p.attributeAccessorIndexPosition);
            }

            if (p.attributeAccessorIndexNormal > -1)
            {
              writer.WritePropertyName("NORMAL");
              writer.WriteValue("accessor_" + p.attributeAccessorIndexNormal);
            }

            if (p.attributeAccessorIndexTexcoord > -1)
            {
              writer.WritePropertyName("TEXCOORD_0");
              writer.WriteValue("accessor_" + p.attributeAccessorIndexTexcoord);
            }

            if (p.attributeAccessorIndexColor > -1)
            {
              writer.WritePropertyName("COLOR");
              writer.WriteValue("accessor_" + p.attributeAccessorIndexColor);
            }

            if (p.attributeAccessorIndexWeight > -1)
            {
              writer.WritePropertyName("WEIGHT");
              writer.WriteValue("accessor_" + p.attributeAccessorIndexWeight);
            }

            writer.WriteEndObject();

            if (p.accessorIndexIndices > -1)
            {
              writer.WritePropertyName("indices");
              writer.WriteValue("accessor_" + p.accessorIndexIndices);
            }

            if (p.materialIndex > -1)
            {
              writer.WritePropertyName("material");
              writer.WriteValue("material_" + p.materialIndex);
            }

            writer.WritePropertyName("mode");
            writer.WriteValue(4); // hard coded, because the exporter is working with triangle meshes only

            writer.WriteEndObject();
          }
          writer.WriteEndArray();
          writer.WriteEndObject(); // end of currently exported mesh
        }
        writer.WriteEndObject();
        // end of meshes

        // start of nodes
        writer.WritePropertyName("nodes");
        writer.WriteStartObject();
        for (UInt16 i = 0; i < nodes.Count; i++)
        {
          writer.WritePropertyName("node_" + i.ToString());
          writer.WriteStartObject();
          writer.WritePropertyName("name");
          writer.WriteValue(nodes[i].name);

          // hard coded empty children list, because the exporter 
          // is not supporting children nodes as of this day

          writer.WritePropertyName("children");
          writer.WriteStartArray();
          writer.WriteEndArray();

          // Each transform part is written only when its Item1 flag is set; the constructor sets
          // only the matrix.
          if (nodes[i].matrix.Item1)
          {
            writer.WritePropertyName("matrix");
            writer.WriteStartArray();
            for (UInt16 j = 0; j < 16; j++)
              writer.WriteValue(nodes[i].matrix.Item2[j]);
            writer.WriteEndArray();
          }

          if (nodes[i].rotation.Item1)
          {
            writer.WritePropertyName("rotation");
            writer.WriteStartArray();
            for (UInt16 j = 0; j < 4; j++)
              writer.WriteValue(nodes[i].rotation.Item2[j]);
            writer.WriteEndArray();
          }

          if (nodes[i].translation.Item1)
          {
            writer.WritePropertyName("translation");
            writer.WriteStartArray();
            for (UInt16 j = 0; j < 3; j++)
              writer.WriteValue(nodes[i].translation.Item2[j]);
            writer.WriteEndArray();
          }

          if (nodes[i].scale.Item1)
          {
            writer.WritePropertyName("scale");
            writer.WriteStartArray();
            for (UInt16 j = 0; j < 3; j++)
              writer.WriteValue(nodes[i].scale.Item2[j]);
            writer.WriteEndArray();
          }

          // glTF 1.0 nodes take a list of meshes, written here as mesh ids.
          if (nodes[i].meshIndices.Count > 0)
          {
            writer.WritePropertyName("meshes");
            writer.WriteStartArray();
            for (int j = 0; j < nodes[i].meshIndices.Count; j++)
              writer.WriteValue("mesh_" + nodes[i].meshIndices[j]);
            writer.WriteEndArray();
          }

          if (nodes[i].cameraIndex > -1)
          {
            writer.WritePropertyName("camera");
            writer.WriteValue("camera_" + nodes[i].cameraIndex);
          }

          writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // end of nodes

        // start of scenes
        if (sceneIndex < scenes.Count)
        {
          // The default scene is named by its key, which is the scene's name.
          writer.WritePropertyName("scene");
          writer.WriteValue(scenes[sceneIndex].name);
        }

        writer.WritePropertyName("scenes");
        writer.WriteStartObject();
        for (UInt16 i = 0; i < scenes.Count; i++)
        {
          // Scenes are keyed by their name rather than a generated id, matching the scene property
          // above.
          writer.WritePropertyName(scenes[i].name);
          writer.WriteStartObject();

          writer.WritePropertyName("nodes");
          writer.WriteStartArray();

          for (UInt16 j = 0; j < scenes[i].NodeIndices.Count; j++)
            writer.WriteValue("node_" + scenes[i].NodeIndices[j]);

          writer.WriteEndArray();
          writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // end of scenes

        writer.WriteEndObject();
        // The string is assigned only after the root object is closed.
        jsonString = sb.ToString();
      }

      return true;
    }

    /// <summary>Writes the asset as glTF 2.0 JSON, with all binary data in one buffer as a base64 data URI</summary>
    /// <remarks>Each buffer view starts on a 4-byte boundary; vertex colors take 4 bytes each (byteStride 4)</remarks>
    public bool GetJSONv2(ref String jsonString)
    {
      // Only a raw first buffer can be laid out again, so an asset with no buffers or a text-mode
      // buffer returns false and leaves jsonString as it was.
      if (BinaryBufferCount() < 1 || buffers[0].type != GltfBufferTypes.GltfBufferTypeBinary)
        return false;

      byte[] source = buffers[0].binaryContent;
      // colorViews flags views holding vertex colors, found through each primitive's color
      // accessor. positionAccessors collects position accessor indices, the only accessors that
      // get min and max here.
      bool[] colorViews = new bool[bufferViews.Count];
      List<int> positionAccessors = new List<int>();
      foreach (GltfMesh m in meshes)
      {
        foreach (GltfPrimitive p in m.primitives)
        {
          if (p.attributeAccessorIndexColor > -1)
            colorViews[accessors[p.attributeAccessorIndexColor].bufferViewIndex] = true;
          positionAccessors.Add(p.attributeAccessorIndexPosition);
        }
      }

      // lay out the buffer views again
      MemoryStream data = new MemoryStream();
      int[] viewOffsets = new int[bufferViews.Count];
      int[] viewLengths = new int[bufferViews.Count];
      // Views are copied in order into a new stream, each starting on a 4-byte boundary; e.g. a
      // 6-byte index view ending at 1206 leaves the next view at 1208, after two zero bytes.
      for (int i = 0; i < bufferViews.Count; i++)
      {
        while (data.Length % 4 != 0)
          data.WriteByte(0);
        viewOffsets[i] = (int)data.Length;
        if (colorViews[i])
        {
          // Color views are widened from 3 to 4 bytes per color by appending a zero byte, because
          // glTF 2.0 vertex attribute strides must be multiples of 4; e.g. 9 bytes become 12. A
          // trailing partial color is not copied.
          for (int j = 0; j + 3 <= bufferViews[i].byteLength; j += 3)
          {
            data.Write(source, bufferViews[i].byteOffset + j, 3);
            data.WriteByte(0);
          }
        }
        else
          data.Write(source, bufferViews[i].byteOffset, bufferViews[i].byteLength);
        // Lengths are measured after writing, so widened views report their new size.
        viewLengths[i] = (int)data.Length - viewOffsets[i];
      }

      StringBuilder sb = new StringBuilder();

      using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
      {
        writer.WriteStartObject();

        // start of asset
        writer.WritePropertyName("asset");
        writer.WriteStartObject();
        writer.WritePropertyName("generator");
        writer.WriteValue("ElviDexGltfWriter");
        writer.WritePropertyName("version");
        writer.WriteValue("2.0");
        writer.WriteEndObject();
        // end of asset

        // start of accessors
        writer.WritePropertyName("accessors");
        writer.WriteStartArray();
        for (int i = 0; i < accessors.Count; i++)
        {
          writer.WriteStartObject();
          writer.WritePropertyName("bufferView");
          // Version 2.0 references are plain integer indices, which equal the list positions used
          // by the constructor.
          writer.WriteValue(accessors[i].bufferViewIndex);
          writer.WritePropertyName("byteOffset");
          writer.WriteValue(accessors[i].byteOffset);
          writer.WritePropertyName("componentType");
          // The Int component type is written as unsigned int, the type glTF 2.0 accepts for
          // indices.
          if (accessors[i].componentType == GltfComponentTypes.GltfComponentTypeInt)
            writer.WriteValue((int)GltfComponentTypes.GltfComponentTypeUnsignedInt);
          else
            writer.WriteValue((int)accessors[i].componentType);
          // Unsigned byte data, used here for colors, is flagged normalized so that 0–255 reads as
          // 0–1.
          if (accessors[i].componentType == GltfComponentTypes.GltfComponentTypeUnsignedByte)
          {
            writer.WritePropertyName("normalized");
            writer.WriteValue(true);
          }
          // Counts are unchanged by widening; the stride of 4 on the color view tells readers to
          // skip the padding byte.
          writer.WritePropertyName("count");
          writer.WriteValue(accessors[i].count);

          // glTF 2.0 requires bounds on position accessors; exactly three components are written
          // for each.
          if (positionAccessors.Contains(i))
          {
            writer.WritePropertyName("max");
            writer.WriteStartArray();
            for (int j = 0; j < 3; j++)
              writer.WriteValue(accessors[i].max[j]);
            writer.WriteEndArray();
            writer.WritePropertyName("min");
            writer.WriteStartArray();
            for (int j = 0; j < 3; j++)
              writer.WriteValue(accessors[i].min[j]);
            writer.WriteEndArray();
          }

          writer.WritePropertyName("type");
          // Any type other than the vectors is written as SCALAR, which covers the index
          // accessors.
          if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec2)
            writer.WriteValue("VEC2");
          else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec3)
            writer.WriteValue("VEC3");
          else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec4)
            writer.WriteValue("VEC4");
          else
            writer.WriteValue("SCALAR");
          writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // end of accessors

        // start of bufferViews
        writer.WritePropertyName("bufferViews");
        writer.WriteStartArray();
        for (int i = 0; i < bufferViews.Count; i++)
        {
          writer.WriteStartObject();
          writer.WritePropertyName("buffer");
          // Every view points at the one rebuilt buffer, with offsets and lengths from the new
          // layout rather than the stored ones.
          writer.WriteValue(0);
          writer.WritePropertyName("byteLength");
          writer.WriteValue(viewLengths[i]);
          writer.WritePropertyName("byteOffset");
          writer.WriteValue(viewOffsets[i]);
          // Only color views get an explicit stride.
          if (colorViews[i])
          {
            writer.WritePropertyName("byteStride");
            writer.WriteValue(4);
          }
          writer.WritePropertyName("target");
          writer.WriteValue((int)bufferViews[i].target);
          writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // end of bufferViews

        // start of buffers
        writer.WritePropertyName("buffers");
        writer.WriteStartArray();
        writer.WriteStartObject();
        writer.WritePropertyName("byteLength");
        writer.WriteValue(data.Length);
        writer.WritePropertyName("uri");
        // The rebuilt bytes are embedded as a base64 data URI, so the JSON needs no separate file.
        writer.WriteValue("data:application/octet-stream;base64," + Convert.ToBase64String(data.ToArray()));
        writer.WriteEndObject();
        writer.WriteEndArray();
        // end of buffers

        // begin of materials, none when empty
        if (materials.Count > 0)
        {
          writer.WritePropertyName("materials");
          writer.WriteStartArray();
        }
        foreach (GltfMaterial mat in materials)
        {
          // Opacity combines the diffuse alpha with mat.transparency; e.g. alpha 1.0 and
          // transparency 0.75 give 0.75, which switches the material to BLEND mode.
          float alpha = mat.diffuse[3] * mat.transparency;
          writer.WriteStartObject();
          writer.WritePropertyName("pbrMetallicRoughness");
          writer.WriteStartObject();
          writer.WritePropertyName("baseColorFactor");
          writer.WriteStartArray();
          for (int j = 0; j < 3; j++)
            writer.WriteValue(mat.diffuse[j]);
          writer.WriteValue(alpha);
          writer.WriteEndArray();
          writer.WritePropertyName("metallicFactor");
          // Metallic is set to 0 because glTF 2.0 defaults it to 1, which would render the base
          // color as metal.
          writer.WriteValue(0.0f);
          writer.WriteEndObject();
          if (alpha < 1.0f)
          {
            writer.WritePropertyName("alphaMode");
            writer.WriteValue("BLEND");
          }
          writer.WritePropertyName("doubleSided");
          writer.WriteValue(mat.doubleSided);
          writer.WriteEndObject();
        }
        if (materials.Count > 0)
          writer.WriteEndArray();
        // end of materials

        // start of meshes
        writer.WritePropertyName("meshes");
        writer.WriteStartArray();
        foreach (GltfMesh m in meshes)
        {
          writer.WriteStartObject();
          writer.WritePropertyName("name");
          writer.WriteValue(m.name);
          writer.WritePropertyName("primitives");
          writer.WriteStartArray();
          foreach (GltfPrimitive p in m.primitives)
          {
            writer.WriteStartObject();
            writer.WritePropertyName("attributes");
            writer.WriteStartObject();
            // POSITION is written for every primitive because the constructor creates a position
            // accessor for each one.
            writer.WritePropertyName("POSITION");
            writer.WriteValue(p.attributeAccessorIndexPosition);
            if (p.attributeAccessorIndexNormal > -1)
            {
              writer.WritePropertyName("NORMAL");
              writer.WriteValue(p.attributeAccessorIndexNormal);
            }
            if (p.attributeAccessorIndexTexcoord > -1)
            {
              writer.WritePropertyName("TEXCOORD_0");
              writer.WriteValue(p.attributeAccessorIndexTexcoord);
            }
            if (p.attributeAccessorIndexColor > -1)
            {
              // Version 2.0 names the color attribute COLOR_0.
              writer.WritePropertyName("COLOR_0");
              writer.WriteValue(p.attributeAccessorIndexColor);
            }
            writer.WriteEndObject();
            if (p.accessorIndexIndices > -1)
            {
              writer.WritePropertyName("indices");
              writer.WriteValue(p.accessorIndexIndices);
            }
            if (p.materialIndex > -1)
            {
              writer.WritePropertyName("material");
              writer.WriteValue(p.materialIndex);
            }
            writer.WritePropertyName("mode");
            writer.WriteValue(4); // triangles
            writer.WriteEndObject();
          }
          writer.WriteEndArray();
          writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // end of meshes

        // start of nodes, one mesh each
        writer.WritePropertyName("nodes");
        writer.WriteStartArray();
        foreach (GltfNode n in nodes)
        {
          writer.WriteStartObject();
          writer.WritePropertyName("name");
          writer.WriteValue(n.name);
          // A 2.0 node holds one mesh, so only the first mesh index is written; the constructor
          // gives each node exactly one.
          if (n.meshIndices.Count > 0)
          {
            writer.WritePropertyName("mesh");
            writer.WriteValue(n.meshIndices[0]);
          }
          if (n.matrix.Item1)
          {
            writer.WritePropertyName("matrix");
            writer.WriteStartArray();
            for (int j = 0; j < 16; j++)
              writer.WriteValue(n.matrix.Item2[j]);
            writer.WriteEndArray();
          }
          writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // end of nodes

        // start of scenes
        writer.WritePropertyName("scene");
        // Here the default scene is an index, not a name.
        writer.WriteValue(sceneIndex);
        writer.WritePropertyName("scenes");
        writer.WriteStartArray();
        foreach (GltfScene s in scenes)
        {
          writer.WriteStartObject();
          writer.WritePropertyName("name");
          writer.WriteValue(s.name);
          writer.WritePropertyName("nodes");
          writer.WriteStartArray();
          foreach (UInt16 index in s.NodeIndices)
            writer.WriteValue(index);
          writer.WriteEndArray();
          writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // end of scenes

        writer.WriteEndObject();
        jsonString = sb.ToString();
      }

      return true;
    }

    /// <summary>
    /// Writes glTF 1.0 JSON to path. Returns false when the target directory is missing or listing
    /// it throws an access error.
    /// </summary>
    public bool ExportJSON(String path, List<String> binaryUris)
    {
      String filedir = Path.GetDirectoryName(path);

      if (!Directory.Exists(filedir))
        return false;
      
      try
      {
        // Starting an enumeration serves as a probe for access to the directory; the entry it
        // finds is discarded.
        using (var entries = Directory.EnumerateFileSystemEntries(filedir).GetEnumerator())
          entries.MoveNext();
      }
      catch (UnauthorizedAccessException)
      {
        return false;
      }

      String jsonString = "";
      if (!GetJSON(ref jsonString, binaryUris, false))
        return false;

      File.WriteAllText(path, jsonString);

      return true;
    }

    /// <summary>
    /// Writes a raw buffer's bytes to path. Returns false for an index past the end or for a
    /// text-mode buffer.
    /// </summary>
    public bool ExportBinaryBuffer(String path, short bufferIndex)
    {
      if (bufferIndex >= buffers.Count)
        return false;
      if (buffers[bufferIndex].type != GltfBufferTypes.GltfBufferTypeBinary)
        return false;

      File.WriteAllBytes(path, buffers[bufferIndex].binaryContent);

      return true;
    }

    /// <summary>
    /// Wraps the container bytes in a stream created with writable set to false; the caller's
    /// stream is replaced only on success.
    /// </summary>
    public bool CreateBinaryGltf(ref MemoryStream binaryGltfMemoryStream)
    {
      byte[] bin = new byte[0];
      if(!CreateBinaryGltf(ref bin))
        return false;
      binaryGltfMemoryStream = new MemoryStream(bin, false);
      return true;
    }

    /// <summary>
    /// Builds a binary glTF 1.0 container: a 12-byte header, an 8-byte content header, the JSON
    /// padded to a multiple of 4, then buffer 0 as the body. The JSON is made with forBinaryGltf,
    /// so its views refer to the embedded body.
    /// </summary>
    public bool CreateBinaryGltf(ref byte[] binaryGltf)
    {
      if (BinaryBufferCount() < 1)
        return false;

      byte[] binBuf = GetBinaryBuffer(0);

      String jsonString = "";
      List<String> empty = new List<string>();
      if (!GetJSON(ref jsonString, empty, true))
        return false;

      // Length is counted in UTF-8 bytes, not characters, because non-ASCII names take more than
      // one byte each.
      int jsonByteLength = Encoding.UTF8.GetByteCount(jsonString);

      // padding to next multiple of 4
      int numJsonPaddingBytes = 0;
      // E.g. 1001 JSON bytes need 3 padding bytes to reach 1004; a length that is already a
      // multiple of 4 needs none.
      if (jsonByteLength % 4 != 0)
        numJsonPaddingBytes = 4 - (jsonByteLength % 4);
      UInt32 totalJsonByteLength = (UInt32)(jsonByteLength + numJsonPaddingBytes);

      // Total is 12 for the header, 8 for the content header, the padded JSON and the body; e.g.
      // 1004 JSON bytes and a 4800-byte body give 5824.
      int byteSize = 12 + 8 + jsonByteLength + numJsonPaddingBytes + binBuf.Length;

      binaryGltf = new byte[byteSize];

      // Header: magic, version 1 and total length, four bytes each.
      Array.Copy(Encoding.ASCII.GetBytes("glTF"), binaryGltf, 4);
      Array.Copy(BitConverter.GetBytes((UInt32)1), 0, binaryGltf, 4, 4);
      Array.Copy(BitConverter.GetBytes((UInt32)(byteSize)), 0, binaryGltf, 8, 4);

      // Content header: the padded JSON length, then format 0, which marks JSON content.
      Array.Copy(BitConverter.GetBytes(totalJsonByteLength), 0, binaryGltf, 12, 4);
      Array.Copy(BitConverter.GetBytes((UInt32)0), 0, binaryGltf, 16, 4);

      Array.Copy(Encoding.UTF8.GetBytes(jsonString), 0, binaryGltf, 20, jsonByteLength);

      if (numJsonPaddingBytes > 0)
      {
        // Padding uses spaces so the JSON text stays valid.
        for (int i = 0; i < numJsonPaddingBytes; i++)
          Array.Copy(Encoding.ASCII.GetBytes(" "), 0, binaryGltf, 20 + jsonByteLength + i, 1);
      }

      // The body starts right after the padded JSON, at an offset that is a multiple of 4.
      Array.Copy(binBuf, 0, binaryGltf, 20 + totalJsonByteLength, binBuf.Length);

      return true;
    }

    /// <summary>
    /// Builds the container and writes it to path; nothing is written when building fails.
    /// </summary>
    public bool ExportBinaryGltf(String path)
    {
      byte[] binGltf = new byte[0];
      if(!CreateBinaryGltf(ref binGltf))
        return false;

      File.WriteAllBytes(path, binGltf);
      
      return true;
    }
  }
}
