// Stand-in for UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter
// (the engine is not rebuilt; nothing is drawn). Renderers keep their materials and report
// world bounds from their mesh and transform.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        // Treated as immutable (replaced, never edited), so a cloned renderer never shares edits.
        private Material[] m_Materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                var mats = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                mats[0] = value;
                m_Materials = mats;
            }
        }

        /// <summary>A copy of the material array (assigning stores a copy).</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }

        /// <summary>The first material, instantiated for this renderer on first access like the engine.</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0 || m_Materials[0] == null) return null;
                Instance(0);
                return m_Materials[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                    if (m_Materials[i] != null) Instance(i);
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }

        private void Instance(int slot)
        {
            if (ReferenceEquals(m_Materials[slot].m_InstanceOwner, this)) return;
            var mats = (Material[])m_Materials.Clone();
            mats[slot] = new Material(mats[slot]) { name = mats[slot].name + " (Instance)", m_InstanceOwner = this };
            m_Materials = mats;
        }

        /// <summary>Mesh whose bounds this renderer covers (none for renderers without a mesh).</summary>
        internal virtual Mesh BoundsMesh => null;

        /// <summary>World-space box around the mesh's local bounds, transformed by this object's transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 c = local.center, e = local.extents;
                Vector3 first = transform.TransformPoint(c - e);
                var world = new Bounds(first, Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3(
                        c.x + ((i & 1) != 0 ? e.x : -e.x),
                        c.y + ((i & 2) != 0 ? e.y : -e.y),
                        c.z + ((i & 4) != 0 ? e.z : -e.z));
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null ? filter.sharedMesh : null;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh BoundsMesh => sharedMesh;

        /// <summary>Copies the current pose into the mesh. There is no skeleton here, so the pose is the shared mesh.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (sharedMesh == null) return;
            var copy = new Mesh(sharedMesh);
            mesh.indexFormat = copy.indexFormat;
            mesh.vertices = copy.vertices;
            mesh.normals = copy.normals;
            mesh.tangents = copy.tangents;
            mesh.uv = copy.uv;
            mesh.uv2 = copy.uv2;
            mesh.colors = copy.colors;
            mesh.subMeshCount = copy.subMeshCount;
            for (int i = 0; i < copy.subMeshCount; i++) mesh.SetTriangles(copy.GetTriangles(i), i, false);
            mesh.bounds = copy.bounds;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        /// <summary>The mesh, copied for this filter on first access like the engine.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null)
                    m_Mesh = new Mesh { m_InstanceOwner = this };
                else if (!ReferenceEquals(m_Mesh.m_InstanceOwner, this))
                    m_Mesh = new Mesh(m_Mesh) { name = m_Mesh.name + " Instance", m_InstanceOwner = this };
                return m_Mesh;
            }
            set => sharedMesh = value;
        }
    }
}
