using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Chassis.Interior
{
    /// <summary>
    /// Reading a mesh whose reads are turned off, then building a copy from the result.
    ///
    /// <c>Mesh.GetVertexBuffer</c> and <c>Mesh.GetIndexBuffer</c> return the GPU buffers even
    /// when the CPU arrays are gone. <see cref="Copy"/> reads them as 32-bit floats and 16- or
    /// 32-bit indices, leaves out the triangles a predicate picks and assigns the rest to a
    /// fresh mesh. The original mesh is never touched, and every copy is cached per source mesh.
    /// </summary>
    internal static class ShellCut
    {
        private const float Above = 0.10f;      // how far over the belt a lid may sit
        private const float Below = 0.12f;      // how far under the belt a lid may sit
        private const float Margin = 0.06f;
        private const float WallUp = 0.85f;     // cosine of a face that faces up
        private const float Clear = 0.05f;      // metres of tolerance

        private static readonly Dictionary<string, Mesh> _cut = new Dictionary<string, Mesh>();

        /// <summary>
        /// A copy of <paramref name="src"/> without the flat faces at belt height inside the
        /// band that have something above them.
        /// </summary>
        internal static Mesh Open(Mesh src, string code, Matrix4x4 toRoot, Bounds band,
            bool[] window, out string report)
        {
            // The key joins code and the mesh instance id, so the same mesh opened under another
            // code gets its own copy. Band and window are not in the key: the first call for a key
            // decides the result.
            string key = code + "|" + src.GetInstanceID();
            if (_cut.TryGetValue(key, out Mesh cut))
            {
                report = cut != null ? "open copy reused" : "no lid";
                return cut;
            }

            float belt = band.min.y;
            float x0 = band.min.x - Margin, x1 = band.max.x + Margin;
            float z0 = band.min.z - Margin, z1 = band.max.z + Margin;
            var cover = new Cover(belt + Above);
            int open = 0;
            Bounds kept = default;

            Mesh result = null;
            try
            {
                // A triangle is dropped only when it is a lid and something lies over its centre.
                // Submeshes marked in window are never dropped, and the scan over all triangles
                // runs first, so cover is complete before any face is tested.
                result = Copy(src, toRoot, (int s, Vector3 a, Vector3 b, Vector3 c, out float area) =>
                {
                    area = 0f;
                    if ((window != null && s < window.Length && window[s])
                        || !IsLid(a, b, c, belt, x0, x1, z0, z1, out area))
                        return false;
                    Vector3 mid = (a + b + c) / 3f;
                    // a flat face with something above it is dropped
                    if (cover.Over(mid))
                        return true;
                    // Kept lids are counted and their spread recorded only for the report; they
                    // stay in the copy.
                    if (open++ == 0) kept = new Bounds(mid, Vector3.zero); else kept.Encapsulate(mid);
                    return false;
                }, "_Chassis_open", out int removed, out float area, out report,
                scan: cover.Add);
                if (result != null)
                {
                    report = "lid of " + removed + " triangle(s), " + area.ToString("F2") + " m2 removed";
                }
                else if (report == null)
                {
                    report = "no lid";
                }
                if (open > 0)
                    report += "; " + open + " flat triangle(s) at belt height kept, nothing above them (x "
                        + kept.min.x.ToString("F2") + ".." + kept.max.x.ToString("F2") + ", z "
                        + kept.min.z.ToString("F2") + ".." + kept.max.z.ToString("F2") + ")";
            }
            catch (System.Exception ex)
            {
                report = "readback threw: " + ex.Message;
                Core.Log.Error("[Interior] opening " + src.name + " failed: " + ex);
            }

            // A null result is cached as well, so a mesh that could not be read, or had no lid, is
            // not read back again. The cached null is reported as "no lid" on reuse, whatever the
            // first cause was.
            _cut[key] = result;
            return result;
        }

        /// <summary>
        /// A copy of <paramref name="src"/> with its faces inside any of <paramref name="boxes"/>
        /// removed. Cached under the boxes' own key.
        /// </summary>
        internal static Mesh Cut(Mesh src, string boxesKey, Matrix4x4 toRoot, List<Bounds> boxes, out string report)
        {
            // Only boxesKey identifies the boxes, so two different box lists given the same key
            // share one cached copy.
            string key = "cut|" + boxesKey + "|" + src.GetInstanceID();
            if (_cut.TryGetValue(key, out Mesh cut))
            {
                report = cut != null ? "cut copy reused" : "nothing inside the boxes";
                return cut;
            }

            Mesh result = null;
            try
            {
                result = Copy(src, toRoot, (int s, Vector3 a, Vector3 b, Vector3 c, out float area) =>
                {
                    // The area is worked out before the test, because Copy adds it to the total
                    // only for triangles that are dropped.
                    area = Vector3.Cross(b - a, c - a).magnitude * 0.5f;
                    Vector3 mid = (a + b + c) / 3f;
                    foreach (Bounds box in boxes)
                        if (box.Contains(mid)) return true;
                    return false;
                }, "_Chassis_cut", out int removed, out float area, out report);
                if (result != null)
                {
                    report = removed + " triangle(s), " + area.ToString("F2") + " m2 cut";
                }
                else if (report == null)
                {
                    report = "nothing inside the boxes";
                }
            }
            catch (System.Exception ex)
            {
                report = "readback threw: " + ex.Message;
                Core.Log.Error("[Tuning] cutting " + src.name + " failed: " + ex);
            }

            _cut[key] = result;
            return result;
        }

        /// <summary>
        /// Every triangle of <paramref name="src"/>, transformed by <paramref name="toRoot"/>,
        /// whether its mesh can be read or not. With a band, flat faces at belt height that have
        /// something above them are left out. <paramref name="report"/> explains a null.
        /// </summary>
        internal static List<Vector3> Triangles(Mesh src, Matrix4x4 toRoot, Bounds? band,
            bool[] window, out string report)
        {
            var tris = new List<Vector3>();
            float belt = band?.min.y ?? 0f;
            float x0 = 0f, x1 = 0f, z0 = 0f, z1 = 0f;
            if (band.HasValue)
            {
                Bounds b = band.Value;
                x0 = b.min.x - Margin; x1 = b.max.x + Margin;
                z0 = b.min.z - Margin; z1 = b.max.z + Margin;
            }
            // everything higher than the lid band, gathered before the faces are walked
            var cover = new Cover(belt + Above);
            try
            {
                Copy(src, toRoot, (int s, Vector3 a, Vector3 b, Vector3 c, out float area) =>
                {
                    area = 0f;
                    bool glass = window != null && s < window.Length && window[s];
                    // a flat face at belt height with something above it is not listed
                    if (band.HasValue && !glass
                        && IsLid(a, b, c, belt, x0, x1, z0, z1, out _)
                        && cover.Over((a + b + c) / 3f))
                        return false;
                    tris.Add(a);
                    tris.Add(b);
                    tris.Add(c);
                    // Never dropping means Copy makes no mesh here; the list is filled as a side
                    // effect and the callback serves only as a walker.
                    return false;
                }, "_Chassis_probe", out _, out _, out report,
                scan: band.HasValue ? new System.Action<Vector3, Vector3, Vector3>(cover.Add) : null);
            }
            catch (System.Exception ex)
            {
                report = "readback threw: " + ex.Message;
                Core.Log.Warning("[Interior] reading " + src.name + " for the shell test failed: " + ex.Message);
                return null;
            }
            // Copy reports null with a null report when nothing was dropped, so a null report
            // means the whole mesh was walked and tris is complete.
            return report == null ? tris : null;
        }

        /// <summary>
        /// A copy of <paramref name="src"/> with its side walls levelled - see <see cref="Level"/>.
        /// No face is removed; submeshes marked in <paramref name="window"/> are left as they are.
        /// </summary>
        internal static Mesh Inside(Mesh src, Matrix4x4 toRoot, bool[] window, out string report)
        {
            string key = "in|" + src.GetInstanceID();
            if (_cut.TryGetValue(key, out Mesh made))
            {
                report = made != null ? "inside copy reused" : "could not be read before";
                return made;
            }
            Mesh result = null;
            try
            {
                result = Copy(src, toRoot, (int s, Vector3 a, Vector3 b, Vector3 c, out float area) =>
                {
                    area = 0f;
                    return false;
                }, "_Chassis_inside", out _, out _, out report, level: window ?? System.Array.Empty<bool>());
                if (result != null)
                {
                    report = "side walls levelled";
                    Core.Log.Msg("[Interior] " + src.name + ": lining copy with levelled side walls made.");
                }
            }
            catch (System.Exception ex)
            {
                report = "readback threw: " + ex.Message;
                Core.Log.Error("[Interior] levelling the side walls of " + src.name + " failed: " + ex);
            }
            _cut[key] = result;
            return result;
        }

        internal static void Reset()
        {
            // The copies are kept from the unused-asset sweep, so only this frees them.
            foreach (Mesh m in _cut.Values) if (m != null) Object.Destroy(m);
            _cut.Clear();
        }

        /// <summary>
        /// The triangles that reach above a given height, so a point can be tested for having
        /// something over it.
        /// </summary>
        private sealed class Cover
        {
            private readonly float _from;
            private readonly List<Vector3> _tris = new List<Vector3>();
            internal Cover(float from) { _from = from; }

            internal void Add(Vector3 a, Vector3 b, Vector3 c)
            {
                // Only triangles reaching above the lid band are kept, so the lid faces
                // themselves, which sit at most Above over the belt, never count as their own
                // cover.
                if (Mathf.Max(a.y, Mathf.Max(b.y, c.y)) <= _from) return;
                _tris.Add(a); _tris.Add(b); _tris.Add(c);
            }

            /// <summary>Whether a stored triangle lies more than <see cref="Clear"/> above the point.</summary>
            internal bool Over(Vector3 p)
            {
                for (int i = 0; i + 2 < _tris.Count; i += 3)
                {
                    Vector3 a = _tris[i], b = _tris[i + 1], c = _tris[i + 2];
                    float denom = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                    // Triangles that are edge-on when seen from above have no area in x/z, so they
                    // can never be over a point and are skipped.
                    if (Mathf.Abs(denom) < 1e-8f) continue;
                    float u = ((b.z - c.z) * (p.x - c.x) + (c.x - b.x) * (p.z - c.z)) / denom;
                    float v = ((c.z - a.z) * (p.x - c.x) + (a.x - c.x) * (p.z - c.z)) / denom;
                    float w = 1f - u - v;
                    if (u < 0f || v < 0f || w < 0f) continue;
                    // Barycentric weights of the point in the triangle's x/z projection; the
                    // height at the point is interpolated from the corners. Example: a point at
                    // the centroid gets u = v = w = 1/3, so a roof at 1.50, 1.50 and 1.56 gives
                    // 1.52, and a point at y 1.40 is covered because 1.52 > 1.40 + 0.05.
                    if (u * a.y + v * b.y + w * c.y > p.y + Clear) return true;
                }
                return false;
            }
        }

        private delegate bool DropTriangle(int submesh, Vector3 a, Vector3 b, Vector3 c, out float area);

        /// <summary>
        /// Whether a face faces up, has every corner within the lid band around the belt and
        /// lies inside the footprint.
        /// </summary>
        private static bool IsLid(Vector3 a, Vector3 b, Vector3 c, float belt,
            float x0, float x1, float z0, float z1, out float area)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            area = n.magnitude * 0.5f;
            // A face is flat when the vertical part of its normal is at least 0.85 of its length,
            // about within 32 degrees of straight up or down. Slivers under 1e-6 m2 are refused so
            // their unreliable normals do not count.
            if (area < 1e-6f || Mathf.Abs(n.y) < WallUp * n.magnitude) return false;
            Vector3[] corners = { a, b, c };
            foreach (Vector3 p in corners)
            {
                // Every corner must lie between belt - 0.12 and belt + 0.10, so a face that climbs
                // into the roof or drops into the doors is not a lid.
                if (p.y < belt - Below || p.y > belt + Above) return false;
                if (p.x < x0 || p.x > x1 || p.z < z0 || p.z > z1) return false;
            }
            return true;
        }

        /// <summary>
        /// Side wall normals, levelled.
        ///
        /// Every normal used by a submesh not marked in <paramref name="keep"/> that does not
        /// point mostly up or down in root space loses its vertical part.
        /// </summary>
        private static void Level(Vector3[] normals, List<int[]> tris, bool[] keep, Matrix4x4 toRoot)
        {
            Matrix4x4 fromRoot = toRoot.inverse;
            // A vertex shared by several triangles or submeshes is levelled once; the first
            // unmarked submesh that uses it decides.
            var done = new bool[normals.Length];
            for (int s = 0; s < tris.Count; s++)
            {
                if (s < keep.Length && keep[s]) continue;
                foreach (int i in tris[s])
                {
                    if (done[i]) continue;
                    done[i] = true;
                    Vector3 root = toRoot.MultiplyVector(normals[i]).normalized;
                    // Normals pointing mostly up or down, such as a roof or floor, are left as
                    // they are; the rest keep only their horizontal part in root space and are
                    // then taken back to mesh space.
                    if (Mathf.Abs(root.y) >= WallUp) continue;
                    root.y = 0f;
                    normals[i] = fromRoot.MultiplyVector(root).normalized;
                }
            }
        }

        /// <summary>
        /// A copy of <paramref name="src"/> with the triangles <paramref name="drop"/> says go
        /// left out.
        ///
        /// The vertex and index data are read back from the GPU buffers. Anything that is not
        /// a single stream of Float32 channels, or whose read-back does not match the bounds,
        /// or whose submeshes are not triangles, is reported rather than guessed at, and no copy
        /// is made. The GPU buffers are released straight after reading. With
        /// <paramref name="level"/> the normals are levelled, skipping the submeshes it marks.
        /// <paramref name="scan"/> sees every triangle before <paramref name="drop"/> is asked.
        /// </summary>
        private static Mesh Copy(Mesh src, Matrix4x4 toRoot, DropTriangle drop, string suffix,
            out int removed, out float area, out string report,
            bool[] level = null, System.Action<Vector3, Vector3, Vector3> scan = null)
        {
            removed = 0;
            area = 0f;
            int count = src.vertexCount;
            int subs = src.subMeshCount;
            if (count <= 0 || subs <= 0) { report = "empty mesh"; return null; }
            if (src.vertexBufferCount != 1) { report = src.vertexBufferCount + " vertex streams, only one is read"; return null; }
            int stride = src.GetVertexBufferStride(0);
            // Every channel is read as 4-byte floats, so the stride has to be a whole number of
            // floats.
            if (stride <= 0 || stride % 4 != 0) { report = "vertex stride " + stride; return null; }

            // every channel in the stream - position, normal, tangent, colour, any uv stream -
            // is read as floats and passed through, so nothing but the triangle set changes
            Il2CppStructArray<VertexAttributeDescriptor> layout = src.GetVertexAttributes();
            var chans = new List<(VertexAttribute attr, int at, int dim)>();
            for (int i = 0; i < layout.Length; i++)
            {
                VertexAttributeDescriptor d = layout[i];
                if (d.format != VertexAttributeFormat.Float32)
                {
                    report = d.attribute + " is " + d.format + ", not Float32"; return null;
                }
                if (d.attribute != VertexAttribute.Position && d.attribute != VertexAttribute.Normal
                    && d.attribute != VertexAttribute.Tangent && d.attribute != VertexAttribute.Color
                    && !(d.attribute >= VertexAttribute.TexCoord0 && d.attribute <= VertexAttribute.TexCoord3
                        && d.dimension == 2))
                {
                    report = "channel " + d.attribute + " (" + d.dimension + "D) is not copied";
                    return null;
                }
                // Offsets are turned from bytes into float positions within one vertex's run of
                // step floats.
                chans.Add((d.attribute, src.GetVertexAttributeOffset(d.attribute) / 4, d.dimension));
            }
            GraphicsBuffer gb = src.GetVertexBuffer(0);
            if (gb == null) { report = "no GPU vertex buffer"; return null; }
            float[] vf;
            // The buffer is released even when reading fails; count * stride / 4 floats covers
            // every vertex.
            try { vf = Compat.Interop.ReadFloats(gb, count * stride / 4); } finally { gb.Release(); }

            GraphicsBuffer ib = src.GetIndexBuffer();
            if (ib == null) { report = "no GPU index buffer"; return null; }
            bool idx32 = src.indexFormat == IndexFormat.UInt32;
            int[] idx;
            try { idx = Compat.Interop.ReadIndices(ib, ib.count, idx32); } finally { ib.Release(); }

            int step = stride / 4;
            var positions = new Vector3[count];
            int posOff = -1;
            foreach (var c in chans)
                if (c.attr == VertexAttribute.Position)
                    posOff = c.at;
            if (posOff < 0) { report = "no position channel"; return null; }
            for (int v = 0; v < count; v++)
            {
                int j = v * step + posOff;
                positions[v] = new Vector3(vf[j], vf[j + 1], vf[j + 2]);
            }
            Bounds space = src.bounds;
            // Read-back size is compared with the mesh bounds. If they differ by more than 5 % of
            // the bounds' diagonal plus 1 cm, the layout was read wrong and nothing is built.
            Bounds seen = new Bounds(positions[0], Vector3.zero);
            for (int v = 1; v < count; v++) seen.Encapsulate(positions[v]);
            if ((seen.size - space.size).magnitude > Clear * space.size.magnitude + 0.01f)
            {
                report = "read-back vertices span " + seen.size.ToString("F2") + ", the mesh says " + space.size.ToString("F2");
                return null;
            }

            var roots = new Vector3[count];
            for (int v = 0; v < count; v++) roots[v] = toRoot.MultiplyPoint3x4(positions[v]);

            for (int s = 0; s < subs; s++)
            {
                SubMeshDescriptor d = src.GetSubMesh(s);
                if (d.topology != MeshTopology.Triangles)
                {
                    report = "submesh " + s + " is " + d.topology; return null;
                }
                // The submesh topology is checked on every pass, so a non-triangle submesh stops
                // the copy even without a scan.
                if (scan == null) continue;
                // Stepping in threes with i + 2 inside the range leaves any trailing one or two
                // indices unread.
                for (int i = d.indexStart; i + 2 < d.indexStart + d.indexCount; i += 3)
                    scan(roots[idx[i] + d.baseVertex], roots[idx[i + 1] + d.baseVertex],
                        roots[idx[i + 2] + d.baseVertex]);
            }

            var keepTris = new List<int[]>();
            for (int s = 0; s < subs; s++)
            {
                SubMeshDescriptor d = src.GetSubMesh(s);
                var kept = new List<int>(d.indexCount);
                for (int i = d.indexStart; i + 2 < d.indexStart + d.indexCount; i += 3)
                {
                    int a0 = idx[i] + d.baseVertex;
                    int b0 = idx[i + 1] + d.baseVertex;
                    int c0 = idx[i + 2] + d.baseVertex;
                    if (drop(s, roots[a0], roots[b0], roots[c0], out float triArea))
                    {
                        removed++;
                        area += triArea;
                        continue;
                    }
                    kept.Add(a0);
                    kept.Add(b0);
                    kept.Add(c0);
                }
                keepTris.Add(kept.ToArray());
            }
            // With nothing dropped and no levelling there is no copy to make; the null report
            // tells callers this is not a failure.
            if (removed == 0 && level == null) { report = null; return null; }

            Mesh m = new Mesh { name = src.name + suffix };
            // More than 65535 vertices cannot be indexed with 16 bits.
            if (count > 65535) m.indexFormat = IndexFormat.UInt32;
            m.vertices = positions;
            foreach (var c in chans)
            {
                if (c.attr == VertexAttribute.Position) continue;
                if (c.attr == VertexAttribute.Normal)
                {
                    Vector3[] ns = Read3(vf, count, step, c.at);
                    // Levelling uses the kept triangles, so normals used only by dropped faces
                    // stay as they were.
                    if (level != null) Level(ns, keepTris, level, toRoot);
                    m.normals = ns;
                }
                else if (c.attr == VertexAttribute.Tangent) m.tangents = Read4(vf, count, step, c.at, c.dim);
                else if (c.attr == VertexAttribute.Color) m.colors = Colors(Read4(vf, count, step, c.at, c.dim));
                else // uv streams
                {
                    var uv = new Vector2[count];
                    for (int v = 0; v < count; v++)
                    {
                        int j = v * step + c.at;
                        uv[v] = new Vector2(vf[j], vf[j + 1]);
                    }
                    switch (c.attr - VertexAttribute.TexCoord0)
                    {
                        case 0: m.uv = uv; break;
                        case 1: m.uv2 = uv; break;
                        case 2: m.uv3 = uv; break;
                        default: m.uv4 = uv; break;
                    }
                }
            }
            m.subMeshCount = subs;
            // The submesh layout follows the source and bounds are not recalculated. Calling
            // UploadMeshData(true) drops the CPU copy, so this mesh cannot be read either.
            for (int s = 0; s < subs; s++) m.SetTriangles(keepTris[s], s, false);
            m.bounds = space;
            m.UploadMeshData(true);
            // The copy lives in the cache, which has no other owner, so it is kept from being
            // unloaded as an unused asset.
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            report = null;
            return m;
        }

        private static Vector3[] Read3(float[] d, int count, int step, int at)
        {
            var a = new Vector3[count];
            for (int v = 0; v < count; v++)
            {
                int j = v * step + at;
                a[v] = new Vector3(d[j], d[j + 1], d[j + 2]);
            }
            return a;
        }

        private static Vector4[] Read4(float[] d, int count, int step, int at, int dim)
        {
            var a = new Vector4[count];
            for (int v = 0; v < count; v++)
            {
                int j = v * step + at;
                a[v] = new Vector4(d[j],
                    dim > 1 ? d[j + 1] : 0f, dim > 2 ? d[j + 2] : 0f, dim > 3 ? d[j + 3] : 1f);
            }
            return a;
        }

        private static Color[] Colors(Vector4[] v)
        {
            var c = new Color[v.Length];
            for (int i = 0; i < v.Length; i++) c[i] = new Color(v[i].x, v[i].y, v[i].z, v[i].w);
            return c;
        }
    }
}
