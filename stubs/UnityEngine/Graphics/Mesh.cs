// Stand-in for UnityEngine.Mesh (the engine is not rebuilt; plain CPU-side geometry: vertices,
// attributes, sub-mesh triangle lists, bounds, and the engine's normal/tangent recalculation).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Vector2[] m_UV = Array.Empty<Vector2>();
        private Vector2[] m_UV2 = Array.Empty<Vector2>();
        private Color[] m_Colors = Array.Empty<Color>();
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };

        // The MeshFilter that made this copy through its `mesh` property.
        internal Object m_InstanceOwner;

        public Mesh() { }

        internal Mesh(Mesh source)
        {
            name = source.name;
            indexFormat = source.indexFormat;
            m_Vertices = (Vector3[])source.m_Vertices.Clone();
            m_Normals = (Vector3[])source.m_Normals.Clone();
            m_Tangents = (Vector4[])source.m_Tangents.Clone();
            m_UV = (Vector2[])source.m_UV.Clone();
            m_UV2 = (Vector2[])source.m_UV2.Clone();
            m_Colors = (Color[])source.m_Colors.Clone();
            m_SubMeshes = new List<int[]>();
            foreach (int[] sm in source.m_SubMeshes) m_SubMeshes.Add((int[])sm.Clone());
            bounds = source.bounds;
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without read/write access
        /// reports false and its CPU data cannot be read from scripts.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])m_Tangents.Clone();
            set => m_Tangents = value != null ? (Vector4[])value.Clone() : Array.Empty<Vector4>();
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_UV.Clone();
            set => m_UV = value != null ? (Vector2[])value.Clone() : Array.Empty<Vector2>();
        }

        public Vector2[] uv2
        {
            get => (Vector2[])m_UV2.Clone();
            set => m_UV2 = value != null ? (Vector2[])value.Clone() : Array.Empty<Vector2>();
        }

        public Color[] colors
        {
            get => (Color[])m_Colors.Clone();
            set => m_Colors = value != null ? (Color[])value.Clone() : Array.Empty<Color>();
        }

        public Color32[] colors32
        {
            get
            {
                var result = new Color32[m_Colors.Length];
                for (int i = 0; i < result.Length; i++) result[i] = m_Colors[i];
                return result;
            }
            set
            {
                var result = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < result.Length; i++) result[i] = value[i];
                m_Colors = result;
            }
        }

        /// <summary>All sub-meshes' triangles in order; assigning makes one sub-mesh and recalculates bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sm in m_SubMeshes) all.AddRange(sm);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { Array.Empty<int>() };
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can not be negative");
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh)
        {
            CheckSubMesh(submesh);
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            CheckSubMesh(submesh);
            triangles ??= Array.Empty<int>();
            if (triangles.Length % 3 != 0)
                throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in triangles)
                if (i < 0 || i >= m_Vertices.Length)
                    throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + triangles.Length + ", VertexCount: " + m_Vertices.Length);
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) =>
            SetTriangles(triangles?.ToArray(), submesh, calculateBounds);

        private void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
                throw new IndexOutOfRangeException("Specified sub mesh (" + submesh + ") is out of range. Must be greater or equal to 0 and less than subMeshCount (" + m_SubMeshes.Count + ").");
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();

        /// <summary>
        /// Only channels 0 and 1 are kept in this stub, and any other channel throws, unlike Unity,
        /// which accepts UV channels 0 through 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uv = uvs?.ToArray();
            else if (channel == 1) uv2 = uvs?.ToArray();
            else throw new ArgumentOutOfRangeException(nameof(channel), "Only UV channels 0 and 1 are kept here.");
        }

        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Tangents = Array.Empty<Vector4>();
            m_UV = Array.Empty<Vector2>();
            m_UV2 = Array.Empty<Vector2>();
            m_Colors = Array.Empty<Color>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        /// <summary>Per-vertex sum of the area-weighted normals of the triangles using it (clockwise front faces).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] sm in m_SubMeshes)
            {
                for (int t = 0; t + 2 < sm.Length; t += 3)
                {
                    int a = sm[t], b = sm[t + 1], c = sm[t + 2];
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face;
                    n[b] += face;
                    n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>Tangents from positions, normals and UV0 (w holds the bitangent sign).</summary>
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            bool hasUV = m_UV.Length == count;
            if (hasUV)
            {
                foreach (int[] sm in m_SubMeshes)
                {
                    for (int t = 0; t + 2 < sm.Length; t += 3)
                    {
                        int a = sm[t], b = sm[t + 1], c = sm[t + 2];
                        Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                        Vector2 d1 = m_UV[b] - m_UV[a], d2 = m_UV[c] - m_UV[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r;
                        Vector3 tdir = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                        bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                    }
                }
            }
            var result = new Vector4[count];
            bool hasNormals = m_Normals.Length == count;
            for (int i = 0; i < count; i++)
            {
                Vector3 nrm = hasNormals ? m_Normals[i] : Vector3.zero;
                Vector3 t = (tan[i] - nrm * Vector3.Dot(nrm, tan[i])).normalized;
                if (t.sqrMagnitude < 0.5f) t = Vector3.right;
                float w = Vector3.Dot(Vector3.Cross(nrm, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = result;
        }
    }
}
