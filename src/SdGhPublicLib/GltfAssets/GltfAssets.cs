#region Usings
using System;
using Rhino.Geometry;
using Newtonsoft.Json;
#endregion

namespace GltfAssets
{
    /// <summary>
    /// Enumeration which describes the different glTF buffer types
    /// </summary>
    /// <remarks>Currently, only GltfBufferTypeBinary is supported.</remarks>
    public enum GltfBufferTypes
    {
        /// <summary>Binary buffer</summary>
        GltfBufferTypeBinary,
        /// <summary>Text buffer. Unsupported</summary>
        GltfBufferTypeText
    }

    /// <summary>
    /// Enumeration which describes the different glTF buffer view target types
    /// </summary>
    public enum GltfBufferViewTypes
    {
        /// <summary>OpenGL array buffer target</summary>
        GltfBufferViewTypeArrayBuffer = 34962,
        /// <summary>OpenGL element array buffer target</summary>
        GltfBufferViewTypeElementArrayBuffer = 34963
    }

    /// <summary>
    /// These members have ordinal values only. Unlike the other enums here, they carry no numeric
    /// code for the output.
    /// </summary>
    public enum GltfCameraTypes
    {
        /// <summary>Perspective projection</summary>
        GltfCameraTypePerspective,
        /// <summary>Orthographic projection</summary>
        GltfCameraTypeOrthographic
    }

    /// <summary>
    /// These numbers are the componentType codes written into the JSON and must not be renumbered.
    /// </summary>
    public enum GltfComponentTypes
    {
        /// <summary>Data type byte</summary>
        GltfComponentTypeByte = 5120,
        /// <summary>Data type unsigned byte</summary>
        GltfComponentTypeUnsignedByte = 5121,
        /// <summary>Data type short</summary>
        GltfComponentTypeShort = 5122,
        /// <summary>Data type unsigned short</summary>
        GltfComponentTypeUnsignedShort = 5123,
        /// <summary>Data type int</summary>
        GltfComponentTypeInt = 5124,
        /// <summary>Data type unsigned int</summary>
        GltfComponentTypeUnsignedInt = 5125,
        /// <summary>Data type float</summary>
        GltfComponentTypeFloat = 5126
    }

    /// <summary>
    /// The member names are written verbatim as the KHR_materials_common technique string, so
    /// renaming a member changes the output.
    /// </summary>
    public enum GltfCommonMaterials
    {
        BLINN,
        PHONG,
        LAMBERT,
        CONSTANT
    }

    /// <summary>
    /// This is a glTF material. It is written either as a values block plus a technique reference,
    /// or wrapped in the KHR_materials_common extension. Each colour or scalar is emitted only
    /// after its set method has been called.
    /// </summary>
    public class GltfMaterial
    {
        /// <summary>Material name</summary>
        public string name;
        /// <summary>Rendering technique name, which is stored in
        /// the lookup table</summary>
        public short technique;
        /// <summary>Enable the KHR_materials_common extension, and write out this
        /// material using the entries.</summary>
        public bool isCommonExtension;
        
        /// <summary>
        /// This returns the stored array itself. Editing its entries changes what is written, but
        /// only after setAmbient has raised _useAmbient.
        /// </summary>
        public float[] ambient
        {
            get
            {
                return _ambient;
            }
        }
        /// <summary>Contains the KHR_materials_common extension properties and technique</summary>
        public GltfCommonMaterials extension;

        /// Ambient color of the material that will multiply the result of the ambient
        /// light calculation in the shaders.
        private float[] _ambient;
        private bool _useAmbient;

        /// Diffuse color of the material that will multiply the result of the diffuse 
        /// light calculation in the shaders.
        private float[] _diffuse;
        private bool _useDiffuse;
        public float[] diffuse { get { return _diffuse; } }


        /// <summary>Siding for the material</summary>
        public bool doubleSided;

        /// <summary>Light emission properties of the material.</summary>
        private float[] _emission;
        private bool _useEmission;
        public float[] emission { get { return _emission; } }

        /// <summary>Specularity of the material</summary>
        private float[] _specular;
        private bool _useSpecular;
        public float[] specular { get { return _specular; } }
        private float _shininess;
        private bool _useShininess;
        public float shininess { get { return _shininess; } }

        /// <summary>Opacity of the material</summary>
        private float _transparency;
        private bool _useTransparency;
        public float transparency { get { return _transparency; } }
        public bool transparent;

