// Stand-in for UnityEngine.Shader and UnityEngine.Material (the engine is not rebuilt; nothing is rendered).
// A shader is a name plus the property table it declares, so Material.HasProperty and the
// property defaults answer like the engine's built-in shaders of those names.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Loaded = new Dictionary<string, Shader>();

        internal readonly Dictionary<string, object> m_Defaults = new Dictionary<string, object>();
        internal string m_MainColor = "_Color";
        internal string m_MainTexture = "_MainTex";

        private Shader(string shaderName)
        {
            name = shaderName;
        }

        public int renderQueue { get; private set; } = 2000;

        /// <summary>Returns the shader of that name (one object per name). Null only for an empty name.</summary>
        public static Shader Find(string name)
        {
            // The engine returns null for a name that matches no shader. This stub instead makes
            // and keeps a shader for any non-empty name. Unless DeclareProperties lists that name,
            // the shader's property table is empty, so HasProperty is false for every property on
            // it.
            if (string.IsNullOrEmpty(name)) return null;
            if (s_Loaded.TryGetValue(name, out Shader found) && found != null) return found;
            var shader = new Shader(name);
            shader.DeclareProperties();
            s_Loaded[name] = shader;
            return shader;
        }

        private void DeclColor(string prop, Color value) => m_Defaults[prop] = value;
        private void DeclFloat(string prop, float value) => m_Defaults[prop] = value;
        private void DeclTex(string prop) => m_Defaults[prop] = null;

        private void DeclareProperties()
        {
            switch (name)
            {
                case "Standard":
                    DeclColor("_Color", Color.white); DeclTex("_MainTex"); DeclFloat("_Cutoff", 0.5f);
                    DeclFloat("_Glossiness", 0.5f); DeclFloat("_GlossMapScale", 1f); DeclFloat("_Metallic", 0f); DeclTex("_MetallicGlossMap");
                    DeclFloat("_BumpScale", 1f); DeclTex("_BumpMap"); DeclFloat("_Parallax", 0.02f); DeclTex("_ParallaxMap");
                    DeclFloat("_OcclusionStrength", 1f); DeclTex("_OcclusionMap");
                    DeclColor("_EmissionColor", Color.black); DeclTex("_EmissionMap");
                    DeclTex("_DetailMask"); DeclTex("_DetailAlbedoMap"); DeclFloat("_DetailNormalMapScale", 1f); DeclTex("_DetailNormalMap");
                    DeclFloat("_Mode", 0f); DeclFloat("_SrcBlend", 1f); DeclFloat("_DstBlend", 0f); DeclFloat("_ZWrite", 1f);
                    break;
                case "Universal Render Pipeline/Lit":
                    m_MainColor = "_BaseColor"; m_MainTexture = "_BaseMap";
                    DeclTex("_BaseMap"); DeclColor("_BaseColor", Color.white); DeclFloat("_Cutoff", 0.5f);
                    DeclFloat("_Smoothness", 0.5f); DeclFloat("_Metallic", 0f); DeclTex("_MetallicGlossMap");
                    DeclColor("_SpecColor", new Color(0.2f, 0.2f, 0.2f, 1f)); DeclTex("_SpecGlossMap");
                    DeclFloat("_BumpScale", 1f); DeclTex("_BumpMap"); DeclFloat("_OcclusionStrength", 1f); DeclTex("_OcclusionMap");
                    DeclColor("_EmissionColor", Color.black); DeclTex("_EmissionMap");
                    DeclTex("_MainTex"); DeclColor("_Color", Color.white); DeclFloat("_GlossMapScale", 0f);
                    DeclFloat("_Surface", 0f); DeclFloat("_SrcBlend", 1f); DeclFloat("_DstBlend", 0f); DeclFloat("_ZWrite", 1f);
                    break;
                case "Sprites/Default":
                    renderQueue = 3000;
                    DeclTex("_MainTex"); DeclColor("_Color", Color.white); DeclColor("_RendererColor", Color.white);
                    DeclFloat("PixelSnap", 0f); DeclTex("_AlphaTex"); DeclFloat("_EnableExternalAlpha", 0f);
                    break;
                case "Particles/Standard Unlit":
                    DeclTex("_MainTex"); DeclColor("_Color", Color.white); DeclFloat("_Cutoff", 0.5f);
                    DeclFloat("_BumpScale", 1f); DeclTex("_BumpMap"); DeclColor("_EmissionColor", new Color(0f, 0f, 0f, 0f)); DeclTex("_EmissionMap");
                    DeclFloat("_Mode", 0f); DeclFloat("_ColorMode", 0f); DeclFloat("_SrcBlend", 1f); DeclFloat("_DstBlend", 0f); DeclFloat("_ZWrite", 1f);
                    break;
                case "Unlit/Color":
                    DeclColor("_Color", Color.white);
                    break;
            }
        }
    }

    /// <summary>
    /// This stub has SetFloat but no GetFloat, and EnableKeyword but no DisableKeyword or
    /// IsKeywordEnabled, though the engine's Material provides all of these. Keywords are stored
    /// and copied, but nothing here reads them.
    /// </summary>
    public class Material : Object
    {
        private Shader m_Shader;
        private Dictionary<string, object> m_Values;
        private HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;
        // The renderer that made this copy through its `material` property.
        internal Object m_InstanceOwner;

        public Material(Shader shader)
        {
            m_Shader = shader;
            m_Values = shader != null ? new Dictionary<string, object>(shader.m_Defaults) : new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            name = source.name;
            m_Shader = source.m_Shader;
            m_Values = new Dictionary<string, object>(source.m_Values);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
        }

        public Shader shader
        {
            get => m_Shader;
            set
            {
                m_Shader = value;
                if (value == null) return;
                foreach (var kv in value.m_Defaults)
                    if (!m_Values.ContainsKey(kv.Key)) m_Values[kv.Key] = kv.Value;
            }
        }

        /// <summary>The shader's queue unless overridden (-1 restores the shader's).</summary>
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000);
            set => m_RenderQueue = value;
        }

        public Color color
        {
            get => GetColor(m_Shader != null ? m_Shader.m_MainColor : "_Color");
            set => SetColor(m_Shader != null ? m_Shader.m_MainColor : "_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture(m_Shader != null ? m_Shader.m_MainTexture : "_MainTex");
            set => SetTexture(m_Shader != null ? m_Shader.m_MainTexture : "_MainTex", value);
        }

        /// <summary>True when the shader declares the property.</summary>
        public bool HasProperty(string name) => m_Shader != null && m_Shader.m_Defaults.ContainsKey(name);

        public void SetColor(string name, Color value) => m_Values[name] = value;

        public Color GetColor(string name) =>
            m_Values.TryGetValue(name, out object v) && v is Color c ? c : default;

        public void SetFloat(string name, float value) => m_Values[name] = value;

        public void SetTexture(string name, Texture value) => m_Values[name] = value;

        public Texture GetTexture(string name) =>
            m_Values.TryGetValue(name, out object v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
    }
}
