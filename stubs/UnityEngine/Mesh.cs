// Stand-in for UnityEngine's Mesh, MeshFilter and GraphicsBuffer (the engine is not available here): the arrays are held; the "GPU" buffers hand back the same data.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a mesh's vertex attribute arrays and a list of submeshes whose index arrays are stored
    /// relative to a base vertex, so triangles and GetSubMesh add the base back while
    /// GetIndexBuffer writes the stored values. Attribute getters hand out clones, or empty arrays
    /// once UploadMeshData(true) has cleared isReadable. Layout picks the attributes for the single
    /// interleaved float stream, keeping those whose length equals the vertex count, and the
    /// offset, stride and GetVertexBuffer code all read that list. GraphicsBuffer holds packed
    /// bytes that InternalGetData copies out, and Primitives builds the cube mesh that
    /// CreatePrimitive attaches.
    /// </summary>
    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        sealed class Sub { public int[] Indices = Array.Empty<int>(); public int BaseVertex; public MeshTopology Topology = MeshTopology.Triangles; }

        Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        Vector4[] tans = Array.Empty<Vector4>();
        Color[] cols = Array.Empty<Color>();
        Vector2[][] uvs = { Array.Empty<Vector2>(), Array.Empty<Vector2>(), Array.Empty<Vector2>(), Array.Empty<Vector2>() };
        List<Sub> subs = new() { new Sub() };
        internal override void AfterCopy() { uvs = (Vector2[][])uvs.Clone(); subs = new List<Sub>(subs); }

        public Mesh() { name = ""; }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        // UploadMeshData(true) drops the CPU copy: Unity then refuses script reads (empty arrays).
        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts.Length;
        public int vertexBufferCount => 1;

        T[] Read<T>(T[] a) => isReadable ? (T[])a.Clone() : Array.Empty<T>();
        public Il2CppStructArray<Vector3> vertices { get => Read(verts); set => verts = Arr<Vector3>(value); }
        public Il2CppStructArray<Vector3> normals { get => Read(norms); set => norms = Arr<Vector3>(value); }
        public Il2CppStructArray<Vector4> tangents { get => Read(tans); set => tans = Arr<Vector4>(value); }
        public Il2CppStructArray<Color> colors { get => Read(cols); set => cols = Arr<Color>(value); }
        public Il2CppStructArray<Vector2> uv { get => Read(uvs[0]); set => uvs[0] = Arr<Vector2>(value); }
        public Il2CppStructArray<Vector2> uv2 { get => Read(uvs[1]); set => uvs[1] = Arr<Vector2>(value); }
        public Il2CppStructArray<Vector2> uv3 { get => Read(uvs[2]); set => uvs[2] = Arr<Vector2>(value); }
        public Il2CppStructArray<Vector2> uv4 { get => Read(uvs[3]); set => uvs[3] = Arr<Vector2>(value); }
        static T[] Arr<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

        public Il2CppStructArray<int> triangles
        {
            get => isReadable ? subs.SelectMany(s => s.Indices.Select(i => i + s.BaseVertex)).ToArray() : Array.Empty<int>();
            set { subs.Clear(); subs.Add(new Sub { Indices = Arr<int>(value) }); RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new Sub()); if (value >= 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh >= subs.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            subs[submesh] = new Sub { Indices = triangles.Select(i => i - baseVertex).ToArray(), BaseVertex = baseVertex };
            if (calculateBounds) RecalculateBounds();
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index; i++) start += subs[i].Indices.Length;
            var s = subs[index];
            var d = new SubMeshDescriptor { indexStart = start, indexCount = s.Indices.Length, baseVertex = s.BaseVertex, topology = s.Topology };
            if (s.Indices.Length > 0)
            {
                var b = new Bounds(verts[s.Indices[0] + s.BaseVertex], Vector3.zero);
                foreach (var i in s.Indices) b.Encapsulate(verts[i + s.BaseVertex]);
                d.bounds = b;
            }
            return d;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// Area-weighted face normals summed per vertex (shared vertices smooth, as Unity does).
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Indices.Length; i += 3)
                {
                    int a = s.Indices[i] + s.BaseVertex, b = s.Indices[i + 1] + s.BaseVertex, c = s.Indices[i + 2] + s.BaseVertex;
                    var f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        /// <summary>
        /// This only clears isReadable, while Unity also sends the arrays to the GPU. The arrays
        /// are kept here, so GetSubMesh and the buffer getters still return data afterwards.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        // The interleaved layout of stream 0: Unity's attribute order, floats only.
        List<(VertexAttribute attr, int dim)> Layout()
        {
            var l = new List<(VertexAttribute, int)> { (VertexAttribute.Position, 3) };
            if (norms.Length == verts.Length && norms.Length > 0) l.Add((VertexAttribute.Normal, 3));
            if (tans.Length == verts.Length && tans.Length > 0) l.Add((VertexAttribute.Tangent, 4));
            if (cols.Length == verts.Length && cols.Length > 0) l.Add((VertexAttribute.Color, 4));
            for (int u = 0; u < 4; u++)
                if (uvs[u].Length == verts.Length && uvs[u].Length > 0) l.Add((VertexAttribute.TexCoord0 + u, 2));
            return l;
        }

        public Il2CppStructArray<VertexAttributeDescriptor> GetVertexAttributes()
            => Layout().Select(a => new VertexAttributeDescriptor(a.attr, VertexAttributeFormat.Float32, a.dim)).ToArray();
        public bool HasVertexAttribute(VertexAttribute attr) => Layout().Any(a => a.attr == attr);
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int off = 0;
            foreach (var a in Layout()) { if (a.attr == attr) return off; off += a.dim * 4; }
            return -1;
        }
        public int GetVertexBufferStride(int stream) => stream == 0 ? Layout().Sum(a => a.dim * 4) : 0;

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || verts.Length == 0) return null;
            var layout = Layout();
            int step = layout.Sum(a => a.dim);
            var f = new float[verts.Length * step];
            for (int v = 0; v < verts.Length; v++)
            {
                int j = v * step;
                foreach (var (attr, dim) in layout)
                {
                    Vector4 x = attr switch
                    {
                        VertexAttribute.Position => (Vector4)verts[v],
                        VertexAttribute.Normal => (Vector4)norms[v],
                        VertexAttribute.Tangent => tans[v],
                        VertexAttribute.Color => (Vector4)cols[v],
                        _ => (Vector4)(Vector3)uvs[attr - VertexAttribute.TexCoord0][v],
                    };
                    float[] c = { x.x, x.y, x.z, x.w };
                    for (int k = 0; k < dim; k++) f[j++] = c[k];
                }
            }
            var bytes = new byte[f.Length * 4];
            Buffer.BlockCopy(f, 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(bytes, verts.Length);
        }

        // Indices are stored relative to each submesh's base vertex, as on the GPU.
        public GraphicsBuffer GetIndexBuffer()
        {
            var all = subs.SelectMany(s => s.Indices).ToArray();
            byte[] bytes;
            if (indexFormat == IndexFormat.UInt32) { bytes = new byte[all.Length * 4]; Buffer.BlockCopy(all, 0, bytes, 0, bytes.Length); }
            else { var u = all.Select(i => (ushort)i).ToArray(); bytes = new byte[u.Length * 2]; Buffer.BlockCopy(u, 0, bytes, 0, bytes.Length); }
            return new GraphicsBuffer(bytes, all.Length);
        }
    }

    public sealed class GraphicsBuffer
    {
        byte[] data;
        public int count { get; }
        internal GraphicsBuffer(byte[] data, int count) { this.data = data; this.count = count; }
        public void Release() => data = null;

        /// Copies `count` elements of `elementSize` bytes from the buffer into the interop array.
        public void InternalGetData(Il2CppSystem.Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count, int elementSize)
        {
            if (this.data == null) throw new InvalidOperationException("GraphicsBuffer has been released.");
            var target = data?.Target ?? throw new ArgumentNullException(nameof(data));
            int bytes = count * elementSize, from = computeBufferStartIndex * elementSize, to = managedBufferStartIndex * elementSize;
            if (from < 0 || from + bytes > this.data.Length || to < 0 || to + bytes > Buffer.ByteLength(target))
                throw new ArgumentOutOfRangeException(nameof(count), "Bad indices/count arguments");
            Buffer.BlockCopy(this.data, from, target, to, bytes);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// Placeholder geometry for CreatePrimitive.
    internal static class Primitives
    {
        internal static Mesh Make(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            // Six faces of a unit cube, four vertices each (flat normals), as Unity builds it.
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var ax in axes)
            {
                var u = Mathf.Abs(ax.y) > 0.5f ? Vector3.right : Vector3.up;
                var w = Vector3.Cross(ax, u);
                int b = v.Count;
                v.Add((ax - u - w) * 0.5f); v.Add((ax - u + w) * 0.5f); v.Add((ax + u + w) * 0.5f); v.Add((ax + u - w) * 0.5f);
                for (int i = 0; i < 4; i++) n.Add(ax);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                t.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
            m.vertices = v.ToArray(); m.normals = n.ToArray(); m.uv = uv.ToArray(); m.triangles = t.ToArray();
            return m;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    /// <summary>
    /// Unity also names TexCoord1, TexCoord2, TexCoord4 to TexCoord7, BlendWeight and BlendIndices;
    /// here TexCoord1 and TexCoord2 exist only as the unnamed values 5 and 6, which Layout reaches
    /// through TexCoord0 + u.
    /// </summary>
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord3 = 7 }
    public enum VertexAttributeFormat { Float32 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format, int dimension)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; }
    }

    /// <summary>
    /// Unity's SubMeshDescriptor also has firstVertex and vertexCount, which this stub lacks.
    /// </summary>
    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }
        public Bounds bounds { get; set; }
    }
}
