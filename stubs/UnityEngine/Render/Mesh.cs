// Stand-in for Unity's Mesh: not the real UnityEngine.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// Keeps the CPU-side arrays with Unity's checks; getters return copies, as Unity's do.
    public sealed partial class Mesh : Object
    {
        private Vector3[] vertices_ = new Vector3[0], normals_ = new Vector3[0];
        private Vector2[] uv_ = new Vector2[0];
        private Color32[] colors_ = new Color32[0];
        private Matrix4x4[] bindposes_ = new Matrix4x4[0];
        private BoneWeight[] weights_ = new BoneWeight[0];
        private int[][] submeshes = { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public int vertexCount { get; private set; }
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => Read(vertices_);
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535)
                    throw new ArgumentException($"Mesh '{name}': {value.Length} vertices need indexFormat UInt32.");
                vertices_ = (Vector3[])value.Clone(); vertexCount = value.Length;
            }
        }
        public Vector3[] normals { get => Read(normals_); set => normals_ = PerVertex(value, "normals"); }
        public Vector2[] uv { get => Read(uv_); set => uv_ = PerVertex(value, "uv"); }
        public Color32[] colors32 { get => Read(colors_); set => colors_ = PerVertex(value, "colors32"); }
        public BoneWeight[] boneWeights { get => Read(weights_); set => weights_ = PerVertex(value, "boneWeights"); }
        public Matrix4x4[] bindposes { get => Read(bindposes_); set => bindposes_ = (Matrix4x4[])value.Clone(); }

        /// All submeshes in order; setting makes a single submesh and recomputes the bounds, as in Unity.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                if (isReadable) foreach (int[] part in submeshes) all.AddRange(part);
                return all.ToArray();
            }
            set { submeshes = new[] { Indices(value) }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => submeshes.Length;
            set
            {
                int old = submeshes.Length;
                Array.Resize(ref submeshes, Math.Max(1, value));
                for (int i = old; i < submeshes.Length; i++) submeshes[i] = new int[0];
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity accepts UV channels 0 to 7; here any channel other than 0 throws.
            if (channel != 0) throw new NotSupportedException("Only UV channel 0 is kept.");
            uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= submeshes.Length) throw new IndexOutOfRangeException($"Mesh '{name}': submesh {submesh} is out of range.");
            submeshes[submesh] = Indices(inTriangles.ToArray());
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertices_.Length == 0) { bounds = default; return; }
            Vector3 min = vertices_[0], max = vertices_[0];
            foreach (Vector3 v in vertices_)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// Area-weighted face normals summed per vertex (clockwise front faces, as Unity winds them).
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices_.Length];
            foreach (int[] part in submeshes)
                for (int i = 0; i + 2 < part.Length; i += 3)
                {
                    Vector3 a = vertices_[part[i]];
                    Vector3 face = Vector3.Cross(vertices_[part[i + 1]] - a, vertices_[part[i + 2]] - a);
                    for (int k = 0; k < 3; k++) sum[part[i + k]] += face;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals_ = sum;
        }

        /// Tangents only feed normal-mapped shading, which never runs here.
        public void RecalculateTangents() { }

        /// Sends the mesh to the GPU; with markNoLongerReadable the CPU copy is freed (counts and bounds stay).
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            isReadable = false;
            vertices_ = normals_ = new Vector3[0]; uv_ = new Vector2[0]; colors_ = new Color32[0];
            weights_ = new BoneWeight[0];
            for (int i = 0; i < submeshes.Length; i++) submeshes[i] = new int[0];
        }

        /// A GPU buffer hint.
        public void MarkDynamic() { }

        /// <summary>
        /// On a non-readable mesh this returns an empty array silently; Unity also logs an error
        /// when a script reads a non-readable mesh's data.
        /// </summary>
        private T[] Read<T>(T[] data) => isReadable ? (T[])data.Clone() : new T[0];

        private T[] PerVertex<T>(T[] data, string what)
        {
            // A wrong-length array throws ArgumentException here; Unity logs an out-of-bounds
            // error instead of throwing.
            if (data.Length != 0 && data.Length != vertexCount)
                throw new ArgumentException($"Mesh '{name}': {what} has {data.Length} entries for {vertexCount} vertices.");
            return (T[])data.Clone();
        }

        private int[] Indices(int[] indices)
        {
            // Both checks throw here; Unity logs a "Failed setting triangles" error for a count
            // that is not a multiple of 3 or for an out-of-range index.
            if (indices.Length % 3 != 0) throw new ArgumentException($"Mesh '{name}': triangle index count {indices.Length} is not a multiple of 3.");
            foreach (int index in indices)
                if (index < 0 || index >= vertexCount) throw new ArgumentException($"Mesh '{name}': triangle index {index} is out of range for {vertexCount} vertices.");
            return (int[])indices.Clone();
        }
    }
}