        /// <summary>Flat shaded lighting</summary>
        private bool _flatshading;
        /// <summary>
        /// Flat shading has no separate use flag. Setting it to true is enough to get it written.
        /// </summary>
        public bool flatshading
        {
            get
            {
                return _flatshading;
            }
            set
            {
                _flatshading = value;
            }
        }

        /// <summary>Version of KHR_materials_common (usually '1.0')</summary>
        private string _version;
        public string version { get { return _version; } }

        /// <summary>Constructor</summary>
        /// <param name="version">Version number of the the KHR_materials_common extension (1.0)</param>
        /// <remarks>This will create a default material</remarks>
        public GltfMaterial(string version)
        {
            // A value of -1 marks that no technique has been assigned yet. Without the extension,
            // write still emits it, giving "technique_-1". A value of 3 gives "technique_3".
            technique = -1;
            _ambient = new float[] { 0.0f, 0.0f, 0.0f, 1.0f };
            _diffuse = new float[] { 0.0f, 0.0f, 0.0f, 1.0f };
            doubleSided = true;
            _emission = new float[] { 0.0f, 0.0f, 0.0f, 1.0f };
            _specular = new float[] { 0.0f, 0.0f, 0.0f, 1.0f };
            _shininess = 0.0f;
            // A value of 1.0 means fully opaque. This matches transparent starting out false.
            _transparency = 1.0f;
            transparent = false;
            _flatshading = false;
            _version = version;

            // These flags start false so the constructor's default colours, shininess and
            // transparency stay out of the JSON. Only the set methods raise a flag, and nothing
            // clears it. A default material therefore writes just transparent and doubleSided.
            _useAmbient = _useDiffuse = _useEmission = _useSpecular = _useShininess = _useTransparency = false;
        }

        /// <summary>Sets the ambient color of the material.</summary>
        /// <param name="ambient">Color of the material</param>
        /// <remarks>Ambient color of the material that will multiply the result of the ambient
        /// light calculation in the shaders</remarks>
        public void setAmbient(float[] ambient) { _ambient = ambient; _useAmbient = true; }

        /// <summary>Sets the diffuse color of the material.</summary>
        /// <param name="diffuse">Color of the material</param>
        /// <remarks>Diffuse color of the material that will multiply the result of the diffuse 
        /// light calculation in the shaders.</remarks>
        public void setDiffuse(float[] diffuse) { _diffuse = diffuse; _useDiffuse = true; }

        /// <summary>Sets the emission color of the material.</summary>
        /// <param name="emission">Emission color of the material</param>
        /// <remarks>Emission color of the material that will multiply the result of the 
        /// emission light calculation in the shaders</remarks>
        public void setEmission(float[] emission) { _emission = emission; _useEmission = true; }

        /// <summary>Sets the specular color of the material.</summary>
        /// <param name="specular">Specular color of the material</param>
        /// <remarks>Specular color of the material that will multiply the result of the 
        /// specular light calculation in the shaders</remarks>
        public void setSpecular(float[] specular) { _specular = specular; _useSpecular = true; }

        /// <summary>Sets the shininess of the material.</summary>
        /// <param name="shininess">Shininess of the material</param>
        /// <remarks>Shininess of the material that will control the power specular light
        /// value in the shaders</remarks>
        public void setShininess(float shininess) { _shininess = shininess; _useShininess = true; }

        /// <summary>Sets the transparency of the material</summary>
        /// <param name="transparency">Tranparency value of the material</param>
        /// <remarks>Transparency of the material. If the transparency is less than 1,
        /// then the transparent value of the material will become <c>true</c></remarks>
        public void setTransparency(float transparency) 
        { 
            _transparency = transparency; 
            _useTransparency = true; 

            // Only a value below 1.0 raises transparent, and nothing here lowers it again, so a
            // later call with 1.0 still leaves transparent true.
            if (_transparency < 1.0) 
            { 
                transparent = true; 
            }
        }

