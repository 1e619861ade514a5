// Stands in for TextMeshPro's font asset and settings (TMPro.TMP_Asset, TMP_FontAsset, TMP_Settings): a font asset is its name, material,
// atlas textures and fallbacks; CreateFontAsset builds one from a font file that exists. Nothing is rasterised.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        private static Shader s_SdfShader;

        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public Texture2D[] atlasTextures;

        // Builds a dynamic SDF font asset (its material and an empty atlas) from a font file on disk: null when there is no such file.
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath)) return null;
            var asset = Make(Path.GetFileNameWithoutExtension(fontFilePath));
            asset.m_Has = FontCharacters.Read(fontFilePath, faceIndex);
            return asset;
        }

        internal static TMP_FontAsset Make(string name)
        {
            var asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            asset.name = name;
            var atlas = new Texture2D(1, 1, TextureFormat.Alpha8, false) { name = name + " Atlas" };
            asset.atlasTextures = new[] { atlas };
            if (s_SdfShader == null) s_SdfShader = Shader.Find("TextMeshPro/Distance Field");
            asset.material = new Material(s_SdfShader) { name = name + " Material" };
            asset.material.SetTexture("_MainTex", atlas);
            return asset;
        }

        // Which characters the font file maps to glyphs; null when unknown (no file, or one that could not be read).
        private System.Func<int, bool> m_Has;

        // Whether the font (or, when asked, one of its fallbacks) has a glyph for the character: read from the font file's
        // character map; a font without a readable file counts every character as present.
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (m_Has == null || m_Has(character)) return true;
            if (!searchFallbacks || fallbackFontAssetTable == null) return false;
            foreach (var f in fallbackFontAssetTable)
                if (f != null && f != this && f.m_Has != null && f.m_Has(character)) return true;
            return false;
        }
    }

    // Reads the character map ('cmap' table, format 4 or 12) of a TrueType / OpenType font file.
    internal static class FontCharacters
    {
        internal static System.Func<int, bool> Read(string path, int faceIndex)
        {
            try
            {
                byte[] b = File.ReadAllBytes(path);
                if (b.Length < 12) return null;
                int U16(int o) => (b[o] << 8) | b[o + 1];
                long U32(int o) => ((long)b[o] << 24) | ((long)b[o + 1] << 16) | ((long)b[o + 2] << 8) | b[o + 3];
                int font = 0;
                if (b.Length >= 12 && b[0] == 't' && b[1] == 't' && b[2] == 'c' && b[3] == 'f')
                    font = (int)U32(12 + 4 * System.Math.Max(0, System.Math.Min(faceIndex, (int)U32(8) - 1)));
                int tables = U16(font + 4), cmap = -1;
                for (int i = 0; i < tables; i++)
                {
                    int r = font + 12 + 16 * i;
                    if (b[r] == 'c' && b[r + 1] == 'm' && b[r + 2] == 'a' && b[r + 3] == 'p') { cmap = (int)U32(r + 8); break; }
                }
                if (cmap < 0) return null;
                int best = -1, bestRank = 0;
                for (int i = 0, n = U16(cmap + 2); i < n; i++)
                {
                    int r = cmap + 4 + 8 * i, platform = U16(r), encoding = U16(r + 2), sub = cmap + (int)U32(r + 4), format = U16(sub);
                    int rank = format == 12 && (platform == 3 || platform == 0) ? 3 : format == 4 && (platform == 3 || platform == 0) ? 2 : 0;
                    if (rank > bestRank) { bestRank = rank; best = sub; }
                }
                if (best < 0) return null;
                if (U16(best) == 12)
                {
                    int groups = (int)U32(best + 12);
                    var ranges = new List<(long start, long end, long glyph)>();
                    for (int g = 0; g < groups; g++) { int o = best + 16 + 12 * g; ranges.Add((U32(o), U32(o + 4), U32(o + 8))); }
                    return c => ranges.Exists(x => c >= x.start && c <= x.end && x.glyph + (c - x.start) != 0);
                }
                int segs = U16(best + 6) / 2;
                int ends = best + 14, starts = ends + 2 * segs + 2, deltas = starts + 2 * segs, offsets = deltas + 2 * segs;
                return c =>
                {
                    if (c > 0xFFFF) return false;
                    for (int i = 0; i < segs; i++)
                    {
                        if (c > U16(ends + 2 * i)) continue;
                        int start = U16(starts + 2 * i);
                        if (c < start) return false;
                        int delta = U16(deltas + 2 * i), rangeOffset = U16(offsets + 2 * i);
                        int glyph;
                        if (rangeOffset == 0) glyph = (c + delta) & 0xFFFF;
                        else
                        {
                            int at = offsets + 2 * i + rangeOffset + 2 * (c - start);
                            if (at + 1 >= b.Length) return false;
                            glyph = U16(at);
                            if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                        }
                        return glyph != 0;
                    }
                    return false;
                };
            }
            catch (System.Exception) { return null; }
        }
    }

    public class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset s_DefaultFontAsset;

        // The font a text gets when made without one. Stand-in: a host may set it (the game's own font); else one is made on first use.
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_DefaultFontAsset == null) s_DefaultFontAsset = TMP_FontAsset.Make("LiberationSans SDF");
                return s_DefaultFontAsset;
            }
            set => s_DefaultFontAsset = value;
        }
    }
}
