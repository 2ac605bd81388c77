using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;


namespace ElraVo
{
    #region basic mesh components
    public class SdgtfAccessor
    {
        /* The accessor object represents a view into one of the buffers. It has a
         * constraint that the typed arrays stored inside the buffers do not support dynamically 
         * resizing. While the buffers may contain data interleaving any number 
         * of different types, the accessors are limited to reading a contiguous array 
         * of a single type and dimensionality only.
         */

        // the offset relative to the start of the buffer view in bytes
        public uint byteOffset;
        // the number of bytes of the used buffer view
        public uint byteLength;
        // data type of the components in the attribute
        public GltfAssets.GltfComponentTypes componentType;
        // number of elements in the attribute
        public uint count;
        // specifies whether a Gltf attribute is a scalar a matrix or etc.
        public GltfAssets.GltfAccessorTypes type;

        // constructors
        public SdgtfAccessor()
        {
            // These defaults describe a float scalar accessor with zero elements and zero bytes.
            byteOffset = 0;
            byteLength = 0;
            componentType = GltfAssets.GltfComponentTypes.GltfComponentTypeFloat;
            count = 0;
            type = GltfAssets.GltfAccessorTypes.GltfAccessorTypeScalar;
        }
    }
    #endregion //basic mesh components

    #region curves and surfaces
    public class SdgtfPolyline
    {
        public float[] vertices;
        public int[] transformIndices;

        // constructors
        public SdgtfPolyline()
        {
            // Arrays start empty rather than null so Length reads 0, but transformIndices stays
            // null in every class here and must be null-checked before use.
            vertices = new float[0];
            transformIndices = null;
        }
    }

    public class SdgtfBezierCurve
    {
        public float[] knots;
        public float[] weights;
        public float[] controlPoints;
        public uint degree;
        public int[] transformIndices;

        // constructors
        public SdgtfBezierCurve()
        {
            knots = new float[0];
            weights = new float[0];
            controlPoints = new float[0];
            // The degree starts at 3 even though no knots or control points are set yet.
            degree = 3;
            transformIndices = null;
        }
    }

    public class SdgtfPointArray
    {
        public float[] points;
        public int[] transformIndices;

        // constructors
        public SdgtfPointArray()
        {
            points = new float[0];
            transformIndices = null;
        }
    }

    public class SdgtfSphere
    {
        public float[] center;
        public float radius;
        public int[] transformIndices;

        // constructors
        public SdgtfSphere()
        {
            // C# zero-fills a new float array, so the center starts at the origin.
            center = new float[3];  // [ 0.0, 0.0, 0.0 ];
            radius = 0.0f;
            transformIndices = null;
        }
    }

    public class SdgtfCylinder
    {
        public float[] bottom;
        public float[] top;
        public float radius;
        public int[] transformIndices;

        // constructors
        public SdgtfCylinder()
        {
            bottom = new float[3];  // [ 0.0, 0.0, 0.0 ];
            // Both ends default to the origin, so a new cylinder has zero height as well as zero
            // radius.
            top = new float[3];
            radius = 0.0f;
            transformIndices = null;
        }
    }

    public class SdgtfCircle
    {
        public float[] center;
        public float[] xaxis;
        public float[] yaxis;
        public float radius;
        public int[] transformIndices;

        // constructors
        public SdgtfCircle()
        {
            center = new float[3];  // [ 0.0, 0.0, 0.0 ];
            xaxis = new float[3];
            yaxis = new float[3];
            radius = 0.0f;
            transformIndices = null;
        }
    }

    public class SdgtfArc
    {
        public float[] center;
        public float[] xaxis;
        public float[] yaxis;
        public float radius;
        public float minAngle;
        public float maxAngle;
        public int[] transformIndices;

        // constructors
        public SdgtfArc()
        {
            center = new float[3];  // [ 0.0, 0.0, 0.0 ];
            xaxis = new float[3];
            yaxis = new float[3];
            radius = 0.0f;
            // Both angle limits start at 0, so a new arc spans no angle.
            minAngle = 0.0f;
            maxAngle = 0.0f;
            transformIndices = null;
        }
    }

    public class SdgtfSurfacePatch
    {
        public float[] knotsU;
        public float[] knotsV;
        public float[] weights;
        public float[] controlPoints;
        public uint degreeU;
        public uint degreeV;
        public uint cpCountU;
        public uint cpCountV;
        public int[] transformIndices;

        // constructors
        public SdgtfSurfacePatch()
        {
            knotsU = new float[0];
            knotsV = new float[0];
            weights = new float[0];
            controlPoints = new float[0];
            // cpCountU and cpCountV are not set here and keep the C# default of 0, while both
            // degrees start at 3 with empty knot and point arrays.
            degreeU = 3;
            degreeV = 3;
            transformIndices = null;
        }
    }

    public class SdgtfTransform
    {
        public float[] matrix;

        // constructors
        public SdgtfTransform(float[] _m)
        {
            // The caller's array is stored by reference, not copied, so later changes to it show
            // up here. Neither null nor length is checked.
            matrix = _m;
        }
    }
    #endregion //curves and surfaces

} // namespace ElraVo
