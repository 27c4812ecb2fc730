// Stand-in for UnityEngine.ImageConversion (PNG only; encoding and decoding hand on to the BigGustave package).
using System;
using System.IO;
using BigGustave;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG into the texture, resizing it to the image. Returns false (texture
        /// unchanged) when the data is not a PNG it can read.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            Png png;
            try
            {
                png = Png.Open(data);
            }
            catch (Exception)
            {
                return false;
            }

            int w = png.Width, h = png.Height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Pixel p = png.GetPixel(x, y);
                    // PNG rows run top-down, texture rows bottom-up.
                    pixels[(h - 1 - y) * w + x] = new Color32(p.R, p.G, p.B, png.HasAlphaChannel ? p.A : (byte)255);
                }
            }

            tex.Allocate(w, h);
            tex.SetPixels32(pixels);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Encodes the texture as an 8-bit RGBA PNG; null when its pixels are not readable.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (!tex.isReadable) return null;
            Color32[] pixels = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var builder = PngBuilder.Create(w, h, true);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[(h - 1 - y) * w + x];
                    builder.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            }
            using var ms = new MemoryStream();
            builder.Save(ms);
            return ms.ToArray();
        }
    }
}
