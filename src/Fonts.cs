/*
 * Builds three TextMeshPro SDF fonts from TTF files embedded in the assembly, copying each file to
 * a cache folder first, and makes the mono font the fallback of the other two. It also finds the
 * game's own font assets by name and hands out shared derived materials, cached by font and look
 * or by source material. Load has to run before the fonts are read. Unload destroys every asset
 * and material this class created and empties all caches, leaving the game's own fonts alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace PriteVel {
  static class Fonts {
    internal static TMP_FontAsset Medium, Bold, Mono;
    static readonly Dictionary<string, TMP_FontAsset> _game = new Dictionary<string, TMP_FontAsset>();
    internal static TMP_FontAsset Norse => Game("Valheim-Norsebold") ?? Bold;
    internal static TMP_FontAsset Lore => Game("Valheim-AveriaSerifLibre") ?? Medium;
    // The game's own font assets, found by name and cached.
    static TMP_FontAsset Game(string name) {
      // A cached entry that Unity has destroyed compares equal to null, so the search runs again.
      if (_game.TryGetValue(name, out TMP_FontAsset c) && c != null) return c;
      // A name that is not found is not cached, so it is searched for again on each call.
      foreach (TMP_FontAsset a in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        if (a.name == name) return _game[name] = a;
      return null;
    }
    // One shared material per look per face, so labels don't each get their own.
    static readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();
    internal static Material Mat(TMP_FontAsset font, string key, Action<Material> setup) {
      if (font == null || font.material == null) return null;
      // The key joins font and look, for example "Elrivia SpaceGrotesk-Bold|edge", so each font
      // gets its own material for each look.
      key = font.name + "|" + key;
      if (_mats.TryGetValue(key, out Material m) && m != null) return m;
      m = new Material(font.material) { name = "elrivia " + key };
      Shader norse = Norse != null && Norse.material != null ? Norse.material.shader : null;
      // A copy that uses a Mobile shader takes the Norse font's shader instead, but only when that
      // shader is not a Mobile one.
      if (m.shader != null && m.shader.name.Contains("Mobile") && norse != null && !norse.name.Contains("Mobile")) m.shader = norse;
      // setup runs only when a material is new; a cached material is returned as it was first
      // configured.
      setup(m);
      return _mats[key] = m;
    }
    internal static Material Edged(TMP_FontAsset font) {
      // Underlay at 0.9 alpha, offset 0.3 right and 0.8 down, dilated 0.6 with little softness:
      // denser and sharper than Shadowed.
      return Mat(font, "edge", m => {
        m.EnableKeyword("UNDERLAY_ON");
        m.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.9f));
        m.SetFloat("_UnderlayOffsetX", 0.3f); m.SetFloat("_UnderlayOffsetY", -0.8f);
        m.SetFloat("_UnderlayDilate", 0.6f); m.SetFloat("_UnderlaySoftness", 0.15f);
      });
    }
    internal static Material Shadowed(TMP_FontAsset font) {
      // Underlay straight down at 0.7 alpha, with less dilation and more softness than Edged.
      return Mat(font, "shadow", m => {
        m.EnableKeyword("UNDERLAY_ON");
        m.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.7f));
        m.SetFloat("_UnderlayOffsetX", 0f); m.SetFloat("_UnderlayOffsetY", -0.5f);
        m.SetFloat("_UnderlayDilate", 0.35f); m.SetFloat("_UnderlaySoftness", 0.5f);
      });
    }
    // Ink on paper wants flat text: a copy of a text material with its underlay and outline off,
    // one per source material; a material that has neither is returned as it is.
    static readonly Dictionary<Material, Material> _plain = new Dictionary<Material, Material>();
    internal static Material Plain(Material source) {
      if (source == null) return null;
      bool under = source.IsKeywordEnabled("UNDERLAY_ON") || source.IsKeywordEnabled("UNDERLAY_INNER");
      bool outline = source.IsKeywordEnabled("OUTLINE_ON")
        || (source.HasProperty("_OutlineWidth") && source.GetFloat("_OutlineWidth") > 0f);
      // Example: a material with _OutlineWidth 0.2 and no keywords still gets a plain copy, while
      // one with neither underlay nor outline is returned itself and not cached.
      if (!under && !outline) return source;
      if (_plain.TryGetValue(source, out Material m) && m != null) return m;
      m = new Material(source) { name = source.name + " plain" };
      m.DisableKeyword("UNDERLAY_ON"); m.DisableKeyword("UNDERLAY_INNER"); m.DisableKeyword("OUTLINE_ON");
      if (m.HasProperty("_OutlineWidth")) m.SetFloat("_OutlineWidth", 0f);
      return _plain[source] = m;
    }
    internal static void Load(string cacheDir) {
      string dir = Path.Combine(cacheDir, "elrivia.ui");
      Directory.CreateDirectory(dir);
      Medium = Make(dir, "SpaceGrotesk-Medium.ttf");
      Bold = Make(dir, "SpaceGrotesk-Bold.ttf");
      Mono = Make(dir, "JetBrainsMono-Medium.ttf");
      // Mono becomes the fallback of Medium and Bold, so glyphs those faces lack are taken from
      // it.
      if (Mono != null) foreach (TMP_FontAsset f in new[] { Medium, Bold })
          if (f != null) f.fallbackFontAssetTable = new List<TMP_FontAsset> { Mono };
    }
    static readonly List<TMP_FontAsset> _made = new List<TMP_FontAsset>();

    // Writes the embedded font to the cache folder when it differs, then builds an SDF font asset from it.
    static TMP_FontAsset Make(string dir, string name) {
      string path = Path.Combine(dir, name);
      using (Stream s = typeof(Fonts).Assembly.GetManifestResourceStream("fonts/" + name)) {
        if (s == null) { Log.Warn("missing embedded font " + name); return null; }
        // Only the length is compared, so a cached file of the same size is left as it is.
        if (!File.Exists(path) || new FileInfo(path).Length != s.Length)
          using (FileStream f = File.Create(path)) s.CopyTo(f);
      }
      // Face index 0, sampled at 64 points with 6 padding, rendered as antialiased SDF into a 1024
      // by 1024 atlas.
      TMP_FontAsset font = TMP_FontAsset.CreateFontAsset(path, 0, 64, 6, GlyphRenderMode.SDFAA, 1024, 1024);
      if (font == null) { Log.Warn("could not build font " + name); return null; }
      font.name = "Elrivia " + Path.GetFileNameWithoutExtension(name);
      Material m = font.material;
      // Each built font's base material gets a soft dark underlay, which Plain strips where flat
      // text is wanted.
      m.EnableKeyword("UNDERLAY_ON");
      m.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.75f));
      m.SetFloat("_UnderlayOffsetY", -0.55f);
      m.SetFloat("_UnderlaySoftness", 0.45f);
      // Tracked so that Unload can destroy the font, its atlas textures and its material.
      _made.Add(font);
      return font;
    }

    internal static void Unload() {
      foreach (TMP_FontAsset f in _made) {
        if (f == null) continue;
        if (f.atlasTextures != null) foreach (Texture2D t in f.atlasTextures) if (t != null) UnityEngine.Object.Destroy(t);
        if (f.material != null) UnityEngine.Object.Destroy(f.material);
        UnityEngine.Object.Destroy(f);
      }
      _made.Clear();
      foreach (Material m in _mats.Values) if (m != null) UnityEngine.Object.Destroy(m);
      _mats.Clear();
      foreach (Material m in _plain.Values) if (m != null) UnityEngine.Object.Destroy(m);
      _plain.Clear();
      // The game's fonts are only forgotten here and not destroyed, since the game owns them.
      _game.Clear();
      Mono = null; Bold = null; Medium = null;
    }
  }
}
