// Stand-in for the engine's built-in primitive meshes used by GameObject.CreatePrimitive (only the
// unit cube: 24 vertices, one quad per face, as the engine ships it; nothing is rendered).
namespace UnityEngine
{
    internal static class Primitives
    {
        static Mesh s_Cube;

        internal static Mesh Cube => s_Cube != null ? s_Cube : (s_Cube = BuildCube());

        static Mesh BuildCube()
        {
            Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            var verts = new Vector3[24];
            var norms = new Vector3[24];
            var uvs = new Vector2[24];
            var tris = new int[36];
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = normals[f];
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, n);
                Vector3 v = Vector3.Cross(n, u);
                for (int k = 0; k < 4; k++)
                {
                    float su = (k == 1 || k == 2) ? 0.5f : -0.5f, sv = k >= 2 ? 0.5f : -0.5f;
                    verts[f * 4 + k] = n * 0.5f + u * su + v * sv;
                    norms[f * 4 + k] = n;
                    uvs[f * 4 + k] = new Vector2(su + 0.5f, sv + 0.5f);
                }
                int b = f * 4;
                int[] quad = { b, b + 2, b + 1, b, b + 3, b + 2 };
                quad.CopyTo(tris, f * 6);
            }
            var mesh = new Mesh { name = "Cube", vertices = verts, normals = norms, uv = uvs, triangles = tris };
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.HideAndDontSave;
            return mesh;
        }
    }
}
