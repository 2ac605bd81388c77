/*
 * Packs lists of geometry records into one binary blob made of a fixed 21-byte header, a JSON
 * description and a packed float buffer. ToBuffer first sums the byte size of every record, then
 * makes a single pass that writes the JSON structure and copies the floats into the buffer at the
 * same time. Each block of floats gets an accessor entry recording its offset, element type and
 * count, and the JSON refers to it by the name accessor_N. The JSON is then padded with spaces so
 * the float data after it starts on a 4-byte boundary. ExportBinarySdcf writes that blob to a
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Rhino.Geometry;
using Newtonsoft.Json;
using GltfAssets;

namespace ElraVo
{
    /// <summary>
    /// Holds geometry records in public lists that callers fill before calling ToBuffer; the class
    /// itself keeps no other state, so the same instance can be serialized repeatedly.
    /// </summary>
    public class SdgtfAsset
    {
        /// <summary>
        /// Each polyline's vertices array is read as flat x,y,z triples; ToBuffer reads its Length,
        /// so it must not be null.
        /// </summary>
        public List<SdgtfPolyline> polylines = new List<SdgtfPolyline>();
        /// <summary>
        /// Bezier records supply knots, weights and controlPoints arrays, all non-null; an empty
        /// weights array simply omits the WEIGHTS attribute.
        /// </summary>
        public List<SdgtfBezierCurve> beziercurves = new List<SdgtfBezierCurve>();
        /// <summary>
        /// Each point array is a flat x,y,z sequence; an empty one still produces an entry and an
        /// accessor with count 0.
        /// </summary>
        public List<SdgtfPointArray> points = new List<SdgtfPointArray>();
        /// <summary>
        /// Spheres, cylinders, circles and arcs are each packed into one shared accessor per kind
        /// rather than one entry per record.
        /// </summary>
        public List<SdgtfSphere> spheres = new List<SdgtfSphere>();
        public List<SdgtfCylinder> cylinders = new List<SdgtfCylinder>();
        public List<SdgtfCircle> circles = new List<SdgtfCircle>();
        public List<SdgtfArc> arcs = new List<SdgtfArc>();
        /// <summary>
        /// Surface patches carry separate U and V knot arrays plus weights and control points, all
        /// read by Length and so required non-null.
        /// </summary>
        public List<SdgtfSurfacePatch> surfacepatches = new List<SdgtfSurfacePatch>();
        

        /// <summary>
        /// Each transform's matrix is written as a plain JSON number array under "transformations",
        /// in list order.
        /// </summary>
        public List<SdgtfTransform> transformations = new List<SdgtfTransform>();

        /// <summary>
        /// Builds the complete blob in memory and returns it; the float data is written with
        /// BitConverter, so its byte order is the machine's (little-endian on common platforms).
        /// </summary>
        public byte[] ToBuffer()
        {
            // First pass: total bytes of float data, at 4 bytes per float. This must match exactly
            // what the second pass copies, or Array.Copy will run past the end of buffer and
            // throw.
            int exportBuffersize = 0;
            for (int i = 0; i < polylines.Count; i++)
            {
                // A polyline with 4 vertices has 12 floats and reserves 48 bytes.
                exportBuffersize += polylines[i].vertices.Length * 4;
            }
            for (int i = 0; i < beziercurves.Count; i++)
            {
                // Optional weights are still counted here; an empty array adds nothing, which
                // matches the write pass skipping them.
                exportBuffersize += beziercurves[i].knots.Length * 4;
                exportBuffersize += beziercurves[i].weights.Length * 4;
                exportBuffersize += beziercurves[i].controlPoints.Length * 4;
            }
            for (int i = 0; i < points.Count; i++)
            {
                exportBuffersize += points[i].points.Length * 4; //0 bytes for empty array
            }
            // Fixed-size records: the per-record byte counts here are the float counts in the
            // write loops times 4 (4, 7, 10 and 12 floats).
            exportBuffersize += spheres.Count * 16; //16 bytes for one sphere
            exportBuffersize += cylinders.Count * 28; //28 bytes for one cylinder
            exportBuffersize += arcs.Count * 48; //48 bytes for one arc
            exportBuffersize += circles.Count * 40; //40 bytes for one circle
            // Surface patches reserve space for four arrays; the write pass copies them in the
            // order U knots, V knots, weights, control points.
            for (int i = 0; i < surfacepatches.Count; i++)
            {
                exportBuffersize += surfacepatches[i].knotsU.Length * 4;
                exportBuffersize += surfacepatches[i].knotsV.Length * 4;
                exportBuffersize += surfacepatches[i].weights.Length * 4;
                exportBuffersize += surfacepatches[i].controlPoints.Length * 4;
            }

            // Holds only the float data; the header and JSON are assembled separately after the
            // JSON string is known.
            byte[] buffer = new byte[exportBuffersize];

            //accessors collection
            List<SdgtfAccessor> accessors = new List<SdgtfAccessor>();

            // Running write position in buffer. After each block is copied it points just past
            // that block, and it is stored as the next accessor's byteOffset before any bytes are
            // copied.
            UInt32 offsetCounter = 0;

            //Write SDC geometry info
            StringBuilder sb = new StringBuilder();
            // The JSON text is built in sb; the string is only read after the using block has
            // closed the writer, when the root object is complete.
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                // Opens the root object with a fixed asset block that holds generator and profile
                // strings and a numeric version of 1.
                writer.WriteStartObject();
                writer.WritePropertyName("asset");
                writer.WriteStartObject();
                writer.WritePropertyName("generator");
                writer.WriteValue("ElviDexSdgTFWriter");
                writer.WritePropertyName("profile");
                writer.WriteStartObject();
                writer.WritePropertyName("api");
                writer.WriteValue("ElviDexGeometryTransferFormat");
                writer.WritePropertyName("version");
                writer.WriteValue("1.0.0");
                writer.WriteEndObject();
                writer.WritePropertyName("version");
                writer.WriteValue(1);
                writer.WriteEndObject();


                //Write polylines
                if (polylines.Count > 0)
                {
                    // Each kind's section is written only when its list is non-empty, so absent
                    // kinds leave no key in the JSON.
                    writer.WritePropertyName("polylines");
                    writer.WriteStartObject();
                    for (int i = 0; i < polylines.Count; i++)
                    {
                        // Keys use the record's list index, so polyline_0 is the first element of
                        // polylines.
                        writer.WritePropertyName("polyline_" + i);
                        writer.WriteStartObject();
                        // The transform array is written only when indices are present; null and
                        // empty are treated the same and omit the key.
                        if (polylines[i].transformIndices != null && polylines[i].transformIndices.Length != 0)
                        {
                            writer.WritePropertyName("transform");
                            writer.WriteStartArray();
                            foreach (int ind in polylines[i].transformIndices)
                            {
                                writer.WriteValue(ind);
                            }
                            writer.WriteEndArray();
                        }
                        
                        writer.WritePropertyName("attributes");
                        writer.WriteStartObject();

                        // The accessor name uses accessors.Count before the Add below, so it
                        // equals the index the accessor will have in the list, and the accessors
                        // section later names entries by that same index.
                        writer.WritePropertyName("VERTICES");
                        writer.WriteValue("accessor_" + accessors.Count);

                        SdgtfAccessor verticesAccessor = new SdgtfAccessor();
                        verticesAccessor.byteLength = (uint)(polylines[i].vertices.Length * 4);
                        verticesAccessor.byteOffset = offsetCounter;
                        verticesAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                        // Count is in vec3 elements: 12 floats give 4. Integer division drops a
                        // trailing partial triple from the count, although all floats are still
                        // copied.
                        verticesAccessor.count = (uint)polylines[i].vertices.Length / 3;
                        verticesAccessor.type = GltfAccessorTypes.GltfAccessorTypeVec3;

                        accessors.Add(verticesAccessor);

                        // Copies each float's 4 bytes to offsetCounter + j*4; offsetCounter is
                        // advanced once after the loop.
                        for (uint j = 0; j < polylines[i].vertices.Length; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(polylines[i].vertices[j]), 0, buffer, offsetCounter + j * 4, 4);
                        }
                        offsetCounter += (uint)(4 * polylines[i].vertices.Length);

                        // Closes the attributes object and then the polyline_i object.
                        writer.WriteEndObject();
                        writer.WriteEndObject();
                    }
                    // Closes the "polylines" section.
                    writer.WriteEndObject();
                }


                //Write bezier curves
                if (beziercurves.Count > 0)
                {
                    writer.WritePropertyName("beziercurves");
                    writer.WriteStartObject();
                    for (int i = 0; i < beziercurves.Count; i++)
                    {
                        writer.WritePropertyName("beziercurve_" + i);
                        writer.WriteStartObject();

                        // The degree is written as a plain JSON value beside the attributes; it is
                        // not taken from the knot or control point lengths.
                        writer.WritePropertyName("degree");
                        writer.WriteValue(beziercurves[i].degree);

                        if (beziercurves[i].transformIndices != null && beziercurves[i].transformIndices.Length != 0)
                        {
                            writer.WritePropertyName("transform");
                            writer.WriteStartArray();
                            foreach (int ind in beziercurves[i].transformIndices)
                            {
                                writer.WriteValue(ind);
                            }
                            writer.WriteEndArray();
                        }
                        
                        writer.WritePropertyName("attributes");
                        writer.WriteStartObject();

                        writer.WritePropertyName("KNOTS");
                        // Knots always get an accessor, even an empty one with count 0.
                        writer.WriteValue("accessor_" + accessors.Count);

                        SdgtfAccessor knotsAccessor = new SdgtfAccessor();
                        knotsAccessor.byteLength = (uint)(beziercurves[i].knots.Length * 4);
                        knotsAccessor.byteOffset = offsetCounter;
                        knotsAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                        knotsAccessor.count = (uint)beziercurves[i].knots.Length;
                        knotsAccessor.type = GltfAccessorTypes.GltfAccessorTypeScalar;

                        accessors.Add(knotsAccessor);

                        // This loop advances offsetCounter per float instead of using j*4 and
                        // adding once afterwards; both styles leave it just past the block.
                        for (uint j = 0; j < beziercurves[i].knots.Length; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(beziercurves[i].knots[j]), 0, buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }

                        // Weights are optional: with an empty array there is no WEIGHTS key, no
                        // accessor and no bytes, so later accessor numbers shift down by one.
                        if (beziercurves[i].weights.Length != 0)
                        {
                            writer.WritePropertyName("WEIGHTS");
                            writer.WriteValue("accessor_" + accessors.Count);

                            SdgtfAccessor weightsAccessor = new SdgtfAccessor();
                            weightsAccessor.byteLength = (uint)(beziercurves[i].weights.Length * 4);
                            weightsAccessor.byteOffset = offsetCounter;
                            weightsAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                            weightsAccessor.count = (uint)beziercurves[i].weights.Length;
                            weightsAccessor.type = GltfAccessorTypes.GltfAccessorTypeScalar;

                            accessors.Add(weightsAccessor);

                            for (uint j = 0; j < beziercurves[i].weights.Length; j++)
                            {
                                Array.Copy(BitConverter.GetBytes(beziercurves[i].weights[j]), 0, buffer, offsetCounter + j * 4, 4);
                            }
                            offsetCounter += (uint)(4 * beziercurves[i].weights.Length);
                        }

                        writer.WritePropertyName("CONTROLPOINTS");
                        // With weights present a curve uses three accessors (knots, weights,
                        // control points) and without them two, so accessor names cannot be
                        // derived from the curve index.
                        writer.WriteValue("accessor_" + accessors.Count);

                        SdgtfAccessor cpsAccessor = new SdgtfAccessor();
                        cpsAccessor.byteLength = (uint)(beziercurves[i].controlPoints.Length * 4);
                        cpsAccessor.byteOffset = offsetCounter;
                        cpsAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                        // Control points count as vec3, for example 9 floats give 3 points.
                        cpsAccessor.count = (uint)beziercurves[i].controlPoints.Length / 3;
                        cpsAccessor.type = GltfAccessorTypes.GltfAccessorTypeVec3;

                        accessors.Add(cpsAccessor);

                        for (uint j = 0; j < beziercurves[i].controlPoints.Length; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(beziercurves[i].controlPoints[j]), 0, buffer, offsetCounter + j * 4, 4);
                        }
                        offsetCounter += (uint)(4 * beziercurves[i].controlPoints.Length);

                        writer.WriteEndObject();
                        // Closes attributes and then beziercurve_i.
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }


                //Write points
                if (points.Count > 0)
                {
                    // Points follow the same one-accessor-per-record pattern as polylines, under
                    // the POINTS attribute.
                    writer.WritePropertyName("points");
                    writer.WriteStartObject();
                    for (int i = 0; i < points.Count; i++)
                    {
                        writer.WritePropertyName("point_" + i);
                        writer.WriteStartObject();

                        if (points[i].transformIndices != null && points[i].transformIndices.Length != 0)
                        {
                            writer.WritePropertyName("transform");
                            writer.WriteStartArray();
                            foreach (int ind in points[i].transformIndices)
                            {
                                writer.WriteValue(ind);
                            }
                            writer.WriteEndArray();
                        }
                        
                        writer.WritePropertyName("attributes");
                        writer.WriteStartObject();

                        writer.WritePropertyName("POINTS");
                        writer.WriteValue("accessor_" + accessors.Count);

                        SdgtfAccessor verticesAccessor = new SdgtfAccessor();
                        verticesAccessor.byteLength = (uint)(points[i].points.Length * 4);
                        verticesAccessor.byteOffset = offsetCounter;
                        verticesAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                        // Count is the number of x,y,z triples in this record.
                        verticesAccessor.count = (uint)points[i].points.Length / 3;
                        verticesAccessor.type = GltfAccessorTypes.GltfAccessorTypeVec3;

                        accessors.Add(verticesAccessor);

                        for (uint j = 0; j < points[i].points.Length; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(points[i].points[j]), 0, buffer, offsetCounter + j * 4, 4);
                        }
                        offsetCounter += (uint)(4 * points[i].points.Length);
                        

                        writer.WriteEndObject();
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }


                //Write spheres
                if (spheres.Count > 0)
                {
                    // Unlike the list-based kinds, all spheres share one accessor under one
                    // "attributes" object, with no per-sphere key and no transform array.
                    writer.WritePropertyName("spheres");
                    writer.WriteStartObject();
                    writer.WritePropertyName("attributes");
                    writer.WriteStartObject();

                    writer.WritePropertyName("SPHERES");
                    writer.WriteValue("accessor_" + accessors.Count);

                    SdgtfAccessor spheresAccessor = new SdgtfAccessor();
                    // Each sphere is one VEC4 element of 16 bytes, so 3 spheres give byteLength 48
                    // and count 3.
                    spheresAccessor.byteLength = (uint)spheres.Count * 16;
                    spheresAccessor.byteOffset = offsetCounter;
                    spheresAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                    spheresAccessor.count = (uint)spheres.Count;
                    spheresAccessor.type = GltfAccessorTypes.GltfAccessorTypeVec4;

                    accessors.Add(spheresAccessor);

                    for (int i = 0; i < spheres.Count; i++)
                    {
                        for (uint j = 0; j < 3; j++)
                        {
                            // Sphere i starts at offsetCounter + i*16: center x,y,z at +0, +4, +8
                            // and radius at +12. Sphere 2 therefore begins 32 bytes into the
                            // block.
                            Array.Copy(BitConverter.GetBytes(spheres[i].center[j]), 0,
                                buffer, offsetCounter + i * 16 + j * 4, 4);
                        }
                        Array.Copy(BitConverter.GetBytes(spheres[i].radius), 0,
                            buffer, offsetCounter + i * 16 + 12, 4);
                    }
                    // Advances past all spheres in one step because the loop above addressed them
                    // by i*16 without moving offsetCounter.
                    offsetCounter += (uint)(16 * spheres.Count);

                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }


                //Write cylinders
                if (cylinders.Count > 0)
                {
                    writer.WritePropertyName("cylinders");
                    writer.WriteStartObject();
                    writer.WritePropertyName("attributes");
                    writer.WriteStartObject();

                    writer.WritePropertyName("CYLINDERS");
                    writer.WriteValue("accessor_" + accessors.Count);

                    // One VEC7 per cylinder: top x,y,z, bottom x,y,z, radius, giving 28 bytes
                    // each.
                    SdgtfAccessor cylindersAccessor = new SdgtfAccessor();
                    cylindersAccessor.byteLength = (uint)cylinders.Count * 28;
                    cylindersAccessor.byteOffset = offsetCounter;
                    cylindersAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                    cylindersAccessor.count = (uint)cylinders.Count;
                    cylindersAccessor.type = GltfAccessorTypes.GltfAccessorTypeVec7;

                    accessors.Add(cylindersAccessor);

                    for (int i = 0; i < cylinders.Count; i++)
                    {
                        // Here offsetCounter moves after every float, so byteOffset must be
                        // captured above before this loop starts.
                        for (uint j = 0; j < 3; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(cylinders[i].top[j]), 0,
                                buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }
                        for (uint j = 0; j < 3; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(cylinders[i].bottom[j]), 0,
                                buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }
                        Array.Copy(BitConverter.GetBytes(cylinders[i].radius), 0,
                            buffer, offsetCounter, 4);
                        // After n cylinders offsetCounter has moved 28*n bytes, the same as the
                        // reserved size.
                        offsetCounter += 4;
                    }

                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }

                //Write Circles
                if (circles.Count > 0)
                {
                    writer.WritePropertyName("circles");
                    writer.WriteStartObject();
                    writer.WritePropertyName("attributes");
                    writer.WriteStartObject();

                    writer.WritePropertyName("CIRCLES");
                    writer.WriteValue("accessor_" + accessors.Count);

                    // One VEC10 per circle: center, xaxis and yaxis triples followed by radius,
                    // giving 40 bytes each.
                    SdgtfAccessor circlesAccessor = new SdgtfAccessor();
                    circlesAccessor.byteLength = (uint)circles.Count * 40;
                    circlesAccessor.byteOffset = offsetCounter;
                    circlesAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                    circlesAccessor.count = (uint)circles.Count;
                    circlesAccessor.type = GltfAccessorTypes.GltfAccessorTypeVec10;

                    accessors.Add(circlesAccessor);

                    for (int i = 0; i < circles.Count; i++)
                    {
                        // Field order within each record is center, xaxis, yaxis, radius; a reader
                        // must use the same order.
                        for (uint j = 0; j < 3; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(circles[i].center[j]), 0,
                                buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }
                        for (uint j = 0; j < 3; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(circles[i].xaxis[j]), 0,
                                buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }
                        for (uint j = 0; j < 3; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(circles[i].yaxis[j]), 0,
                                buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }
                        Array.Copy(BitConverter.GetBytes(circles[i].radius), 0,
                            buffer, offsetCounter, 4);
                        offsetCounter += 4;
                    }

                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }

                //Write Arcs
                if (arcs.Count > 0)
                {
                    writer.WritePropertyName("arcs");
                    writer.WriteStartObject();
                    writer.WritePropertyName("attributes");
                    writer.WriteStartObject();

                    writer.WritePropertyName("ARCS");
                    writer.WriteValue("accessor_" + accessors.Count);

                    // One VEC12 per arc: the circle layout plus minAngle and maxAngle at the end,
                    // giving 48 bytes each.
                    SdgtfAccessor arcsAccessor = new SdgtfAccessor();
                    arcsAccessor.byteLength = (uint)arcs.Count * 48;
                    arcsAccessor.byteOffset = offsetCounter;
                    arcsAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                    arcsAccessor.count = (uint)arcs.Count;
                    arcsAccessor.type = GltfAccessorTypes.GltfAccessorTypeVec12;

                    accessors.Add(arcsAccessor);

                    for (int i = 0; i < arcs.Count; i++)
                    {
                        for (uint j = 0; j < 3; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(arcs[i].center[j]), 0,
                                buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }
                        for (uint j = 0; j < 3; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(arcs[i].xaxis[j]), 0,
                                buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }
                        for (uint j = 0; j < 3; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(arcs[i].yaxis[j]), 0,
                                buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }
                        Array.Copy(BitConverter.GetBytes(arcs[i].radius), 0,
                            buffer, offsetCounter, 4);
                        offsetCounter += 4;
                        // The two angles follow the radius as the last two floats of the arc
                        // record; for arc 0 they sit at byte 40 and 44 of its record.
                        Array.Copy(BitConverter.GetBytes(arcs[i].minAngle), 0,
                            buffer, offsetCounter, 4);
                        offsetCounter += 4;
                        Array.Copy(BitConverter.GetBytes(arcs[i].maxAngle), 0,
                            buffer, offsetCounter, 4);
                        offsetCounter += 4;
                    }

                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }


                //Write surface patches
                if (surfacepatches.Count > 0)
                {
                    // Surface patches are written one key per record, like polylines and bezier
                    // curves.
                    writer.WritePropertyName("surfacepatches");
                    writer.WriteStartObject();
                    for (int i = 0; i < surfacepatches.Count; i++)
                    {
                        writer.WritePropertyName("surfacepatch_" + i);
                        writer.WriteStartObject();

                        // Degrees and control point counts in U and V are written as given; the
                        // float data below is not checked against them.
                        writer.WritePropertyName("degreeU");
                        writer.WriteValue(surfacepatches[i].degreeU);
                        writer.WritePropertyName("degreeV");
                        writer.WriteValue(surfacepatches[i].degreeV);

                        writer.WritePropertyName("controlPointCountU");
                        writer.WriteValue(surfacepatches[i].cpCountU);

                        writer.WritePropertyName("controlPointCountV");
                        writer.WriteValue(surfacepatches[i].cpCountV);

                        if (surfacepatches[i].transformIndices != null && surfacepatches[i].transformIndices.Length != 0)
                        {
                            writer.WritePropertyName("transform");
                            writer.WriteStartArray();
                            foreach (int ind in surfacepatches[i].transformIndices)
                            {
                                writer.WriteValue(ind);
                            }
                            writer.WriteEndArray();
                        }
                        
                        writer.WritePropertyName("attributes");
                        writer.WriteStartObject();

                        //U knots
                        writer.WritePropertyName("KNOTSU");
                        // U knots always get an accessor, even when empty, and are copied first.
                        writer.WriteValue("accessor_" + accessors.Count);

                        SdgtfAccessor knotsUAccessor = new SdgtfAccessor();
                        knotsUAccessor.byteLength = (uint)(surfacepatches[i].knotsU.Length * 4);
                        knotsUAccessor.byteOffset = offsetCounter;
                        knotsUAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                        knotsUAccessor.count = (uint)surfacepatches[i].knotsU.Length;
                        knotsUAccessor.type = GltfAccessorTypes.GltfAccessorTypeScalar;

                        accessors.Add(knotsUAccessor);
                        
                        for (uint j = 0; j < surfacepatches[i].knotsU.Length; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(surfacepatches[i].knotsU[j]), 0, buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }
                        
                        //V knots
                        writer.WritePropertyName("KNOTSV");
                        // V knots follow directly after the U knots in the buffer and get the next
                        // accessor.
                        writer.WriteValue("accessor_" + accessors.Count);
                        
                        SdgtfAccessor knotsVAccessor = new SdgtfAccessor();
                        knotsVAccessor.byteLength = (uint)(surfacepatches[i].knotsV.Length * 4);
                        knotsVAccessor.byteOffset = offsetCounter;
                        knotsVAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                        knotsVAccessor.count = (uint)surfacepatches[i].knotsV.Length;
                        knotsVAccessor.type = GltfAccessorTypes.GltfAccessorTypeScalar;

                        accessors.Add(knotsVAccessor);
                        
                        for (uint j = 0; j < surfacepatches[i].knotsV.Length; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(surfacepatches[i].knotsV[j]), 0, buffer, offsetCounter, 4);
                            offsetCounter += 4;
                        }

                        // As with bezier curves, empty weights omit the WEIGHTS key and its
                        // accessor.
                        if (surfacepatches[i].weights.Length != 0)
                        {
                            writer.WritePropertyName("WEIGHTS");
                            writer.WriteValue("accessor_" + accessors.Count);

                            SdgtfAccessor weightsAccessor = new SdgtfAccessor();
                            weightsAccessor.byteLength = (uint)(surfacepatches[i].weights.Length * 4);
                            weightsAccessor.byteOffset = offsetCounter;
                            weightsAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                            weightsAccessor.count = (uint)surfacepatches[i].weights.Length;
                            weightsAccessor.type = GltfAccessorTypes.GltfAccessorTypeScalar;

                            accessors.Add(weightsAccessor);

                            for (uint j = 0; j < surfacepatches[i].weights.Length; j++)
                            {
                                Array.Copy(BitConverter.GetBytes(surfacepatches[i].weights[j]), 0, buffer, offsetCounter + j * 4, 4);
                            }
                            offsetCounter += (uint)(4 * surfacepatches[i].weights.Length);
                        }

                        writer.WritePropertyName("CONTROLPOINTS");
                        writer.WriteValue("accessor_" + accessors.Count);

                        SdgtfAccessor cpsAccessor = new SdgtfAccessor();
                        cpsAccessor.byteLength = (uint)(surfacepatches[i].controlPoints.Length * 4);
                        cpsAccessor.byteOffset = offsetCounter;
                        cpsAccessor.componentType = GltfComponentTypes.GltfComponentTypeFloat;
                        // Control points are packed as one flat vec3 run; a reader needs
                        // controlPointCountU and controlPointCountV to lay them out as a grid.
                        cpsAccessor.count = (uint)surfacepatches[i].controlPoints.Length / 3;
                        cpsAccessor.type = GltfAccessorTypes.GltfAccessorTypeVec3;

                        accessors.Add(cpsAccessor);

                        for (uint j = 0; j < surfacepatches[i].controlPoints.Length; j++)
                        {
                            Array.Copy(BitConverter.GetBytes(surfacepatches[i].controlPoints[j]), 0, buffer, offsetCounter + j * 4, 4);
                        }
                        offsetCounter += (uint)(4 * surfacepatches[i].controlPoints.Length);

                        writer.WriteEndObject();
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }


                // Write accessors
                writer.WritePropertyName("accessors");
                // Every accessor collected above is written in list order as accessor_0,
                // accessor_1 and so on, which is the naming the geometry sections already used.
                writer.WriteStartObject();
                for (int i = 0; i < accessors.Count; i++)
                {
                    writer.WritePropertyName("accessor_" + i);
                    writer.WriteStartObject();
                    writer.WritePropertyName("byteOffset");
                    // byteOffset and count are written as decimal strings, while componentType is
                    // written as a JSON integer.
                    writer.WriteValue(accessors[i].byteOffset.ToString());
                    writer.WritePropertyName("componentType");
                    // The componentType enum is converted to its integer value with
                    // Convert.ToInt32.
                    writer.WriteValue(Convert.ToInt32(accessors[i].componentType));
                    writer.WritePropertyName("count");
                    writer.WriteValue(accessors[i].count.ToString());
                    writer.WritePropertyName("type");
                    // Maps the accessor type enum to its type string; a value with no mapping
                    // below is written as an empty string.
                    if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeMat2)
                    {
                        writer.WriteValue("MAT2");
                    }
                    else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeMat3)
                    {
                        writer.WriteValue("MAT3");
                    }
                    else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeMat4)
                    {
                        writer.WriteValue("MAT4");
                    }
                    else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec2)
                    {
                        writer.WriteValue("VEC2");
                    }
                    else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec3)
                    {
                        writer.WriteValue("VEC3");
                    }
                    else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec4)
                    {
                        writer.WriteValue("VEC4");
                    }
                    else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec7)
                    {
                        writer.WriteValue("VEC7");
                    }
                    else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec10)
                    {
                        writer.WriteValue("VEC10");
                    }
                    else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeVec12)
                    {
                        writer.WriteValue("VEC12");
                    }
                    else if (accessors[i].type == GltfAccessorTypes.GltfAccessorTypeScalar)
                    {
                        writer.WriteValue("SCALAR");
                    }
                    else
                    {
                        writer.WriteValue("");
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();

                // The "transformations" key is always written, as an empty array when the list is
                // empty, and each transform becomes a nested array of its matrix values.
                writer.WritePropertyName("transformations");
                writer.WriteStartArray();
                for (int i = 0; i < transformations.Count; i++)
                {
                    writer.WriteStartArray();
                    foreach (float value in transformations[i].matrix)
                    {
                        writer.WriteValue(value);
                    }
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
                // Closes the root object opened at the start.
                writer.WriteEndObject();
            }
            // The finished JSON text, which is written into the blob as ASCII below.
            string sdg = sb.ToString();

            //create byte buffer
            int sdgByteLength = Encoding.ASCII.GetByteCount(sdg);
            // The JSON is padded with spaces so that header (21 bytes) plus JSON ends on a
            // multiple of 4: a 100-byte JSON gives 121 % 4 = 1, so 3 spaces are added and the
            // float data starts at 124.
            int whiteSpace = 0;
            // When the sum is already a multiple of 4, no padding is added.
            if ((21 + sdgByteLength) % 4 != 0)
            {
                whiteSpace = 4 - (21 + sdgByteLength) % 4;
            }
            // The length stored in the header includes the padding, so a reader can jump straight
            // to 21 + sdgCount to find the float data.
            UInt32 sdgCount = (UInt32)(sdgByteLength + whiteSpace);
            //header(5)+version(4)+bytelength(4)+sdgByteCount(4)+sdgBType(4)+sdgData+whitespace+sdcData
            int byteBufferSize = 5 + 4 + 4 + 4 + 4 + sdgByteLength + whiteSpace + exportBuffersize;
            // Total size is the 21-byte header, the padded JSON and the float buffer. The header
            // holds the 5 ASCII bytes "sdgTF", then four UInt32 values at offsets 5, 9, 13 and 17:
            // format version 1, total byte length, padded JSON length, and data type 0 for JSON.
            byte[] byteBuffer = new byte[byteBufferSize];

            //Header (5 ascii chars string: sdgTF)
            Array.Copy(Encoding.ASCII.GetBytes("sdgTF"), byteBuffer, 5);
            //Version (uint32)
            Array.Copy(BitConverter.GetBytes((UInt32)1), 0, byteBuffer, 5, 4);
            //Byte length (uint32)
            Array.Copy(BitConverter.GetBytes((UInt32)byteBufferSize), 0, byteBuffer, 9, 4);
            //sdgData length (uint32)
            Array.Copy(BitConverter.GetBytes(sdgCount), 0, byteBuffer, 13, 4);
            //sdgData type (uint32), 0 for JSON string
            Array.Copy(BitConverter.GetBytes((UInt32)0), 0, byteBuffer, 17, 4);
            //sdgData (json string)
            Array.Copy(Encoding.ASCII.GetBytes(sdg), 0, byteBuffer, 21, sdgByteLength);
            //sdgData padding with empty space
            if (whiteSpace > 0)
            {
                // Fills the gap between the JSON and the float data with ASCII spaces, so the
                // padded JSON still reads as valid JSON.
                for (int i = 0; i < whiteSpace; i++)
                {
                    // Writes one space per iteration at 21 + sdgByteLength + i; the float buffer
                    // is then copied to start at 21 + sdgCount, which is the same position the
                    // padding ends at.
                    Array.Copy(Encoding.ASCII.GetBytes(" "), 0, byteBuffer, 21 + sdgByteLength + i, 1);
                }
            }
            //sdcData
            Array.Copy(buffer, 0, byteBuffer, (21 + sdgCount), buffer.Length);

            //return bytes
            return byteBuffer;
        }

        /// <summary>
        /// Serializes through ToBuffer and writes the bytes with File.WriteAllBytes, replacing any
        /// existing file; I/O errors surface as exceptions, so when the method returns at all it
        /// returns true.
        /// </summary>
        public bool ExportBinarySdcf(string path)
        {
            byte[] byteBuffer = ToBuffer();
            //write file
            File.WriteAllBytes(path, byteBuffer);
            return true;
        }
    }
}
