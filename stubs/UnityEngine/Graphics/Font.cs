// Stand-in for UnityEngine.Font (the engine is not rebuilt; no glyphs are rasterized). OS fonts are
// found in the operating system's font folders; a font file's family name and character coverage are
// read from its TrueType/OpenType 'name' and 'cmap' tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Unlike the engine's Font, this stub has no material, characterInfo, GetCharacterInfo or
    /// RequestCharactersInTexture, so it can report only a font's name and which characters its
    /// file maps.
    /// </summary>
    public class Font : Object
    {
        private static Dictionary<string, string> s_OsFonts;
        private readonly string m_Path;
        private byte[] m_Data;
        private int m_Start;
        private bool m_Loaded;

        public Font() { }

        public Font(string name)
        {
            this.name = name;
        }

        private Font(string name, string path)
        {
            this.name = name;
            m_Path = path;
        }

        /// <summary>Family names of the fonts installed in the operating system.</summary>
        public static string[] GetOSInstalledFontNames()
        {
            var names = new List<string>(OsFonts().Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names.ToArray();
        }

        /// <summary>A font backed by the installed family's file (a font with no characters when it is not installed).</summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            // The size argument is ignored here, while the engine uses it as the new font's size.
            // The engine also has an overload that takes an array of names to try in turn, which
            // this stub lacks.
            OsFonts().TryGetValue(fontname ?? "", out string path);
            return new Font(fontname, path);
        }

        /// <summary>True when the font file maps the character to a glyph.</summary>
        public bool HasCharacter(char c)
        {
            if (!m_Loaded)
            {
                m_Loaded = true;
                if (m_Path != null && TryOpen(m_Path, out byte[] data, out int start))
                {
                    m_Data = data;
                    m_Start = start;
                }
            }
            return m_Data != null && GlyphIndex(m_Data, m_Start, c) != 0;
        }

        private static Dictionary<string, string> OsFonts()
        {
            if (s_OsFonts != null) return s_OsFonts;
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] dirs =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts",
                string.IsNullOrEmpty(home) ? null : Path.Combine(home, ".fonts"),
                string.IsNullOrEmpty(home) ? null : Path.Combine(home, ".local", "share", "fonts"),
                string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Library", "Fonts"),
            };
            foreach (string dir in dirs)
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                string[] files;
                try { files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories); }
                catch (Exception) { continue; }
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf" && ext != ".ttc") continue;
                    if (!TryOpen(file, out byte[] data, out int start)) continue;
                    string family = ReadName(data, start, 1);
                    if (string.IsNullOrEmpty(family)) continue;
                    string style = ReadName(data, start, 2) ?? "";
                    bool regular = style == "Regular" || style == "Book" || style == "Normal";
                    if (!found.ContainsKey(family) || regular) found[family] = file;
                }
            }
            s_OsFonts = found;
            return found;
        }

        private static bool TryOpen(string path, out byte[] data, out int start)
        {
            data = null;
            start = 0;
            try
            {
                data = File.ReadAllBytes(path);
                if (data.Length < 12) return false;
                // A collection's first font stands for the file.
                if (data[0] == 't' && data[1] == 't' && data[2] == 'c' && data[3] == 'f') start = (int)U32(data, 12);
                return FindTable(data, start, "cmap") >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static uint U16(byte[] d, int o) => (uint)(d[o] << 8 | d[o + 1]);
        private static uint U32(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);

        private static int FindTable(byte[] d, int start, string tag)
        {
            int count = (int)U16(d, start + 4);
            for (int i = 0; i < count; i++)
            {
                int rec = start + 12 + i * 16;
                if (rec + 16 > d.Length) return -1;
                if (d[rec] == tag[0] && d[rec + 1] == tag[1] && d[rec + 2] == tag[2] && d[rec + 3] == tag[3])
                    return (int)U32(d, rec + 8);
            }
            return -1;
        }

        // nameID 1 is the family, 2 the style; Windows/Unicode (UTF-16BE) records are preferred.
        private static string ReadName(byte[] d, int start, int nameId)
        {
            int table = FindTable(d, start, "name");
            if (table < 0) return null;
            int count = (int)U16(d, table + 2), strings = table + (int)U16(d, table + 4);
            string mac = null;
            for (int i = 0; i < count; i++)
            {
                int rec = table + 6 + i * 12;
                uint platform = U16(d, rec), language = U16(d, rec + 4), id = U16(d, rec + 6);
                int len = (int)U16(d, rec + 8), off = strings + (int)U16(d, rec + 10);
                if (id != nameId || off + len > d.Length) continue;
                if (platform == 0 || (platform == 3 && (language == 0x409 || language == 0)))
                    return Encoding.BigEndianUnicode.GetString(d, off, len);
                if (platform == 1 && mac == null) mac = Encoding.ASCII.GetString(d, off, len);
            }
            return mac;
        }

        private static int GlyphIndex(byte[] d, int start, int c)
        {
            int cmap = FindTable(d, start, "cmap");
            int count = (int)U16(d, cmap + 2);
            int best4 = -1, best12 = -1;
            for (int i = 0; i < count; i++)
            {
                int rec = cmap + 4 + i * 8;
                uint platform = U16(d, rec);
                if (platform != 0 && platform != 3) continue;
                int sub = cmap + (int)U32(d, rec + 4);
                uint format = U16(d, sub);
                if (format == 4 && best4 < 0) best4 = sub;
                if (format == 12 && best12 < 0) best12 = sub;
            }
            if (best12 >= 0)
            {
                uint groups = U32(d, best12 + 12);
                for (uint g = 0; g < groups; g++)
                {
                    int o = best12 + 16 + (int)g * 12;
                    uint lo = U32(d, o), hi = U32(d, o + 4);
                    if (c >= lo && c <= hi) return (int)(U32(d, o + 8) + (uint)c - lo);
                }
                return 0;
            }
            if (best4 < 0 || c > 0xFFFF) return 0;
            int segs = (int)U16(d, best4 + 6) / 2;
            int ends = best4 + 14, starts = ends + segs * 2 + 2, deltas = starts + segs * 2, ranges = deltas + segs * 2;
            for (int s = 0; s < segs; s++)
            {
                if (c > U16(d, ends + s * 2)) continue;
                uint first = U16(d, starts + s * 2);
                if (c < first) return 0;
                uint delta = U16(d, deltas + s * 2), range = U16(d, ranges + s * 2);
                if (range == 0) return (int)((c + delta) & 0xFFFF);
                int at = ranges + s * 2 + (int)range + 2 * (c - (int)first);
                uint glyph = U16(d, at);
                return glyph == 0 ? 0 : (int)((glyph + delta) & 0xFFFF);
            }
            return 0;
        }
    }
}
