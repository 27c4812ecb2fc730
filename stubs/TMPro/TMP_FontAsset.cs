// Stand-in for TMPro.TMP_FontAsset, TMP_Character and AtlasPopulationMode. No atlas or glyph data exists:
// a font asset only knows which characters it holds. A dynamic asset adds a character on request when its
// source font (UnityEngine.Font) has it.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Static = 0,
        Dynamic = 1,
    }

    public class TMP_Character
    {
        public TMP_Character(uint unicode)
        {
            this.unicode = unicode;
        }

        public uint unicode { get; }
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Font sourceFontFile { get; private set; }
        // Point size the asset was sampled at; a glyph's scale is the text size over this.
        internal int samplingPointSize = 90;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public List<TMP_Character> characterTable { get; } = new List<TMP_Character>();
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();

        // Builds a dynamic asset from an installed OS font; null when no such font family is installed.
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            string[] installed = Font.GetOSInstalledFontNames();
            if (installed == null || System.Array.FindIndex(installed, n => string.Equals(n, familyName, System.StringComparison.OrdinalIgnoreCase)) < 0)
                return null;

            TMP_FontAsset asset = CreateFontAsset(Font.CreateDynamicFontFromOSFont(familyName, pointSize));
            if (asset != null)
            {
                asset.samplingPointSize = pointSize;
                asset.name = familyName + " - " + styleName;
            }
            return asset;
        }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null)
                return null;

            var asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            asset.sourceFontFile = font;
            asset.atlasPopulationMode = AtlasPopulationMode.Dynamic;
            asset.name = font.name;
            return asset;
        }

        // Rebuilds the lookup from the character table (how a static asset's baked characters become findable).
        public void ReadFontAssetDefinition()
        {
            characterLookupTable.Clear();
            foreach (TMP_Character character in characterTable)
                characterLookupTable[character.unicode] = character;
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            return HasCharacter(character, searchFallbacks, tryAddCharacter, new HashSet<TMP_FontAsset>());
        }

        public bool HasCharacters(string text, out List<char> missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            missingCharacters = new List<char>();
            if (text == null)
                return true;

            foreach (char c in text)
            {
                if (!HasCharacter(c, searchFallbacks, tryAddCharacter) && !missingCharacters.Contains(c))
                    missingCharacters.Add(c);
            }
            return missingCharacters.Count == 0;
        }

        private bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter, HashSet<TMP_FontAsset> visited)
        {
            // The visited set stops fallback chains that loop back on themselves.
            if (!visited.Add(this))
                return false;

            if (characterLookupTable.ContainsKey(character))
                return true;

            if (tryAddCharacter && atlasPopulationMode == AtlasPopulationMode.Dynamic &&
                sourceFontFile != null && sourceFontFile.HasCharacter(character))
            {
                var added = new TMP_Character(character);
                characterTable.Add(added);
                characterLookupTable[character] = added;
                return true;
            }

            if (searchFallbacks && fallbackFontAssetTable != null)
            {
                foreach (TMP_FontAsset fallback in fallbackFontAssetTable)
                {
                    if (fallback != null && fallback.HasCharacter(character, true, tryAddCharacter, visited))
                        return true;
                }
            }
            return false;
        }
    }
}
