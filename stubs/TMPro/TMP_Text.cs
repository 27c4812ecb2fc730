// Stand-in for TMPro.TMP_Text, TextMeshProUGUI, TMP_TextInfo, TMP_CharacterInfo and the text option enums.
// Nothing is rendered and no glyphs are measured: every glyph advances half the font size (whitespace a
// quarter), a line is 1.2 font sizes tall, and a character is visible when it is not whitespace and the font
// (or one of its fallbacks) holds it. Wrapping, auto sizing, truncation and the ellipsis follow from that.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        Right = 516,
    }

    /// <summary>
    /// Masking, ScrollRect, Page and Linked are missing here. Any value other than Ellipsis or
    /// Truncate lays out like Overflow.
    /// </summary>
    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Truncate = 3,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public float origin;
        public float xAdvance;
        public Vector3 bottomLeft;
        public Vector3 topRight;
        public float scale;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private const float GlyphAdvance = 0.5f;
        private const float SpaceAdvance = 0.25f;
        private const float LineHeight = 1.2f;
        private const char Ellipsis = '\u2026';

        private static readonly string[] RichTextTags =
        {
            "b", "i", "u", "s", "color", "size", "sup", "sub", "mark", "alpha", "font", "font-weight", "align",
            "cspace", "mspace", "indent", "line-indent", "line-height", "voffset", "nobr", "lowercase", "uppercase",
            "smallcaps", "allcaps", "pos", "space", "width", "style", "rotate", "link", "margin", "material",
            "sprite", "gradient", "page", "br", "underline", "strikethrough",
        };

        private string _text = "";
        private TMP_FontAsset _font;
        private float _fontSizeBase = 36f;
        private float _fontSize = 36f;
        private FontStyles _fontStyle;
        private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        private TextWrappingModes _textWrappingMode = TextWrappingModes.Normal;
        private TextOverflowModes _overflowMode = TextOverflowModes.Overflow;
        private bool _enableAutoSizing;
        private float _fontSizeMin = 18f;
        private float _fontSizeMax = 72f;
        private bool _richText = true;
        private Vector4 _margin;

        private bool _dirty = true;
        private Vector2 _laidOutSize;
        private readonly TMP_TextInfo _textInfo = new TMP_TextInfo();
        private float _renderedWidth;
        private Bounds _textBounds;
        private bool _isTextTruncated;
        private bool _isTextOverflowing;

        public string text { get => _text; set => Set(ref _text, value ?? ""); }
        public TMP_FontAsset font { get => _font; set => Set(ref _font, value); }
        // Reads back the size the last layout used, which auto sizing may have lowered from the size set.
        public float fontSize
        {
            get => _fontSize;
            set
            {
                _fontSize = value;
                Set(ref _fontSizeBase, value);
            }
        }
        /// <summary>
        /// Bold only sets the flag and marks layout dirty; advances stay the same, while TextMesh
        /// Pro adds bold spacing to each glyph. This FontStyles also lacks Italic and the other
        /// real styles.
        /// </summary>
        public FontStyles fontStyle { get => _fontStyle; set => Set(ref _fontStyle, value); }
        public TextAlignmentOptions alignment { get => _alignment; set => Set(ref _alignment, value); }
        public TextWrappingModes textWrappingMode { get => _textWrappingMode; set => Set(ref _textWrappingMode, value); }
        public TextOverflowModes overflowMode { get => _overflowMode; set => Set(ref _overflowMode, value); }
        public bool enableAutoSizing { get => _enableAutoSizing; set => Set(ref _enableAutoSizing, value); }
        public float fontSizeMin { get => _fontSizeMin; set => Set(ref _fontSizeMin, value); }
        public float fontSizeMax { get => _fontSizeMax; set => Set(ref _fontSizeMax, value); }
        public bool richText { get => _richText; set => Set(ref _richText, value); }
        // Left, top, right, bottom padding inside the rect.
        public Vector4 margin { get => _margin; set => Set(ref _margin, value); }

        // Layout results are brought up to date on read, as if the canvas had just been rendered.
        public TMP_TextInfo textInfo { get { EnsureLayout(); return _textInfo; } }
        public float renderedWidth { get { EnsureLayout(); return _renderedWidth; } }
        public Bounds textBounds { get { EnsureLayout(); return _textBounds; } }
        public bool isTextTruncated { get { EnsureLayout(); return _isTextTruncated; } }
        // True when the text at its laid-out size does not fit the rect, whether or not it was then cut.
        public bool isTextOverflowing { get { EnsureLayout(); return _isTextOverflowing; } }

        /// <summary>
        /// Only raises the flag. No rebuild is queued with the canvas as Graphic.SetAllDirty does,
        /// so layout waits for the next read of a layout result.
        /// </summary>
        public override void SetAllDirty()
        {
            _dirty = true;
        }

        /// <summary>
        /// Both arguments are ignored and layout always reruns, even on an inactive object.
        /// TextMesh Pro skips inactive objects unless ignoreActiveState is true.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            _dirty = true;
            EnsureLayout();
        }

        // Width and height the text needs at its base size (the maximum size when auto sizing), wrapped to the
        // given width when wrapping is on.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string parsed = ParseText(text ?? "");
            float size = _enableAutoSizing ? _fontSizeMax : _fontSizeBase;
            float innerWidth = width - _margin.x - _margin.z;
            List<(int Start, int End)> lines = BreakLines(parsed, size, innerWidth, _textWrappingMode != TextWrappingModes.NoWrap);
            float widest = 0f;
            foreach (var line in lines)
                widest = Mathf.Max(widest, LineWidth(parsed, line.Start, line.End, size));
            return new Vector2(widest + _margin.x + _margin.z, lines.Count * LineHeight * size + _margin.y + _margin.w);
        }

        private void Set<T>(ref T field, T value)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                _dirty = true;
            }
        }

        private Vector2 AreaSize()
        {
            RectTransform rt = rectTransform;
            if (rt == null)
                return new Vector2(float.MaxValue, float.MaxValue);
            Rect r = rt.rect;
            return new Vector2(r.width, r.height);
        }

        private void EnsureLayout()
        {
            Vector2 area = AreaSize();
            if (!_dirty && area == _laidOutSize)
                return;
            _dirty = false;
            _laidOutSize = area;
            Layout(area);
        }

        private void Layout(Vector2 area)
        {
            string parsed = ParseText(_text);
            float width = area.x - _margin.x - _margin.z;
            float height = area.y - _margin.y - _margin.w;
            bool wrap = _textWrappingMode != TextWrappingModes.NoWrap;

            float size = _fontSizeBase;
            if (_enableAutoSizing)
            {
                float min = Mathf.Min(_fontSizeMin, _fontSizeMax);
                size = min;
                for (float s = _fontSizeMax; s >= min; s -= 0.25f)
                {
                    if (Fits(parsed, s, width, height, wrap))
                    {
                        size = s;
                        break;
                    }
                }
            }

            _fontSize = size;
            _isTextOverflowing = !Fits(parsed, size, width, height, wrap);
            List<(int Start, int End)> lines = BreakLines(parsed, size, width, wrap);
            float lineHeight = LineHeight * size;

            // Ellipsis and Truncate keep the lines that fit the height (at least one) and, without wrapping,
            // the characters that fit the width.
            int keep = parsed.Length;
            bool truncated = false;
            if (_overflowMode == TextOverflowModes.Ellipsis || _overflowMode == TextOverflowModes.Truncate)
            {
                int maxLines = Math.Max(1, (int)Math.Floor(height / lineHeight + 0.001f));
                if (lines.Count > maxLines)
                {
                    lines.RemoveRange(maxLines, lines.Count - maxLines);
                    keep = lines[maxLines - 1].End;
                    truncated = true;
                }
                for (int l = 0; l < lines.Count; l++)
                {
                    if (LineWidth(parsed, lines[l].Start, lines[l].End, size) <= width + 0.01f)
                        continue;
                    float w = 0f;
                    int cut = lines[l].Start;
                    while (cut < lines[l].End && w + Advance(parsed[cut], size) <= width + 0.01f)
                        w += Advance(parsed[cut++], size);
                    keep = cut;
                    lines[l] = (lines[l].Start, cut);
                    lines.RemoveRange(l + 1, lines.Count - l - 1);
                    truncated = true;
                    break;
                }
            }

            string shown = parsed.Substring(0, keep);
            if (truncated && _overflowMode == TextOverflowModes.Ellipsis)
            {
                // The ellipsis replaces as many trailing characters as it needs room for.
                int last = lines.Count - 1;
                int start = lines[last].Start;
                int end = Math.Min(keep, lines[last].End);
                while (end > start && (LineWidth(parsed, start, end, size) + Advance(Ellipsis, size) > width + 0.01f ||
                                       char.IsWhiteSpace(parsed[end - 1])))
                    end--;
                shown = parsed.Substring(0, end) + Ellipsis;
                lines[last] = (start, shown.Length);
            }

            FillTextInfo(shown, lines, size, area, width, height);
            _isTextTruncated = truncated;
        }

        private void FillTextInfo(string shown, List<(int Start, int End)> lines, float size, Vector2 area, float width, float height)
        {
            int count = shown.Length;
            if (_textInfo.characterInfo.Length < count)
                _textInfo.characterInfo = new TMP_CharacterInfo[Math.Max(count, _textInfo.characterInfo.Length * 2)];
            _textInfo.characterCount = count;
            _textInfo.lineCount = lines.Count;

            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, -area.y, area.x, area.y);
            float left = r.xMin + _margin.x;
            float top = r.yMax - _margin.y;
            float lineHeight = LineHeight * size;
            int alignValue = (int)_alignment;
            float totalHeight = lines.Count * lineHeight;
            if ((alignValue & 0x200) != 0)
                top -= (height - totalHeight) * 0.5f;
            else if ((alignValue & 0x400) != 0)
                top -= height - totalHeight;

            float scale = _font != null ? size / _font.samplingPointSize : 0f;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int l = 0; l < lines.Count; l++)
            {
                int end = l == lines.Count - 1 ? count : Math.Min(lines[l + 1].Start, count);
                float lineWidth = LineWidth(shown, lines[l].Start, Math.Min(lines[l].End, count), size);
                float x = left;
                if ((alignValue & 0x2) != 0)
                    x += (width - lineWidth) * 0.5f;
                else if ((alignValue & 0x4) != 0)
                    x += width - lineWidth;
                float lineTop = top - l * lineHeight;

                for (int i = lines[l].Start; i < end; i++)
                {
                    char c = shown[i];
                    float advance = Advance(c, size);
                    bool visible = !char.IsWhiteSpace(c) && !char.IsControl(c) && _font != null && _font.HasCharacter(c, true, true);
                    _textInfo.characterInfo[i] = new TMP_CharacterInfo
                    {
                        character = c,
                        isVisible = visible,
                        origin = x,
                        xAdvance = x + advance,
                        bottomLeft = new Vector3(x, lineTop - lineHeight, 0f),
                        topRight = new Vector3(x + advance, lineTop, 0f),
                        scale = scale,
                    };
                    if (visible)
                    {
                        minX = Mathf.Min(minX, x);
                        maxX = Mathf.Max(maxX, x + advance);
                        minY = Mathf.Min(minY, lineTop - lineHeight);
                        maxY = Mathf.Max(maxY, lineTop);
                    }
                    x += advance;
                }
            }

            if (maxX > minX)
            {
                _renderedWidth = maxX - minX;
                _textBounds = new Bounds(new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, 0f), new Vector3(maxX - minX, maxY - minY, 0f));
            }
            else
            {
                _renderedWidth = 0f;
                _textBounds = new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        private bool Fits(string parsed, float size, float width, float height, bool wrap)
        {
            List<(int Start, int End)> lines = BreakLines(parsed, size, width, wrap);
            if (lines.Count * LineHeight * size > height + 0.01f)
                return false;
            foreach (var line in lines)
            {
                if (LineWidth(parsed, line.Start, line.End, size) > width + 0.01f)
                    return false;
            }
            return true;
        }

        private static float Advance(char c, float size)
        {
            if (c == '\n' || c == '\r')
                return 0f;
            return (char.IsWhiteSpace(c) ? SpaceAdvance : GlyphAdvance) * size;
        }

        // Width of s[start, end) without trailing whitespace.
        private static float LineWidth(string s, int start, int end, float size)
        {
            while (end > start && char.IsWhiteSpace(s[end - 1]))
                end--;
            float w = 0f;
            for (int i = start; i < end; i++)
                w += Advance(s[i], size);
            return w;
        }

        // Splits at line feeds and, when wrapping, after the last space that keeps a line within the width (or
        // inside a word that is wider than the whole line). Each line is [Start, End) without its line feed.
        private static List<(int Start, int End)> BreakLines(string s, float size, float width, bool wrap)
        {
            var lines = new List<(int Start, int End)>();
            int start = 0;
            int lastSpace = -1;
            float w = 0f;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\n')
                {
                    lines.Add((start, i));
                    start = i + 1;
                    lastSpace = -1;
                    w = 0f;
                    continue;
                }

                float advance = Advance(c, size);
                if (wrap && !char.IsWhiteSpace(c) && i > start && w + advance > width + 0.01f)
                {
                    int breakAt = lastSpace >= start ? lastSpace + 1 : i;
                    lines.Add((start, breakAt));
                    start = breakAt;
                    lastSpace = -1;
                    w = 0f;
                    for (int j = start; j < i; j++)
                        w += Advance(s[j], size);
                }

                if (char.IsWhiteSpace(c))
                    lastSpace = i;
                w += advance;
            }
            lines.Add((start, s.Length));
            return lines;
        }

        // With rich text on, known tags are removed (<br> becomes a line feed); anything else stays literal.
        private string ParseText(string s)
        {
            if (!_richText || s.IndexOf('<') < 0)
                return s;

            var sb = new System.Text.StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                int close = s[i] == '<' ? s.IndexOf('>', i + 1) : -1;
                if (close > i && IsRichTextTag(s.Substring(i + 1, close - i - 1), out bool lineBreak))
                {
                    if (lineBreak)
                        sb.Append('\n');
                    i = close + 1;
                    continue;
                }
                sb.Append(s[i++]);
            }
            return sb.ToString();
        }

        private static bool IsRichTextTag(string inner, out bool lineBreak)
        {
            lineBreak = false;
            if (inner.Length == 0 || inner.IndexOf('<') >= 0)
                return false;
            if (inner[0] == '#')
                return true;
            string name = inner[0] == '/' ? inner.Substring(1) : inner;
            int cut = name.IndexOfAny(new[] { '=', ' ' });
            if (cut >= 0)
                name = name.Substring(0, cut);
            name = name.ToLowerInvariant();
            if (Array.IndexOf(RichTextTags, name) < 0)
                return false;
            lineBreak = name == "br";
            return true;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
