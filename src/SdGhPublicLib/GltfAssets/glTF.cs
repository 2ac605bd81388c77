/*
 * Packs glTF asset data into plain holder classes: buffers, buffer views and accessors describe
 * raw bytes and how to read them; primitives and meshes point at accessors; nodes and scenes form
 * the scene tree; techniques, programs, shaders and parameters describe shading. Types refer to
 * each other by integer index into lists kept elsewhere, not by object reference. Index fields
 * start at -1 to mark "not set". Technique and program lists grow only through append methods,
 * which keep insertion order and accept duplicates.
 */
using System;
using System.Collections.Generic;

namespace GltfAssets
{
  /// <summary>
  /// Holds one buffer's length and kind; the constructor sets neither content field, so both stay
  /// null until a caller assigns the bytes or their base64 text.
  /// </summary>
  internal class GltfBuffer
  {
    public uint byteLength;
    public GltfBufferTypes type;

    public byte[] binaryContent;
    public string base64Content;

    public GltfBuffer(uint newByteLength, GltfBufferTypes newType)
    {
      byteLength = newByteLength;
      type = newType;
    }
  }

  internal class GltfBufferView
  {
    /// <summary>
    /// Index into the buffer list; Int16 caps it at 32767, and the constructor's -1 means no buffer
    /// is linked yet.
    /// </summary>
    public Int16 bufferIndex;
    public int byteOffset;
    public int byteLength;
    public GltfBufferViewTypes target;

    public GltfBufferView()
    {
      bufferIndex = -1;
      byteLength = 0;
      byteOffset = 0;
      target = GltfBufferViewTypes.GltfBufferViewTypeArrayBuffer;
    }
  }

  internal class GltfAccessor
  {
    public Int16 bufferViewIndex;
    /// <summary>
    /// Sixteen slots cover the widest accessor type, a 4x4 matrix with 16 components; smaller types
    /// need only the leading entries.
    /// </summary>
    public float[] max = new float[16];
    public float[] min = new float[16];
    public UInt32 byteOffset;
    public UInt16 byteStride;
    public GltfComponentTypes componentType;
    public UInt32 count;
    public GltfAccessorTypes type;

    public GltfAccessor()
    {
      bufferViewIndex = -1;
      byteOffset = 0;
      byteStride = 0;
      componentType = GltfComponentTypes.GltfComponentTypeFloat;
      count = 0;
      type = GltfAccessorTypes.GltfAccessorTypeScalar;
      for (UInt16 v = 0; v < 16; v++)
      {
        min[v] = 0;
        max[v] = 0;
      }
    }
  }

  internal class GltfPrimitive
  {
    /// <summary>
    /// Each slot holds an accessor index, and the constructor's -1 means the primitive has no such
    /// attribute.
    /// </summary>
    public Int16 attributeAccessorIndexNormal;
    public Int16 attributeAccessorIndexPosition;
    public Int16 attributeAccessorIndexTexcoord;
    public Int16 attributeAccessorIndexColor;
    public Int16 attributeAccessorIndexWeight;
    public Int16 accessorIndexIndices;
    public Int16 materialIndex;  
    public UInt16 primitiveType;

    public GltfPrimitive()
    {
      attributeAccessorIndexNormal = -1;
      attributeAccessorIndexPosition = -1;
      attributeAccessorIndexTexcoord = -1;
      attributeAccessorIndexColor = -1;
      attributeAccessorIndexWeight = -1;
      accessorIndexIndices = -1;
      materialIndex = -1;
      primitiveType = 4; // triangles
    }
  }

  internal class GltfMesh
  {
    public string name;
    public List<GltfPrimitive> primitives;

    public GltfMesh()
    {
      name = "";
      primitives = new List<GltfPrimitive>();
    }

  }

