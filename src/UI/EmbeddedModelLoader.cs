/*
 * Builds Unity meshes and PBR materials from OBJ and PNG files embedded as manifest resources, and
 * caches one pair per model. Each public entry point passes an asset prefix, a label, bump and
 * emission strengths, and refs to its own cache fields into TryGetModelVisuals. On a cache miss
 * that method reads "<prefix>_mesh.obj", parses it into a Mesh, builds a material from up to four
 * "<prefix>_*.png" textures, and marks both to survive scene loads. Parsing mirrors geometry on X,
 * reverses triangle winding and merges identical vertex/UV/normal corners into shared vertices.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using RepoMarketHub;
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoMarketHub.UI;

public static class EmbeddedModelLoader
{
    /// <summary>
    /// Every file name gets this prefix to form the resource name. For example,
    /// "terminal_albedo.png" is looked up as "RepoMarketHub.Assets.terminal_albedo.png".
    /// </summary>
    private const string ResourcePrefix = "RepoMarketHub.Assets.";

    /// <summary>
    /// Written only through the ref parameters of TryGetModelVisuals. They stay null until a load
    /// succeeds far enough to assign them.
    /// </summary>
    private static Mesh? _cachedTerminalMesh;
    private static Material? _cachedTerminalMaterial;
    private static Mesh? _cachedCryptoCaseMesh;
    private static Material? _cachedCryptoCaseMaterial;

    public static bool TryGetTerminalVisuals(out Mesh? mesh, out Material? material)
        => TryGetModelVisuals("terminal", "RepoMarketTerminal", 0.85f, 1.4f, ref _cachedTerminalMesh, ref _cachedTerminalMaterial, out mesh, out material);

    public static bool TryGetCryptoCaseVisuals(out Mesh? mesh, out Material? material)
        => TryGetModelVisuals("crypto_case", "RepoCryptoCase", 1.0f, 1.8f, ref _cachedCryptoCaseMesh, ref _cachedCryptoCaseMaterial, out mesh, out material);

    private static bool TryGetModelVisuals(
        string assetPrefix,
        string objectLabel,
        float bumpScale,
        float emissionIntensity,
        ref Mesh? cachedMesh,
        ref Material? cachedMaterial,
        out Mesh? mesh,
        out Material? material)
    {
        // A hit needs both parts. If one is still null, the whole load runs again and overwrites
        // both cache fields.
        if (cachedMesh is not null && cachedMaterial is not null)
        {
            mesh = cachedMesh;
            material = cachedMaterial;
            return true;
        }

        try
        {
            var objText = ReadEmbeddedText($"{assetPrefix}_mesh.obj");
            // A missing or empty OBJ caches nothing, so the next call tries the load again.
            if (string.IsNullOrEmpty(objText))
            {
                mesh = null;
                material = null;
                return false;
            }

            cachedMesh = ParseObjToUnityMesh(objText, $"{objectLabel}_Mesh");
            cachedMaterial = BuildPbrMaterial(assetPrefix, $"{objectLabel}_Mat", bumpScale, emissionIntensity);

            // Marks the assets to survive scene loads so the cached references stay valid in later
            // scenes.
            if (cachedMesh is not null) Object.DontDestroyOnLoad(cachedMesh);
            if (cachedMaterial is not null) Object.DontDestroyOnLoad(cachedMaterial);

            mesh = cachedMesh;
            material = cachedMaterial;
            return mesh is not null && material is not null;
        }
        catch (System.Exception ex)
        {
            // Any exception, including a malformed number thrown by int.Parse or float.Parse
            // during OBJ parsing, is logged with the model label and reported as false. A mesh
            // already cached stays cached, but the hit check above still needs the material too.
            Plugin.Log.LogError($"Failed to load embedded Blender model '{objectLabel}': {ex}");
            mesh = null;
            material = null;
            return false;
        }
    }

    private static Material BuildPbrMaterial(string assetPrefix, string matName, float bumpScale, float emissionIntensity)
    {
        // Takes the first shader that exists, in this order: Standard, then URP Lit, then
        // Sprites/Default.
        var shader = Shader.Find("Standard")
                     ?? Shader.Find("Universal Render Pipeline/Lit")
                     ?? Shader.Find("Sprites/Default");
        var mat = new Material(shader) { name = matName };

        // Albedo and emission load as sRGB colour. Metallic and normal load as linear data, and
        // only the normal map is repacked. Any texture that is missing is skipped below and leaves
        // the material's default.
        var albedo = LoadEmbeddedTexture($"{assetPrefix}_albedo.png", false, false);
        var metallic = LoadEmbeddedTexture($"{assetPrefix}_metallic_gloss.png", true, false);
        var normal = LoadEmbeddedTexture($"{assetPrefix}_normal.png", true, true);
        var emissionTex = LoadEmbeddedTexture($"{assetPrefix}_emission.png", false, false);

        if (albedo != null)
        {
            mat.SetTexture("_MainTex", albedo);
            // A white tint shows the albedo texture unchanged.
            mat.color = Color.white;
        }

        if (metallic != null)
        {
            mat.SetTexture("_MetallicGlossMap", metallic);
            // The keywords switch on the shader variants that sample these maps. Without them the
            // assigned textures are ignored.
            mat.EnableKeyword("_METALLICGLOSSMAP");
            mat.SetFloat("_GlossMapScale", 1.0f);
        }

        if (normal != null)
        {
            mat.SetTexture("_BumpMap", normal);
            mat.EnableKeyword("_NORMALMAP");
            mat.SetFloat("_BumpScale", bumpScale);
        }

        if (emissionTex != null)
        {
            mat.SetTexture("_EmissionMap", emissionTex);
            mat.EnableKeyword("_EMISSION");
            // For example, an intensity of 1.4 gives an emission colour of (1.4, 1.4, 1.4). This
            // tints the emission map at that brightness.
            mat.SetColor("_EmissionColor", Color.white * emissionIntensity);
        }

        return mat;
    }

    private static Texture2D? LoadEmbeddedTexture(string fileName, bool linear, bool isNormalMap)
    {
        var bytes = ReadEmbeddedBytes(fileName);
        if (bytes == null || bytes.Length == 0) return null;

        // The 2x2 size is a placeholder, because LoadImage resizes the texture to match the
        // decoded image. Mipmaps are enabled.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
        // Colour textures give up their CPU copy on upload. Normal maps stay readable so their
        // pixels can be rewritten below.
        if (!ImageConversion.LoadImage(tex, bytes, markNonReadable: !isNormalMap))
        {
            Object.Destroy(tex);
            return null;
        }

        if (isNormalMap)
        {
            var pixels = tex.GetPixels32();
            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // Moves red into alpha, keeps green and fills red and blue with 255. This is the
                // layout Unity's normal unpacking reads when it takes X from alpha and Y from
                // green.
                pixels[i] = new Color32(255, p.g, 255, p.r);
            }
            tex.SetPixels32(pixels);
            // Uploads the repacked pixels, rebuilds the mipmaps and then drops the CPU copy.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        }

        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        Object.DontDestroyOnLoad(tex);
        return tex;
    }

    private static string? ReadEmbeddedText(string fileName)
    {
        var bytes = ReadEmbeddedBytes(fileName);
        // Returns null when the resource is missing, and otherwise decodes the bytes as UTF-8.
        return bytes is null ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }

    private static byte[]? ReadEmbeddedBytes(string fileName)
    {
        var asm = Assembly.GetExecutingAssembly();
        var resourceName = ResourcePrefix + fileName;
        using var stream = asm.GetManifestResourceStream(resourceName);

        if (stream == null)
        {
            // A missing resource is only a warning. Callers treat the null result as an absent
            // texture or a failed model.
            Plugin.Log.LogWarning($"Embedded resource not found: {resourceName}");
            return null;
        }

        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static Mesh ParseObjToUnityMesh(string objText, string meshName)
    {
        // The raw lists hold the OBJ's separate position, UV and normal pools. The out lists hold
        // Unity's per-vertex arrays, where one index addresses all three.
        var rawV = new List<Vector3>(8192);
        var rawVt = new List<Vector2>(8192);
        var rawVn = new List<Vector3>(8192);

        var outV = new List<Vector3>(8192);
        var outVt = new List<Vector2>(8192);
        var outVn = new List<Vector3>(8192);
        var tris = new List<int>(16384);

        // Maps each distinct (position, UV, normal) index triple to one output vertex, so corners
        // shared between faces reuse that vertex.
        var cache = new Dictionary<(int v, int vt, int vn), int>(8192);

        using var reader = new StringReader(objText);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // A line shorter than three characters cannot hold a keyword, a space and a value, so
            // it is skipped.
            if (line.Length < 3) continue;

            if (line.StartsWith("v ", System.StringComparison.Ordinal))
            {
                var p = SplitSpaces(line);
                if (p.Length >= 4)
                {
                    // Positions, and normals below, are mirrored on X. Because a mirror flips
                    // which side faces out, the triangles are emitted in reversed order.
                    var x = -ParseFloat(p[1]);
                    var y = ParseFloat(p[2]);
                    var z = ParseFloat(p[3]);
                    rawV.Add(new Vector3(x, y, z));
                }
            }
            else if (line.StartsWith("vt ", System.StringComparison.Ordinal))
            {
                var p = SplitSpaces(line);
                if (p.Length >= 3)
                {
                    // Only u and v are kept; an optional third texture coordinate is ignored.
                    rawVt.Add(new Vector2(ParseFloat(p[1]), ParseFloat(p[2])));
                }
            }
            else if (line.StartsWith("vn ", System.StringComparison.Ordinal))
            {
                var p = SplitSpaces(line);
                if (p.Length >= 4)
                {
                    var x = -ParseFloat(p[1]);
                    var y = ParseFloat(p[2]);
                    var z = ParseFloat(p[3]);
                    rawVn.Add(new Vector3(x, y, z));
                }
            }
            else if (line.StartsWith("f ", System.StringComparison.Ordinal))
            {
                var p = SplitSpaces(line);
                // A face needs the keyword plus at least three corner tokens.
                if (p.Length < 4) continue;

                var i0 = ResolveVertex(p[1], rawV, rawVt, rawVn, outV, outVt, outVn, cache);
                // Fan triangulation around the first corner. For example, "f a b c d" yields (a,
                // c, b) and (a, d, c).
                for (var i = 2; i < p.Length - 1; i++)
                {
                    var i1 = ResolveVertex(p[i], rawV, rawVt, rawVn, outV, outVt, outVn, cache);
                    var i2 = ResolveVertex(p[i + 1], rawV, rawVt, rawVn, outV, outVt, outVn, cache);
                    tris.Add(i0);
                    // Writing i0, i2, i1 reverses the OBJ winding to match the X mirror above.
                    tris.Add(i2);
                    tris.Add(i1);
                }
            }
        }

        var mesh = new Mesh { name = meshName };
        // Meshes with more than 65000 vertices switch to 32-bit indices, because 16-bit indices
        // top out at 65535.
        if (outV.Count > 65000)
            mesh.indexFormat = IndexFormat.UInt32;

        mesh.SetVertices(outV);
        if (outVt.Count == outV.Count) mesh.SetUVs(0, outVt);
        // A corner without a usable normal index makes the whole mesh take computed normals, which
        // need the triangles.
        bool allNormals = cache.Keys.All(k => k.vn >= 0 && k.vn < rawVn.Count);
        if (allNormals)
            mesh.SetNormals(outVn);

        mesh.SetTriangles(tris, 0);
        if (!allNormals)
            mesh.RecalculateNormals();
        // Tangents are derived from normals and UVs, so they come after the normals are final.
        // Bounds are computed last.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static int ResolveVertex(
        string token,
        List<Vector3> rawV,
        List<Vector2> rawVt,
        List<Vector3> rawVn,
        List<Vector3> outV,
        List<Vector2> outVt,
        List<Vector3> outVn,
        Dictionary<(int v, int vt, int vn), int> cache)
    {
        // Tokens take the forms "v", "v/vt", "v//vn" or "v/vt/vn". An empty or absent slot becomes
        // -1.
        var parts = token.Split('/');
        var iv = ParseObjIndex(parts[0], rawV.Count);
        var ivt = parts.Length > 1 && parts[1].Length > 0 ? ParseObjIndex(parts[1], rawVt.Count) : -1;
        var ivn = parts.Length > 2 && parts[2].Length > 0 ? ParseObjIndex(parts[2], rawVn.Count) : -1;

        var key = (iv, ivt, ivn);
        // A repeated triple returns its existing index and adds no new vertex.
        if (cache.TryGetValue(key, out var idx)) return idx;

        idx = outV.Count;
        outV.Add(iv >= 0 && iv < rawV.Count ? rawV[iv] : Vector3.zero);
        outVt.Add(ivt >= 0 && ivt < rawVt.Count ? rawVt[ivt] : Vector2.zero);
        // Out-of-range or absent indices fall back to zero position, zero UV and an up normal
        // (replaced by computed normals once the mesh is built) instead of throwing.
        outVn.Add(ivn >= 0 && ivn < rawVn.Count ? rawVn[ivn] : Vector3.up);
        cache[key] = idx;
        return idx;
    }

    /// <summary>
    /// OBJ indices start at 1, and negative values count back from the end. With count 10, "3" maps
    /// to 2 and "-1" maps to 9. "0" maps to 10, which is out of range and gets ResolveVertex's
    /// default value.
    /// </summary>
    private static int ParseObjIndex(string s, int count)
    {
        var val = int.Parse(s, CultureInfo.InvariantCulture);
        if (val <= 0) return count + val;
        return val - 1;
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same under any system locale.
    /// </summary>
    private static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// A null separator splits on any whitespace. RemoveEmptyEntries turns runs of spaces or tabs
    /// into a single break.
    /// </summary>
    private static string[] SplitSpaces(string line) =>
        line.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries);
}
