/*
 * Collects Rhino and Grasshopper geometry into buckets keyed by a name and then by a material hash
 * code, and turns the collection into one binary buffer. The goo overload of AddGeometry
 * dispatches on the runtime type of its input. Meshes are split or reduced until each fits 16-bit
 * vertex indices, breps are meshed, surfaces become spheres, cylinders, NURBS patches or meshes,
 * and curves are broken into polylines, circles, arcs and NURBS curves. Every material is kept
 * once in mMaterials under its hash code; 0 marks geometry without a material. ToBuffer first
 * writes a binary glTF holding only the meshes, through ToGltfAsset. It then appends a second
 * block for the other geometry kinds, whose entries point into a shared, de-duplicated table of
 * transformations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Geometry;

namespace RalnoRio
{
    /// <summary>
    /// Every geometry container has the shape name → material hash → items, so the same name can
    /// hold several material groups. Point clouds are the exception: they keep one PointCloud per
    /// material instead of a list.
    /// </summary>
    public class TransportGeometryInstance
    {
        /// <summary>
        /// Only buffer geometry, text tags and external URLs count here, so an instance that holds
        /// nothing but transformations is still reported as empty.
        /// </summary>
        public bool IsEmpty()
        {
            return !HasBufferGeometry() && mTags3dPerName.Count == 0 && mTags2dPerName.Count == 0 && mExternalGeometryURLsPerName.Count == 0;
        }

        /// <summary>
        /// Replaces any earlier set for the name rather than merging with it. The caller's HashSet
        /// is stored as the same object, so changing it afterwards changes what ToBuffer and
        /// ExternalGeometryIterator emit for that name.
        /// </summary>
        public void SetTransformationsForName(string name, HashSet<Rhino.Geometry.Transform> transformations)
        {
            mTransformationsPerName[name] = transformations;
        }

        /// <summary>
        /// Starts as BoundingBox.Unset and stays Unset until geometry is added or an instance with
        /// a set box is merged in.
        /// </summary>
        public BoundingBox BoundingBox
        {
            get { return mBoundingBox; }
        }

        /// <summary>
        /// Walks name, then material, then item in dictionary enumeration order and drops both
        /// keys, yielding the items one by one.
        /// </summary>
        public IEnumerable<T> geometryIterator<T>(Dictionary<string, Dictionary<int, List<T>>> container)
        {
            foreach (var layer in container)
            {
                foreach (var mat in layer.Value)
                {
                    foreach (var geom in mat.Value)
                    {
                        yield return geom;
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as geometryIterator, but each item keeps its name so ToBuffer can look up the
        /// transformation indices registered for that name.
        /// </summary>
        public IEnumerable<Tuple<string, T>> nameGeometryIterator<T>(Dictionary<string, Dictionary<int, List<T>>> container)
        {
            foreach (var layer in container)
            {
                foreach (var mat in layer.Value)
                {
                    foreach (var geom in mat.Value)
                    {
                        yield return new Tuple<string, T>(layer.Key, geom);
                    }
                }
            }
        }

        /// <summary>
        /// Yields the location of every point in every cloud, across all names and materials. The
        /// order and count match numPoints, which ToBuffer relies on to size its flat array.
        /// </summary>
        public IEnumerable<Point3d> pointIterator()
        {
            foreach (var layer in mPointcloudsPerName)
            {
                foreach (var mat in layer.Value)
                {
                    foreach (var point in mat.Value)
                    {
                        yield return point.Location;
                    }
                }
            }
        }

        /// <summary>
        /// Sums the cloud sizes over all names and materials; 0 when no point was ever added.
        /// </summary>
        public int numPoints()
        {
            int num = 0;
            foreach (var layer in mPointcloudsPerName)
            {
                foreach (var mat in layer.Value)
                {
                    num += mat.Value.Count;
                }
            }
            return num;
        }

        /// <summary>
        /// Appends the items of one instance's container to the matching name and material bucket
        /// here, creating buckets as needed. The items are added as they are, not cloned, so Mesh
        /// and NurbsSurface objects end up shared by both instances.
        /// </summary>
        private void MergeGeometry<T>(Dictionary<string, Dictionary<int, List<T>>> from, Dictionary<int, DalraDor.ElviDexMaterial> from_materials, Dictionary<string, Dictionary<int, List<T>>> to)
        {
            foreach (var layer in from)
            {
                var name = layer.Key;
                if (!to.ContainsKey(name))
                    to.Add(name, new Dictionary<int, List<T>>());

                foreach (var mat in layer.Value)
                {
                    int hash = mat.Key;

                    // Hash 0 means no material and is never looked up. A nonzero hash must exist
                    // in from_materials, or the indexer throws KeyNotFoundException. When both
                    // instances know the hash, the material already stored here is kept.
                    if (hash != 0 && !mMaterials.ContainsKey(hash))
                    {
                        mMaterials.Add(hash, from_materials[hash]);
                    }

                    List<T> list = null;
                    if (to[name].ContainsKey(hash))
                    {
                        list = to[name][hash];
                    }
                    else
                    {
                        list = new List<T>();
                        to[name].Add(hash, list);
                    }

                    // Items are appended after any already present, so merging the same instance
                    // twice duplicates its geometry.
                    list.AddRange(mat.Value);
                }
            }
        }

        /// <summary>
        /// Same bucketing as MergeGeometry, applied to point clouds.
        /// </summary>
        private void MergePointcloud(Dictionary<string, Dictionary<int, PointCloud>> from, Dictionary<int, DalraDor.ElviDexMaterial> from_materials, Dictionary<string, Dictionary<int, PointCloud>> to)
        {
            foreach (var layer in from)
            {
                var name = layer.Key;
                if (!to.ContainsKey(name))
                    to.Add(name, new Dictionary<int, PointCloud>());

                foreach (var mat in layer.Value)
                {
                    int hash = mat.Key;

                    if (hash != 0 && !mMaterials.ContainsKey(hash))
                    {
                        mMaterials.Add(hash, from_materials[hash]);
                    }

                    PointCloud list = null;
                    if (to[name].ContainsKey(hash))
                    {
                        list = to[name][hash];
                    }
                    else
                    {
                        list = new PointCloud();
                        to[name].Add(hash, list);
                    }

                    // Only positions are carried over, through GetPoints. The target cloud is
                    // separate from the source, so later changes to either cloud do not affect the
                    // other.
                    list.AddRange(mat.Value.GetPoints());
                }
            }
        }

        /// <summary>
        /// Folds another instance's geometry, materials, URLs, transformations and bounding box
        /// into this one. The other instance is left as it was, but its geometry objects become
        /// shared with this one.
        /// </summary>
        public void Merge(TransportGeometryInstance t)
        {
            MergeGeometry(t.mMeshesPerName, t.mMaterials, mMeshesPerName);
            MergeGeometry(t.mSurfacesPerName, t.mMaterials, mSurfacesPerName);
            MergeGeometry(t.mCylindersPerName, t.mMaterials, mCylindersPerName);
            MergeGeometry(t.mNurbsCurvesPerName, t.mMaterials, mNurbsCurvesPerName);
            MergeGeometry(t.mPolylinesPerName, t.mMaterials, mPolylinesPerName);
            MergePointcloud(t.mPointcloudsPerName, t.mMaterials, mPointcloudsPerName);
            MergeGeometry(t.mArcsPerName, t.mMaterials, mArcsPerName);
            MergeGeometry(t.mCirclesPerName, t.mMaterials, mCirclesPerName);
            MergeGeometry(t.mSpheresPerName, t.mMaterials, mSpheresPerName);
            MergeGeometry(t.mTags3dPerName, t.mMaterials, mTags3dPerName);
            MergeGeometry(t.mTags2dPerName, t.mMaterials, mTags2dPerName);
            // URL pairs are appended with no check for duplicates.
            mExternalGeometryURLsPerName.AddRange(t.mExternalGeometryURLsPerName);

            foreach (var trans in t.mTransformationsPerName)
            {
                // When both instances have transformations for a name, a new set is built from
                // their union, so neither existing set is changed. When only the other instance
                // has the name, its set object is stored here directly and is then shared.
                if (mTransformationsPerName.ContainsKey(trans.Key))
                    mTransformationsPerName[trans.Key] = new HashSet<Rhino.Geometry.Transform>(mTransformationsPerName[trans.Key].Union(trans.Value));
                else
                    mTransformationsPerName.Add(trans.Key, trans.Value);
            }

            // An Unset box here is replaced outright, because a union with Unset corners would not
            // describe the merged geometry. If the other box is also Unset, the result stays
            // Unset.
            if (mBoundingBox.Min == Point3d.Unset || mBoundingBox.Max == Point3d.Unset)
                mBoundingBox = t.mBoundingBox;
            else
                mBoundingBox.Union(t.mBoundingBox);
        }

        /// <summary>
        /// Always returns true. Transformations are not stored with the URL;
        /// ExternalGeometryIterator matches them up later by name.
        /// </summary>
        public bool AddExternalGeometryURL(string name, string url)
        {
            mExternalGeometryURLsPerName.Add(new Tuple<string, string>(name, url));
            return true;
        }

        /// <summary>
        /// Shared insert path for every list container. It registers the material, creates the name
        /// and material buckets on first use, and appends the item. It always returns true.
        /// </summary>
        private bool AddGeometry<T>(Dictionary<string, Dictionary<int, List<T>>> container, T geometry, string name, DalraDor.ElviDexMaterial material = null)
        {
            // The bucket key is material.GetHashCode(). Two distinct materials with equal hash
            // codes share one entry, and the first one stored is kept. A material whose hash code
            // is 0 is filed as if there were no material.
            int hashCode = 0;
            if (material != null)
                hashCode = material.GetHashCode();
            if (hashCode != 0 && !mMaterials.ContainsKey(hashCode))
                mMaterials.Add(hashCode, material);

            if (!container.ContainsKey(name))
                container.Add(name, new Dictionary<int, List<T>>());

            if (!container[name].ContainsKey(hashCode))
                container[name].Add(hashCode, new List<T>());

            container[name][hashCode].Add(geometry);
            return true;
        }

        /// <summary>
        /// Turns only the mesh container into a glTF asset. Each name with at least one primitive
        /// becomes one entry holding its primitive list, the name, and its transformation set,
        /// which is null when none was registered.
        /// </summary>
        public GltfAssets.GltfAsset ToGltfAsset()
        {
            // The list of (primitives, name, transformations) tuples that is handed to the
            // GltfAsset constructor.
            List<Tuple<List<GltfAssets.GltfMeshPrimitiveData>, string, HashSet<Rhino.Geometry.Transform>>> listOfPrimitives = new List<Tuple<List<GltfAssets.GltfMeshPrimitiveData>, string, HashSet<Rhino.Geometry.Transform>>>();
            List<DalraDor.ElviDexMaterial> listMaterials = new List<DalraDor.ElviDexMaterial>();

            foreach (var layer in mMeshesPerName)
            {
                var layername = layer.Key;
                var primitivesList = new List<GltfAssets.GltfMeshPrimitiveData>();
                foreach (var mat in layer.Value)
                {
                    int hash = mat.Key;
                    // A material is appended once per name and material group, so the same
                    // material used under two names appears twice in listMaterials.
                    if (hash != 0)
                        listMaterials.Add(mMaterials[hash]);
                    var meshes = mat.Value;
                    var reducedMeshes = new List<Mesh>();

                    // try to use as few gltf primitives as possible
                    foreach (Mesh mesh in meshes)
                    {
                        bool success = false;
                        foreach (Mesh m in reducedMeshes)
                        {
                            // The first mesh is duplicated to start a group, and each later mesh
                            // is appended to the first group whose combined vertex count stays
                            // below 65535. Example: meshes of 40000, 30000 and 20000 vertices give
                            // group A with 40000, then group B, because 70000 is too many; the
                            // third mesh goes into A for 60000 in total.
                            if (m.Vertices.Count + mesh.Vertices.Count < ushort.MaxValue)
                            {
                                m.Append(mesh);
                                success = true;
                                break;
                            }
                        }
                        // The duplicate is what Append grows, so the meshes stored in
                        // mMeshesPerName are never modified by building the asset.
                        if (!success)
                            reducedMeshes.Add(mesh.DuplicateMesh());
                    }

                    foreach (var reduced in reducedMeshes)
                    {
                        bool flat_shading = false;
                        // The flag passed to ToGltf: with no material it is true when the mesh has
                        // exactly one normal per vertex. With a material it is always the negation
                        // of that material's FlatShading, whatever the normals say.
                        if (reduced.Vertices.Count == reduced.Normals.Count)
                            flat_shading = true;
                        if (hash != 0)
                            flat_shading = !mMaterials[hash].FlatShading;
                        var gltfPrimitive = reduced.ToGltf(flat_shading);
                        // The material for this group was appended just before its primitives, so
                        // Count - 1 is its index. Primitives without a material get -1.
                        if (hash != 0)
                            gltfPrimitive.materialIndex = (short)(listMaterials.Count - 1);
                        else
                            gltfPrimitive.materialIndex = -1;
                        primitivesList.Add(gltfPrimitive);
                    }
                }

                HashSet<Rhino.Geometry.Transform> trans = null;
                if (mTransformationsPerName.ContainsKey(layername))
                    trans = mTransformationsPerName[layername];

                // Names whose groups all had no primitives are dropped, together with their
                // transformations.
                if (primitivesList.Count > 0)
                    listOfPrimitives.Add(new Tuple<List<GltfAssets.GltfMeshPrimitiveData>, string, HashSet<Rhino.Geometry.Transform>>(primitivesList, layername, trans));
            }

            return new GltfAssets.GltfAsset(listOfPrimitives, listMaterials, false);
        }

        /// <summary>
        /// Returns the binary glTF followed by the extra geometry block. On failure it logs and
        /// returns an empty array, and then no extra geometry is written at all.
        /// </summary>
        public byte[] ToBuffer(LogMessage _logObj)
        {
            var gltfAsset = ToGltfAsset();
            byte[] buffer = new byte[0];
            if (!gltfAsset.CreateBinaryGltf(ref buffer))
            {
                LogMessage.Error("GltfAsset.CreateBinaryGltf failed", "TransportGeometryInstance.ToBuffer", _logObj);
                return new byte[0];
            }
            var sdgtfAsset = new ElraVo.SdgtfAsset();

            // hash indices of transformations
            var transformationsMap = new Dictionary<Rhino.Geometry.Transform, int>();
            // Each distinct Transform is written once to sdgtfAsset.transformations, and each name
            // gets a list of indices into that table. Example: A holding {T1, T2} and B holding
            // {T2, T3}, enumerated in that order, give the table [T1, T2, T3], A → [0, 1] and B →
            // [1, 2].
            var transformationsIndicesPerName = new Dictionary<string, List<int>>();
            int transformationIndex = 0;
            foreach (var nameAndTransforms in mTransformationsPerName)
            {
                var transformIndices = new List<int>();
                foreach (var t in nameAndTransforms.Value)
                {
                    if (transformationsMap.ContainsKey(t))
                    {
                        transformIndices.Add(transformationsMap[t]);
                    }
                    else
                    {
                        // ToFloatArray(false) flattens the matrix in column-major order, as noted
                        // in ExternalGeometryIterator.
                        sdgtfAsset.transformations.Add(new ElraVo.SdgtfTransform(t.ToFloatArray(false)));
                        transformationsMap.Add(t, transformationIndex);
                        transformIndices.Add(transformationIndex);
                        transformationIndex++;
                    }
                }

                transformationsIndicesPerName.Add(nameAndTransforms.Key, transformIndices);
            }

            // Surfaces
            foreach (var tuple in nameGeometryIterator(mSurfacesPerName))
            {
                var name = tuple.Item1;
                var nurbsSurface = tuple.Item2;

                var data = new ElraVo.SdgtfSurfacePatch();
                data.knotsU = new float[nurbsSurface.KnotsU.Count];
                for (int i = 0; i < nurbsSurface.KnotsU.Count; i++)
                    data.knotsU[i] = (float)nurbsSurface.KnotsU.ElementAt(i);

                data.knotsV = new float[nurbsSurface.KnotsV.Count];
                for (int i = 0; i < nurbsSurface.KnotsV.Count; i++)
                    data.knotsV[i] = (float)nurbsSurface.KnotsV.ElementAt(i);

                // Control points are written with u as the outer loop, three floats each. The
                // point at (u, v) therefore starts at (u * CountV + v) * 3. Example: with CountV =
                // 3, point (1, 2) starts at index 15.
                data.controlPoints = new float[nurbsSurface.Points.CountU * nurbsSurface.Points.CountV * 3];
                int index = 0;
                for (int u = 0; u < nurbsSurface.Points.CountU; u++)
                    for (int v = 0; v < nurbsSurface.Points.CountV; v++)
                    {
                        var p = nurbsSurface.Points.GetControlPoint(u, v);
                        data.controlPoints[index] = (float)p.Location.X;
                        data.controlPoints[index + 1] = (float)p.Location.Y;
                        data.controlPoints[index + 2] = (float)p.Location.Z;
                        index += 3;
                    }

                // Weights use the same u-major order, one float per control point, and are only
                // filled in for rational surfaces. For other surfaces weights keeps whatever
                // SdgtfSurfacePatch sets as its default.
                if (nurbsSurface.IsRational)
                {
                    index = 0;
                    data.weights = new float[nurbsSurface.Points.CountU * nurbsSurface.Points.CountV];
                    for (int u = 0; u < nurbsSurface.Points.CountU; u++)
                        for (int v = 0; v < nurbsSurface.Points.CountV; v++)
                        {
                            data.weights[index++] = (float)nurbsSurface.Points.GetControlPoint(u, v).Weight;
                        }
                }

                // Order in RhinoCommon is degree + 1, hence the subtraction.
                data.degreeU = (uint)(nurbsSurface.OrderU - 1);
                data.degreeV = (uint)(nurbsSurface.OrderV - 1);
                data.cpCountU = (uint)nurbsSurface.Points.CountU;
                data.cpCountV = (uint)nurbsSurface.Points.CountV;
                // Items whose name has no registered transformations keep the default
                // transformIndices of the target type; the same rule applies to every kind below.
                if (transformationsIndicesPerName.ContainsKey(name))
                    data.transformIndices = transformationsIndicesPerName[name].ToArray();

                sdgtfAsset.surfacepatches.Add(data);
            }

            // Cylinders
            foreach (var tuple in nameGeometryIterator(mCylindersPerName))
            {
                var name = tuple.Item1;
                var cylinder = tuple.Item2;

                var cyl = new ElraVo.SdgtfCylinder();
                // The end points are found by moving along the axis from Center by Height1 and
                // Height2. The radius is read from the circle at parameter 0.
                var pt = cylinder.Center + cylinder.Axis * cylinder.Height1;
                cyl.bottom[0] = (float)pt.X;
                cyl.bottom[1] = (float)pt.Y;
                cyl.bottom[2] = (float)pt.Z;
                var pt2 = cylinder.Center + cylinder.Axis * cylinder.Height2;
                cyl.top[0] = (float)pt2.X;
                cyl.top[1] = (float)pt2.Y;
                cyl.top[2] = (float)pt2.Z;
                cyl.radius = (float)cylinder.CircleAt(0.0).Radius;
                if (transformationsIndicesPerName.ContainsKey(name))
                    cyl.transformIndices = transformationsIndicesPerName[name].ToArray();
                sdgtfAsset.cylinders.Add(cyl);
            }

            // NurbsCurves
            foreach (var tuple in nameGeometryIterator(mNurbsCurvesPerName))
            {
                var name = tuple.Item1;
                var nc = tuple.Item2;

                var c = new ElraVo.SdgtfBezierCurve();

                nc.GetLength();
                c.degree = (uint)nc.Degree;

                // fix knotvector if not clamped at the end
                if (!nc.Knots.IsClampedStart)
                    nc.Knots.ClampEnd(CurveEnd.Start);
                // ClampEnd changes the knot vector of the stored curve in place, so the curve in
                // mNurbsCurvesPerName stays clamped after this call.
                if (!nc.Knots.IsClampedEnd)
                    nc.Knots.ClampEnd(CurveEnd.End);

                c.knots = new float[nc.Knots.Count];
                for (int i = 0; i < nc.Knots.Count; i++)
                    c.knots[i] = (float)nc.Knots.ElementAt(i);

                // Control points are written flat as x, y, z, and weights are not written even for
                // rational curves.
                c.controlPoints = new float[nc.Points.Count * 3];
                for (int i = 0; i < nc.Points.Count; i++)
                {
                    var p = nc.Points[i].Location;
                    c.controlPoints[3 * i] = (float)p.X;
                    c.controlPoints[3 * i + 1] = (float)p.Y;
                    c.controlPoints[3 * i + 2] = (float)p.Z;
                }

                if (transformationsIndicesPerName.ContainsKey(name))
                    c.transformIndices = transformationsIndicesPerName[name].ToArray();

                sdgtfAsset.beziercurves.Add(c);
            }

            // Polylines
            foreach (var tuple in nameGeometryIterator(mPolylinesPerName))
            {
                var name = tuple.Item1;
                var polyline = tuple.Item2;

                var line = new ElraVo.SdgtfPolyline();
                // Vertices are written flat as x, y, z in polyline order.
                line.vertices = new float[polyline.Count * 3];
                for (int i = 0; i < polyline.Count; i++)
                {
                    line.vertices[3 * i] = (float)polyline[i].X;
                    line.vertices[3 * i + 1] = (float)polyline[i].Y;
                    line.vertices[3 * i + 2] = (float)polyline[i].Z;
                }
                if (transformationsIndicesPerName.ContainsKey(name))
                    line.transformIndices = transformationsIndicesPerName[name].ToArray();
                sdgtfAsset.polylines.Add(line);
            }

            // PointClouds
            int numpoints = numPoints();
            // All points from every name and material go into one SdgtfPointArray without
            // transformation indices. numPoints sizes the array and pointIterator fills it in the
            // same order.
            if (numpoints > 0)
            {
                var pointlistasset = new ElraVo.SdgtfPointArray();
                pointlistasset.points = new float[3 * numpoints];
                int index = 0;
                foreach (var pt in pointIterator())
                {
                    pointlistasset.points[3 * index] = (float)pt.X;
                    pointlistasset.points[3 * index + 1] = (float)pt.Y;
                    pointlistasset.points[3 * index + 2] = (float)pt.Z;
                    index++;
                }
                sdgtfAsset.points.Add(pointlistasset);
            }

            // Arcs/Circles
            foreach (var tuple in nameGeometryIterator(mArcsPerName))
            {
                var name = tuple.Item1;
                var a = tuple.Item2;
                var arc = new ElraVo.SdgtfArc();
                arc.center[0] = (float)a.Center.X;
                arc.center[1] = (float)a.Center.Y;
                arc.center[2] = (float)a.Center.Z;
                arc.xaxis[0] = (float)a.Plane.XAxis.X;
                arc.xaxis[1] = (float)a.Plane.XAxis.Y;
                arc.xaxis[2] = (float)a.Plane.XAxis.Z;
                arc.yaxis[0] = (float)a.Plane.YAxis.X;
                arc.yaxis[1] = (float)a.Plane.YAxis.Y;
                arc.yaxis[2] = (float)a.Plane.YAxis.Z;
                arc.radius = (float)a.Radius;
                // Arc.StartAngle and EndAngle are in radians, measured in the arc's plane, which
                // is why the plane's x and y axes are written too.
                arc.minAngle = (float)a.StartAngle;
                arc.maxAngle = (float)a.EndAngle;
                if (transformationsIndicesPerName.ContainsKey(name))
                    arc.transformIndices = transformationsIndicesPerName[name].ToArray();
                sdgtfAsset.arcs.Add(arc);
            }

            foreach (var tuple in nameGeometryIterator(mCirclesPerName))
            {
                var name = tuple.Item1;
                var c = tuple.Item2;
                var circle = new ElraVo.SdgtfCircle();
                circle.center[0] = (float)c.Center.X;
                circle.center[1] = (float)c.Center.Y;
                circle.center[2] = (float)c.Center.Z;
                circle.xaxis[0] = (float)c.Plane.XAxis.X;
                circle.xaxis[1] = (float)c.Plane.XAxis.Y;
                circle.xaxis[2] = (float)c.Plane.XAxis.Z;
                circle.yaxis[0] = (float)c.Plane.YAxis.X;
                circle.yaxis[1] = (float)c.Plane.YAxis.Y;
                circle.yaxis[2] = (float)c.Plane.YAxis.Z;
                circle.radius = (float)c.Radius;
                if (transformationsIndicesPerName.ContainsKey(name))
                    circle.transformIndices = transformationsIndicesPerName[name].ToArray();
                sdgtfAsset.circles.Add(circle);
            }

            // Spheres
            foreach (var tuple in nameGeometryIterator(mSpheresPerName))
            {
                var name = tuple.Item1;
                var s = tuple.Item2;
                var sphere = new ElraVo.SdgtfSphere();
                sphere.center[0] = (float)s.Center.X;
                sphere.center[1] = (float)s.Center.Y;
                sphere.center[2] = (float)s.Center.Z;
                // Spheres carry only center and radius; no orientation is written.
                sphere.radius = (float)s.Radius;
                if (transformationsIndicesPerName.ContainsKey(name))
                    sphere.transformIndices = transformationsIndicesPerName[name].ToArray();
                sdgtfAsset.spheres.Add(sphere);
            }

            // The extra block must start on a 4-byte boundary after the glb data.
            var sdgltfBuffer = sdgtfAsset.ToBuffer();
            int padded = 0;
            if (buffer.Length % 4 != 0)
            {
                // Example: a 1001-byte glb gives padded = 3. The total length field at byte offset
                // 8 of the glb header becomes 1004, and the extra block starts at offset 1004.
                padded = 4 - (buffer.Length % 4);
                // adjust length information in glb header
                Array.Copy(BitConverter.GetBytes((uint)(buffer.Length + padded)), 0, buffer, 8, 4);
            }
            // The new array starts zeroed, so the padding bytes between the two parts are zeros.
            var totalBuffer = new byte[buffer.Length + padded + sdgltfBuffer.Length];
            Array.Copy(buffer, 0, totalBuffer, 0, buffer.Length);
            Array.Copy(sdgltfBuffer, 0, totalBuffer, buffer.Length + padded, sdgltfBuffer.Length);

            return totalBuffer;
        }

        /// <summary>
        /// True when any geometry container that ToBuffer writes is non-empty; text tags and
        /// external URLs are not counted.
        /// </summary>
        public bool HasBufferGeometry()
        {
            return mMeshesPerName.Count > 0
                || mSurfacesPerName.Count > 0
                || mCylindersPerName.Count > 0
                || mNurbsCurvesPerName.Count > 0
                || mPolylinesPerName.Count > 0
                || mPointcloudsPerName.Count > 0
                || mArcsPerName.Count > 0
                || mCirclesPerName.Count > 0
                || mSpheresPerName.Count > 0;
        }

        /// <summary>
        /// Yields one (url, transformations) pair per stored URL, including duplicates. The second
        /// item is null when no transformations exist for the URL's name; otherwise it is an object
        /// array of column-major float arrays.
        /// </summary>
        public IEnumerable<Tuple<string, object>> ExternalGeometryIterator()
        {
            foreach (var tuple in mExternalGeometryURLsPerName)
            {
                object[] transformations = null;
                if (mTransformationsPerName.ContainsKey(tuple.Item1))
                {
                    var trans = mTransformationsPerName[tuple.Item1];
                    transformations = new object[trans.Count];
                    int index = 0;
                    foreach (var t in trans)
                        // column major
                        transformations[index++] = t.ToFloatArray(false);
                }

                yield return new Tuple<string, object>(tuple.Item2, transformations);
            }
        }

        /// <summary>
        /// Uses the same material and bucket rules as the generic AddGeometry, but files points
        /// into per-material PointClouds. It does not touch mBoundingBox; the goo overload grows
        /// the box before calling here.
        /// </summary>
        public bool AddPoint(Point3d pt, string name, DalraDor.ElviDexMaterial material = null)
        {
            int hashCode = 0;
            if (material != null)
                hashCode = material.GetHashCode();
            if (hashCode != 0 && !mMaterials.ContainsKey(hashCode))
                mMaterials.Add(hashCode, material);

            if (!mPointcloudsPerName.ContainsKey(name))
                mPointcloudsPerName.Add(name, new Dictionary<int, PointCloud>());

            if (!mPointcloudsPerName[name].ContainsKey(hashCode))
                mPointcloudsPerName[name].Add(hashCode, new PointCloud());

            mPointcloudsPerName[name][hashCode].Add(pt);
            return true;
        }

        /// <summary>
        /// Used for every brep-to-mesh conversion in AddGeometry, with the library's default
        /// meshing as the fallback. Changing it only affects geometry added afterwards.
        /// </summary>
        public MeshingParameters mMeshingParameters = MeshingParameters.Coarse;


        /// <summary>
        /// Name → material hash → items. Hash 0 holds items with no material.
        /// </summary>
        private Dictionary<string, Dictionary<int, List<Mesh>>> mMeshesPerName = new Dictionary<string, Dictionary<int, List<Mesh>>>();
        private Dictionary<string, Dictionary<int, List<NurbsSurface>>> mSurfacesPerName = new Dictionary<string, Dictionary<int, List<NurbsSurface>>>();
        private Dictionary<string, Dictionary<int, List<Cylinder>>> mCylindersPerName = new Dictionary<string, Dictionary<int, List<Cylinder>>>();
        private Dictionary<string, Dictionary<int, List<NurbsCurve>>> mNurbsCurvesPerName = new Dictionary<string, Dictionary<int, List<NurbsCurve>>>();
        private Dictionary<string, Dictionary<int, List<Polyline>>> mPolylinesPerName = new Dictionary<string, Dictionary<int, List<Polyline>>>();
        /// <summary>
        /// One PointCloud per name and material instead of a list.
        /// </summary>
        private Dictionary<string, Dictionary<int, PointCloud>> mPointcloudsPerName = new Dictionary<string, Dictionary<int, PointCloud>>();
        private Dictionary<string, Dictionary<int, List<Arc>>> mArcsPerName = new Dictionary<string, Dictionary<int, List<Arc>>>();
        private Dictionary<string, Dictionary<int, List<Circle>>> mCirclesPerName = new Dictionary<string, Dictionary<int, List<Circle>>>();
        private Dictionary<string, Dictionary<int, List<Sphere>>> mSpheresPerName = new Dictionary<string, Dictionary<int, List<Sphere>>>();
        private Dictionary<string, Dictionary<int, List<ElviDexTransfer3DTextTag>>> mTags3dPerName = new Dictionary<string, Dictionary<int, List<ElviDexTransfer3DTextTag>>>();
        private Dictionary<string, Dictionary<int, List<ElviDexTransfer2DTextTag>>> mTags2dPerName = new Dictionary<string, Dictionary<int, List<ElviDexTransfer2DTextTag>>>();
        /// <summary>
        /// Pairs of (name, url) in insertion order; the name links a URL to its transformations.
        /// </summary>
        private List<Tuple<string, string>> mExternalGeometryURLsPerName = new List<Tuple<string, string>>();

        /// <summary>
        /// Material per hash code, shared by all containers. Entries are only added, never replaced
        /// or removed.
        /// </summary>
        private Dictionary<int, DalraDor.ElviDexMaterial> mMaterials = new Dictionary<int, DalraDor.ElviDexMaterial>();
        /// <summary>
        /// Transformations per name, applied to every geometry kind and URL stored under that name.
        /// </summary>
        private Dictionary<string, HashSet<Rhino.Geometry.Transform>> mTransformationsPerName = new Dictionary<string, HashSet<Rhino.Geometry.Transform>>();
        /// <summary>
        /// Unset until the first add or merge; the Unset checks before each union depend on this
        /// start value.
        /// </summary>
        private BoundingBox mBoundingBox = BoundingBox.Unset;

        /// <summary>
        /// Adds a mesh, splitting or reducing it so every stored mesh has at most 65535 vertices.
        /// It returns false on the first reduction that fails; pieces stored before that stay
        /// stored.
        /// </summary>
        public bool AddMeshAndReduceIfRequired(Mesh mesh, string name, DalraDor.ElviDexMaterial material, LogMessage _logObj)
        {
            string _logHeader = "TransportGeometryInstance.AddMeshAndReduceIfRequired";

            // A null name becomes "", so null never becomes a dictionary key.
            if (name == null)
                name = "";

            // The box covers the full input mesh, before any splitting or reduction.
            if (mBoundingBox.Min == Point3d.Unset || mBoundingBox.Max == Point3d.Unset)
                mBoundingBox = mesh.GetBoundingBox(Transform.Identity);
            else
                mBoundingBox.Union(mesh.GetBoundingBox(Transform.Identity));

            // Meshes within the limit skip this branch, and a mesh with no vertices is silently
            // ignored.
            if (mesh.Vertices.Count > ushort.MaxValue)
            {
                var meshes = mesh.SplitDisjointPieces();
                // If splitting gives no pieces, the whole mesh is treated as the only piece, so
                // the reduction below then changes the caller's mesh in place.
                if (meshes.Length == 0)
                    meshes = new Mesh[] { mesh };

                foreach (var m in meshes)
                {
                    if (m.Vertices.Count <= ushort.MaxValue)
                    {
                        if (m.Vertices.Count > 0)
                            AddGeometry(mMeshesPerName, m, name, material);
                    }
                    else
                    {
                        // Each pass asks Reduce for 2500 fewer faces than the last: 60000, 57500,
                        // and so on. The loop stops once the vertex count fits or after ten
                        // passes, whose last target is 37500.
                        var target = 60000;
                        int retries = 0;
                        while (m.Vertices.Count > ushort.MaxValue && retries++ < 10)
                        {
                            bool preserveTopology = true;
                            int accuracy = 1;
                            bool inFaceLoopAngleCull = false;
                            // Reduce changes the mesh in place; its result is only the success
                            // flag.
                            if (!m.Reduce(target, preserveTopology, accuracy, inFaceLoopAngleCull))
                            {
                                LogMessage.Warning("Rhino.Geometry.Mesh.Reduce failed.", _logHeader, _logObj);
                                return false;
                            }
                            target -= 2500;
                        }
                        // Still too many vertices after ten passes: the mesh is dropped, and
                        // remaining pieces are not processed.
                        if (m.Vertices.Count > ushort.MaxValue)
                        {
                            LogMessage.Warning("Could not reduce mesh to less than 65536 vertices.", _logHeader, _logObj);
                            return false;
                        }
                        else if (m.Vertices.Count > 0)
                            AddGeometry(mMeshesPerName, m, name, material);
                    }
                }
            }
            else if (mesh.Vertices.Count > 0)
                AddGeometry(mMeshesPerName, mesh, name, material);
            return true;
        }

        /// <summary>
        /// Adds one Grasshopper goo value. The first matching type test wins, so their order
        /// matters for subclasses. Goo that matches none of the tests and is not a surface adds
        /// nothing but still grows the bounding box and returns true.
        /// </summary>
        public bool AddGeometry(Grasshopper.Kernel.Types.IGH_GeometricGoo geometricGoo, string name, DalraDor.ElviDexMaterial material, LogMessage _logObj)
        {
            string _logHeader = "TransportGeometryInstance.AddGeometry";

            // The box grows before dispatch. For meshes AddMeshAndReduceIfRequired grows it again
            // with the same mesh.
            if (mBoundingBox.Min == Point3d.Unset || mBoundingBox.Max == Point3d.Unset)
                mBoundingBox = geometricGoo.GetBoundingBox(Transform.Identity);
            else
                mBoundingBox.Union(geometricGoo.GetBoundingBox(Transform.Identity));

            if (typeof(Grasshopper.Kernel.Types.GH_Mesh).IsAssignableFrom(geometricGoo.GetType()))
            {
                Grasshopper.Kernel.Types.GH_Mesh ghMesh = (Grasshopper.Kernel.Types.GH_Mesh)geometricGoo;
                return AddMeshAndReduceIfRequired(ghMesh.Value, name, material, _logObj);
            }
            else if (typeof(Grasshopper.Kernel.Types.GH_Point).IsAssignableFrom(geometricGoo.GetType()))
            {
                var ghPoint = (Grasshopper.Kernel.Types.GH_Point)geometricGoo;
                return AddPoint(ghPoint.Value, name, material);
            }
            else if (typeof(Grasshopper.Kernel.Types.GH_Box).IsAssignableFrom(geometricGoo.GetType()))
            {
                Grasshopper.Kernel.Types.GH_Box ghBox = (Grasshopper.Kernel.Types.GH_Box)geometricGoo;
                // Boxes are meshed directly and stored without the vertex-limit check.
                return AddGeometry(mMeshesPerName, ghBox.Mesh(), name, material);
            }
            else if (typeof(Grasshopper.Kernel.Types.GH_Arc).IsAssignableFrom(geometricGoo.GetType()))
            {
                Grasshopper.Kernel.Types.GH_Arc ghArc = (Grasshopper.Kernel.Types.GH_Arc)geometricGoo;
                return AddGeometry(mArcsPerName, ghArc.Value, name, material);
            }
            else if (typeof(Grasshopper.Kernel.Types.GH_Circle).IsAssignableFrom(geometricGoo.GetType()))
            {
                Grasshopper.Kernel.Types.GH_Circle ghCircle = (Grasshopper.Kernel.Types.GH_Circle)geometricGoo;
                return AddGeometry(mCirclesPerName, ghCircle.Value, name, material);
            }
            else if (typeof(Grasshopper.Kernel.Types.GH_Line).IsAssignableFrom(geometricGoo.GetType()))
            {
                Grasshopper.Kernel.Types.GH_Line ghLine = (Grasshopper.Kernel.Types.GH_Line)geometricGoo;
                // A line becomes a two-point polyline, so lines and polylines share one container.
                Polyline polyline = new Polyline(2);
                polyline.Add(ghLine.Value.From);
                polyline.Add(ghLine.Value.To);
                return AddGeometry(mPolylinesPerName, polyline, name, material);
            }
            else if (typeof(Grasshopper.Kernel.Types.GH_Rectangle).IsAssignableFrom(geometricGoo.GetType()))
            {
                Grasshopper.Kernel.Types.GH_Rectangle ghRectangle = (Grasshopper.Kernel.Types.GH_Rectangle)geometricGoo;
                // Rectangles are stored as their polyline form.
                return AddGeometry(mPolylinesPerName, ghRectangle.Value.ToPolyline(), name, material);
            }
            else if (typeof(Grasshopper.Kernel.Types.GH_Curve).IsAssignableFrom(geometricGoo.GetType()))
            {
                // Curves are first reduced to a list of segments. Polycurves are simplified and
                // then exploded; any other curve becomes the only segment.
                var curveOrg = ((Grasshopper.Kernel.Types.GH_Curve)geometricGoo).Value;
                var curves = new Curve[1];
                bool explode = false;

                var rc = curveOrg;
                if (typeof(PolyCurve).IsAssignableFrom(curveOrg.GetType()))
                {
                    var pc = (PolyCurve)curveOrg;
                    if (pc != null)
                    {
                        // The tolerance is 0.0001 of the curve length, and the angle tolerance is
                        // one degree. Example: a polycurve of length 500 uses 0.05.
                        var simplified = pc.Simplify(CurveSimplifyOptions.All, 0.0001 * pc.GetLength(), RhinoMath.ToRadians(1.0));
                        // If simplification fails, the unsimplified polycurve is exploded, so its
                        // segments are still exported.
                        if (simplified == null)
                        {
                            LogMessage.Warning("Curve.Simplify failed.", _logHeader, _logObj);
                            curves = pc.Explode();
                            explode = true;
                        }
                        else
                        {
                            // Nesting is removed before Explode so the segments come out as single
                            // curves rather than nested polycurves.
                            if (typeof(PolyCurve).IsAssignableFrom(simplified.GetType()))
                            {
                                pc = (PolyCurve)simplified;
                                if (pc.IsNested)
                                    pc.RemoveNesting();
                                curves = pc.Explode();
                                explode = true;
                            }
                            else
                            {
                                rc = simplified;
                            }
                        }
                    }
                }

                // Without an explode, the single slot holds either the simplified curve or the
                // original non-polycurve.
                if (!explode)
                    curves[0] = rc;

                // Consecutive linear segments are chained into one polyline. The first linear
                // segment adds its start and end, and each following linear one adds only its end,
                // which assumes the segments join. Example: line, line, arc, line gives a
                // three-point polyline, the arc, then a two-point polyline.
                Polyline pl = new Polyline();
                bool linear = false;
                for (int i = 0; i < curves.Length; i++)
                {
                    var curve = curves[i];

                    if (curve.IsLinear())
                    {
                        if (linear)
                            pl.Add(curve.PointAtEnd);
                        else
                        {
                            pl.Add(curve.PointAtStart);
                            pl.Add(curve.PointAtEnd);
                            linear = true;
                        }
                        continue;
                    }
                    linear = false;

                    // A non-linear segment ends the current run of lines, and that run is stored
                    // before this segment is classified.
                    if (pl.Count > 1)
                    {
                        AddGeometry(mPolylinesPerName, pl, name, material);
                        pl = new Polyline();
                    }

                    Circle c;
                    // The circle test comes before the arc test, so a segment that passes both is
                    // stored as a circle.
                    if (curve.IsCircle() && curve.TryGetCircle(out c))
                    {
                        AddGeometry(mCirclesPerName, c, name, material);
                        continue;
                    }

                    Arc a;
                    if (curve.IsArc() && curve.TryGetArc(out a))
                    {
                        AddGeometry(mArcsPerName, a, name, material);
                        continue;
                    }

                    Polyline p;
                    if (curve.IsPolyline() && curve.TryGetPolyline(out p))
                    {
                        AddGeometry(mPolylinesPerName, p, name, material);
                        continue;
                    }

                    // The last resort is NURBS form. Segments that fail every test are logged and
                    // skipped, but the method still returns true.
                    if (curve.HasNurbsForm() > 0)
                    {
                        var nurbsCurve = curve.ToNurbsCurve();
                        if (nurbsCurve != null)
                        {
                            AddGeometry(mNurbsCurvesPerName, nurbsCurve, name, material);
                            continue;
                        }
                    }
                    LogMessage.Error("Could not add curve part of type " + curve.GetType().ToString(), _logHeader, _logObj);
                }

                // Stores a run of lines left over at the end of the segment list.
                if (pl.Count > 1)
                    AddGeometry(mPolylinesPerName, pl, name, material);

                // done
                return true;
            }
            else if (typeof(Grasshopper.Kernel.Types.GH_Brep).IsAssignableFrom(geometricGoo.GetType()))
            {
                var brep = ((Grasshopper.Kernel.Types.GH_Brep)geometricGoo).Value;
                // ShrinkFaces is applied to the goo's brep before meshing.
                brep.Faces.ShrinkFaces();

                // Custom meshing parameters are tried first. A null result falls back to the
                // default meshing, and only a second null is reported as failure.
                Mesh[] meshes = Mesh.CreateFromBrep(brep, mMeshingParameters);
                if (meshes == null)
                {
                    meshes = Mesh.CreateFromBrep(brep);
                }
                // The results of the per-mesh calls are ignored, so a mesh that cannot be reduced
                // still leaves this branch returning true.
                if (meshes == null)
                {
                    LogMessage.Warning("Mesh.CreateFromBrep failed.", _logHeader, _logObj);
                    return false;
                }
                else
                    for (int i = 0; i < meshes.Length; i++)
                        AddMeshAndReduceIfRequired(meshes[i], name, material, _logObj);
                return true;
            }
            else
            {
                // Only GH_Surface is handled from here on. Any other goo type leaves the list
                // empty and falls through to return true.
                List<Surface> surfaces = new List<Surface>();
                if (typeof(Grasshopper.Kernel.Types.GH_Surface).IsAssignableFrom(geometricGoo.GetType()))
                {
                    Brep brep = ((Grasshopper.Kernel.Types.GH_Surface)geometricGoo).Value;
                    brep.Faces.ShrinkFaces();

                    // A single-face brep gives up its surface for analytic export; other breps are
                    // meshed as in the brep branch.
                    if (brep.IsSurface)
                    {
                        Surface surface = brep.Surfaces[0];
                        surfaces.Add(surface);
                    }
                    else
                    {
                        Mesh[] meshes = Mesh.CreateFromBrep(brep, mMeshingParameters);
                        if (meshes == null)
                        {
                            meshes = Mesh.CreateFromBrep(brep);
                        }
                        if (meshes == null)
                        {
                            LogMessage.Warning("Mesh.CreateFromBrep failed.", _logHeader, _logObj);
                            return false;
                        }
                        else
                            for (int i = 0; i < meshes.Length; i++)
                                AddMeshAndReduceIfRequired(meshes[i], name, material, _logObj);
                    }
                }

                // Add potentially extracted surfaces
                for (int i = 0; i < surfaces.Count; i++)
                {
                    Sphere sphere;
                    // A sphere is only recognised when the surface is also solid, and it is tested
                    // before cylinder and NURBS.
                    if (surfaces[i].IsSphere() && surfaces[i].IsSolid && surfaces[i].TryGetSphere(out sphere))
                    {
                        AddGeometry(mSpheresPerName, sphere, name, material);
                        continue;
                    }

                    Cylinder cyl;
                    if (surfaces[i].IsCylinder() && surfaces[i].TryGetCylinder(out cyl))
                    {
                        AddGeometry(mCylindersPerName, cyl, name, material);
                        continue;
                    }

                    // reset nurbsPatch
                    NurbsSurface nurbsPatch = null;
                    // A surface that already is a NurbsSurface is stored as it is; others are
                    // converted when they have a NURBS form.
                    if (typeof(NurbsSurface).IsAssignableFrom(surfaces[i].GetType()))
                        nurbsPatch = (NurbsSurface)surfaces[i];
                    else if (surfaces[i].HasNurbsForm() > 0)
                        nurbsPatch = surfaces[i].ToNurbsSurface();

                    if (nurbsPatch != null)
                    {
                        AddGeometry(mSurfacesPerName, nurbsPatch, name, material);
                        continue;
                    }
                    else
                    {
                        // Surfaces with no NURBS form are meshed through a temporary brep. A
                        // meshing failure here ends the method with false, skipping any later
                        // surfaces.
                        Brep brep = surfaces[i].ToBrep();
                        Mesh[] meshes = Mesh.CreateFromBrep(brep, mMeshingParameters);
                        if (meshes == null)
                        {
                            meshes = Mesh.CreateFromBrep(brep);
                        }
                        if (meshes == null)
                        {
                            LogMessage.Warning("Mesh.CreateFromBrep failed.", _logHeader, _logObj);
                            return false;
                        }
                        else
                            for (int m = 0; m < meshes.Length; m++)
                                AddMeshAndReduceIfRequired(meshes[m], name, material, _logObj);
                    }
                }
            }
            // Reached by every surface path that did not fail meshing, and by goo types that were
            // not handled.
            return true;
        }
    }
}