  public class GltfCamera
  {
    /// <summary>
    /// There is no constructor, so every float starts at 0 and the name at null; the perspective
    /// and orthographic groups belong to the two camera types held in type.
    /// </summary>
    public string name;
    public GltfCameraTypes type;              // Required
    // ------- Perspective
    public float perspectiveAspectRatio;
    public float perspectiveYfov;
    public float Zfar;                        // Required
    public float Znear;                       // Required
    // ------- Orthographic
    public float orthographicXmag;
    public float orthographicYmag;
  }

  public class GltfNode
  {
    /// <summary>
    /// Item1 flags whether the array holds a value; Tuple items are read-only, so marking one as
    /// set means assigning a new Tuple, while the array contents can be edited in place.
    /// </summary>
    public Tuple<bool, float[]> matrix = new Tuple<bool, float[]>(false, new float[16]);
    public Tuple<bool, float[]> translation = new Tuple<bool, float[]>(false, new float[3]);
    public Tuple<bool, float[]> scale = new Tuple<bool, float[]>(false, new float[3]);
    public Tuple<bool, float[]> rotation = new Tuple<bool, float[]>(false, new float[4]);
    /// <summary>
    /// -1 means no camera is attached.
    /// </summary>
    public Int16 cameraIndex = -1;
    public string name;
    public List<UInt16> meshIndices = new List<ushort>();
    public GltfNode()
    {
      // Writes explicit zeros into translation, scale and rotation; the matrix keeps the array's
      // default zeros.
      for (UInt16 v = 0; v < 3; v++)
      {
        translation.Item2[v] = 0;
        scale.Item2[v] = 0;
      }
      for (UInt16 v = 0; v < 4; v++)
        rotation.Item2[v] = 0;
    }
  }

  internal class GltfTechnique
  {
    public string name;
    /// <summary>
    /// Index of the program this technique uses; attributes and uniforms pair a name with a
    /// parameter type string, in the order added.
    /// </summary>
    public UInt16 program;
    public List<GltfParameter> parameters;
    public List<Tuple<string, string>> attributes;
    public List<Tuple<string, string>> uniforms;
    public List<GltfTechniqueStates> enabledStates;

    public GltfTechnique(UInt16 _program)
    {
      name = "";
      program = _program;
      parameters = new List<GltfParameter>();
      enabledStates = new List<GltfTechniqueStates>();
      attributes = new List<Tuple<string, string>>();
      uniforms = new List<Tuple<string, string>>();
    }

    public void enableState(GltfTechniqueStates state)
    {
      enabledStates.Add(state);
    }

    public void addParameter(GltfParameter _param)
    {
      parameters.Add(_param);
    }

    public void addAttribute(string name, string paramType)
    {
      attributes.Add(new Tuple<string, string>(name, paramType));
    }

    public void addUniform(string name, string paramType)
    {
      uniforms.Add(new Tuple<string, string>(name, paramType));
    }
  }

  public class GltfProgram
  {
    public string name;
    public UInt16 fragmentShader;
    public UInt16 vertexShader;
    public List<string> attributes;

    /// <summary>
    /// Argument order is fragment shader index first, then vertex shader.
    /// </summary>
    public GltfProgram(UInt16 _fragmentShader, UInt16 _vertexShader)
    {
      vertexShader = _vertexShader;
      fragmentShader = _fragmentShader;
      attributes = new List<string>();
    }

    public void addAttribute(string attribute)
    {
      attributes.Add(attribute);
    }

  }

  public class GltfShader
  {
    public string name;
    public GltfShaderTypes type;
    public string shaderURI;

    public GltfShader(GltfShaderTypes _type, string _shaderURI)
    {
      type = _type;
      shaderURI = _shaderURI;
    }

  }

  public class GltfParameter
  {
    public string name;
    public GltfParameterTypes type;
    public string semantic;

    /// <summary>
    /// The semantic is an empty string when the caller gives none.
    /// </summary>
    public GltfParameter(string _name, GltfParameterTypes _type, string _semantic = "")
    {
      name = _name;
      type = _type;
      semantic = _semantic;
    }
  }

  public class GltfScene
  {
    public string name;
    public List<UInt16> NodeIndices = new List<ushort>();
  }
}