        /// <summary>Writes out the material to JSON format</summary>
        /// <param name="jsonWrite">Instance of a <c>JsonWriter</c> object</param>
        public void write(JsonWriter jsonWrite)
        {
            jsonWrite.WriteStartObject();

            // isCommonExtension defaults to false, so a material writes a technique reference
            // unless the extension is switched on.
            if (!isCommonExtension)
            {
                writeValues(jsonWrite);
                jsonWrite.WritePropertyName("technique");
                jsonWrite.WriteValue("technique_" + technique);
            }
            else
            {
                // Write out the materials_common extension object
                jsonWrite.WritePropertyName("extensions");
                // This nests the output as extensions → KHR_materials_common → { version, values,
                // technique }. The two WriteEndObject calls below close these two objects, and the
                // last one closes the material.
                jsonWrite.WriteStartObject();
                jsonWrite.WritePropertyName("KHR_materials_common");
                jsonWrite.WriteStartObject();
                jsonWrite.WritePropertyName("version");
                jsonWrite.WriteValue(version);
                // writeValues must run while an object is open, because it starts by writing a
                // property name.
                writeValues(jsonWrite);
                jsonWrite.WritePropertyName("technique");
                // The technique string is the enum member name spelled out. Only the four listed
                // members write a value after the "technique" property name.
                switch (extension)
                {
                    case GltfCommonMaterials.BLINN:
                        jsonWrite.WriteValue("BLINN");
                        break;
                    case GltfCommonMaterials.PHONG:
                        jsonWrite.WriteValue("PHONG");
                        break;
                    case GltfCommonMaterials.LAMBERT:
                        jsonWrite.WriteValue("LAMBERT");
                        break;
                    case GltfCommonMaterials.CONSTANT:
                        jsonWrite.WriteValue("CONSTANT");
                        break;
                }
                jsonWrite.WriteEndObject();
                jsonWrite.WriteEndObject();
            }
            jsonWrite.WriteEndObject();
        }

        /// <summary>Writes out the values section of the material to JSON format.</summary>
        /// <param name="jsonWrite">Instance of a <c>JsonWriter</c> object</param>
        public void writeValues(JsonWriter jsonWrite)
        {
            // The keys are written in a fixed order: transparent, doubleSided, ambient, diffuse,
            // emission, specular, shininess, transparency, flatshading.
            jsonWrite.WritePropertyName("values");
            jsonWrite.WriteStartObject();

            // transparent is written in every case, while doubleSided and flatshading appear only
            // when true. A reader must therefore treat their absence as false.
            jsonWrite.WritePropertyName("transparent");
            jsonWrite.WriteValue(transparent);

            // Since doubleSided defaults to true, the property appears unless the caller clears
            // it.
            if (doubleSided)
            {
                jsonWrite.WritePropertyName("doubleSided");
                jsonWrite.WriteValue(doubleSided);
            }

            if (_useAmbient)
            { 
                jsonWrite.WritePropertyName("ambient"); 
                jsonWrite.WriteStartArray(); 
                // The loop always reads exactly four entries. An array shorter than four throws
                // IndexOutOfRangeException partway through the object, and entries past the fourth
                // are never written. The same holds for diffuse, emission and specular.
                for (int i=0; i<4; i++) { jsonWrite.WriteValue(ambient[i]); } 
                jsonWrite.WriteEndArray(); 
            }

            if (_useDiffuse)
            { 
                jsonWrite.WritePropertyName("diffuse"); 
                jsonWrite.WriteStartArray(); 
                for (int i=0; i<4; i++) { jsonWrite.WriteValue(diffuse[i]); } 
                jsonWrite.WriteEndArray(); 
            }

            if (_useEmission)
            { 
                jsonWrite.WritePropertyName("emission"); 
                jsonWrite.WriteStartArray(); 
                for (int i=0; i<4; i++) { jsonWrite.WriteValue(emission[i]); } 
                jsonWrite.WriteEndArray(); 
            }

            if (_useSpecular)
            {
                jsonWrite.WritePropertyName("specular"); 
                jsonWrite.WriteStartArray(); 
                for (int i=0; i<4; i++) { jsonWrite.WriteValue(specular[i]); } 
                jsonWrite.WriteEndArray(); 
            }

            if (_useShininess)
            { 
                jsonWrite.WritePropertyName("shininess"); 
                jsonWrite.WriteValue(shininess); 
            }

            if (_useTransparency)
            {
                jsonWrite.WritePropertyName("transparency"); 
                jsonWrite.WriteValue(transparency); 
            }

            if (flatshading)
            { 
                jsonWrite.WritePropertyName("flatshading"); 
                jsonWrite.WriteValue(flatshading); 
            }

            jsonWrite.WriteEndObject();  // values
        }
    }

    /// <summary>
    /// Enumeration of fragment/vertex shader types
    /// </summary>
    public enum GltfShaderTypes
    {
        /// <summary>Fragment shader</summary>
        GltfFragmentShader = 35632,
        /// <summary>Vertex shader</summary>
        GltfVertexShader
    }

