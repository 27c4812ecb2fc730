// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, GL and RenderSettings
// (the engine is not rebuilt; nothing is rendered). Textures keep real CPU pixel storage,
// rows bottom-up like the engine; a render texture is a plain colour buffer.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public virtual bool isReadable => false;
    }

    public sealed class Texture2D : Texture
    {
        // 8 bits per channel, index = y * width + x, row 0 at the bottom.
        private Color32[] m_Pixels;
        private int m_Width;
        private int m_Height;
        private bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("Texture2D dimensions must be positive (" + width + "x" + height + ").");
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            Allocate(width, height);
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }

        public override int width { get => m_Width; set => throw new InvalidOperationException("Texture2D.width is read-only."); }
        public override int height { get => m_Height; set => throw new InvalidOperationException("Texture2D.height is read-only."); }
        public override bool isReadable => m_Readable;

        internal void Allocate(int w, int h)
        {
            m_Width = w;
            m_Height = h;
            m_Pixels = new Color32[w * h];
        }

        private void CheckReadable()
        {
            if (!m_Readable)
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        private int Index(int x, int y)
        {
            x = Wrap(x, m_Width);
            y = Wrap(y, m_Height);
            return y * m_Width + x;
        }

        private int Wrap(int c, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return c < 0 ? 0 : c >= size ? size - 1 : c;
            int m = c % size;
            return m < 0 ? m + size : m;
        }

        /// <summary>
        /// Every format is held as 8-bit Color32 in this stub, so float and half formats lose
        /// precision on SetPixel and GetPixel, unlike Unity; besides that, RGB24 forces alpha to
        /// 255 and Alpha8 forces red, green and blue to 255.
        /// </summary>
        private Color32 Store(Color32 c)
        {
            if (format == TextureFormat.RGB24) c.a = 255;
            else if (format == TextureFormat.Alpha8) { c.r = 255; c.g = 255; c.b = 255; }
            return c;
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return m_Pixels[Index(x, y)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            m_Pixels[Index(x, y)] = Store(color);
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < m_Pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Store(colors[i]);
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])m_Pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < m_Pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Store(colors[i]);
        }

        /// <summary>There is no GPU copy to upload; makeNoLongerReadable drops the CPU access.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) m_Readable = false;
        }

        internal void MarkNonReadable() => m_Readable = false;

        /// <summary>Copies pixels of the active render texture (source rect, bottom-up) to (destX, destY).
        /// With no active render texture there is no screen buffer here, so nothing is copied.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            if (rt == null) return;
            int sx0 = (int)source.x, sy0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                int sy = sy0 + y, dy = destY + y;
                if (sy < 0 || sy >= rt.height || dy < 0 || dy >= m_Height) continue;
                for (int x = 0; x < w; x++)
                {
                    int sx = sx0 + x, dx = destX + x;
                    if (sx < 0 || sx >= rt.width || dx < 0 || dx >= m_Width) continue;
                    m_Pixels[dy * m_Width + dx] = Store(rt.GetPixel(sx, sy));
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture s_Active;
        private Color[] m_Buffer;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        /// <summary>The render texture reads and GL calls go to; setting it creates its buffer.</summary>
        public static RenderTexture active
        {
            get => s_Active;
            set
            {
                s_Active = value;
                if (value != null) value.Create();
            }
        }

        public bool Create()
        {
            if (m_Buffer == null || m_Buffer.Length != width * height) m_Buffer = new Color[width * height];
            return true;
        }

        public void Release() => m_Buffer = null;

        internal Color GetPixel(int x, int y)
        {
            Create();
            return m_Buffer[y * width + x];
        }

        internal void Fill(Color color)
        {
            Create();
            for (int i = 0; i < m_Buffer.Length; i++) m_Buffer[i] = color;
        }
    }

    public static class GL
    {
        /// <summary>Clears the active render texture's colour (depth is not kept here).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
    }
}