    /// <summary>
    /// Parameter value types as defined by OpenGL ES 2.0 parameters.
    /// </summary>
    public enum GltfParameterTypes
    {
        /// <summary>
        /// The first seven values are the same numbers as in GltfComponentTypes, so the scalar
        /// types line up between the two enums.
        /// </summary>
        BYTE = 5120,
        UNSIGNED_BYTE = 5121,
        SHORT = 5122,
        UNSIGNED_SHORT = 5123,
        INT = 5124,
        UNSIGNED_INT = 5125,
        FLOAT = 5126,
        FLOAT_VEC2 = 35664,
        FLOAT_VEC3 = 35665,
        FLOAT_VEC4 = 35666,
        INT_VEC2 = 35667,
        INT_VEC3 = 35668,
        INT_VEC4 = 35669,
        BOOL = 35670,
        BOOL_VEC2 = 35671,
        BOOL_VEC3 = 35672,
        BOOL_VEC4 = 35673,
        FLOAT_MAT2 = 35674,
        FLOAT_MAT3 = 35675,
        FLOAT_MAT4 = 35676,
        SAMPLER_2D = 35678
    }

    /// <summary>
    /// Each member's value is the numeric state code for the capability its name gives. The values
    /// must be kept as they are.
    /// </summary>
    public enum GltfTechniqueStates
    {
        BLEND = 0x0BE2,
        CULL_FACE = 0x0B44,
        DEPTH_TEST = 0x0B71,
        POLYGON_OFFSET_FILL = 0x8037,
        SAMPLE_ALPHA_TO_COVERAGE = 0x809E,
        SCISSOR_TEST = 0x0C11
    }

    /// <summary>
    /// Enumeration of accessor types which describe the
    /// data being acccessed.
    /// </summary>
    public enum GltfAccessorTypes
    {
        /// <summary>Scaler value</summary>
        GltfAccessorTypeScalar,
        /// <summary>2 dimensional value</summary>
        GltfAccessorTypeVec2,
        /// <summary>3 dimensional value</summary>
        GltfAccessorTypeVec3,
        /// <summary>4 dimensional value</summary>
        GltfAccessorTypeVec4,
        /// <summary>2 x 2 matrix</summary>
        GltfAccessorTypeMat2,
        /// <summary>3x3 matrix</summary>
        GltfAccessorTypeMat3,
        /// <summary>4x 4 matrix</summary>
        GltfAccessorTypeMat4,
        /// <summary>7 dimensional value</summary>
        GltfAccessorTypeVec7,
        /// <summary>10 dimensional value</summary>
        GltfAccessorTypeVec10,
        /// <summary>12 dimensional value</summary>
        GltfAccessorTypeVec12
    }

    /// <summary>
    /// Primitive data encoded into the global binary buffer as described by the glTF primitives.
    /// </summary>
    public class GltfMeshPrimitiveData
    {
        /// <summary>Binary block of data</summary>
        public byte[] data;

        /// <summary>Byte offset to the position data</summary>
        public int positionByteOffset = -1;
        /// <summary>Byte offset to the normals data</summary>
        public int normalByteOffset = -1;
        /// <summary>Byte offset to the texcoord data</summary>
        public int texcoordByteOffset = -1;
        /// <summary>Byte offset to the triangle index data</summary>
        public int indicesByteOffset = -1;
        /// <summary>Number of bytes per indice</summary>
        public UInt16 bytesPerIndex = 2;
        /// <summary>Reference to the material index used for this primitive</summary>
        public short materialIndex;

        /// <summary>Byte offset to the color data</summary>
        public int colorByteOffset = -1;
        /// <summary>Byte offset to the weight data</summary>
        public int weightByteOffset = -1;


        /// <summary>Minimum XYZ-coordinate of normals</summary>
        public float[] normalsMin = new float[3];
        /// <summary>Maximum XYZ-coordinate of normals</summary>
        public float[] normalsMax = new float[3];
        
        /// <summary>Minimum UV-coordinate of texture coordinates</summary>
        public float[] texCoordsMin = new float[2];
        /// <summary>Maximum UV-coordinate of texture coordinates</summary>
        public float[] texCoordsMax = new float[2];

        /// <summary>Minimum XYZ-coordinate of positions</summary>
        public float[] positionsMin = new float[3];
        /// <summary>Maximum XYZ-coordinate of positions</summary>
        public float[] positionsMax = new float[3];
    }
}
