// Stands in for Unity's UnityEngine.Sprite, Material, Shader, Font and Bounds: assets as plain data holding what is set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Plays Unity's sprite, shader, material, font and bounds types as plain data. Sprite.Create
    /// checks the rect against the texture and stores the pivot in pixels, and the sprite's bounds
    /// are worked out from that pivot. A material keeps its properties in a dictionary keyed by
    /// name, and each set also records the name and type on the material's shader. Shader property
    /// IDs are handed out from 1, in the order they are first asked for, and are mapped back to
    /// names for the ID overloads.
    /// </summary>
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum SpritePackingMode { Tight = 0, Rectangle = 1 }
    public enum SpritePackingRotation { None = 0, Any = 15 }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        // The pivot in pixels from the rect's bottom-left corner.
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public float spriteAtlasTextureScale => 1f;
        public bool packed => false;
        public SpritePackingMode packingMode => SpritePackingMode.Rectangle;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;
        public Texture2D associatedAlphaSplitTexture => null;
        public SpriteMeshType meshType { get; private set; }
        public uint extrude { get; private set; }
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f);
                var center = new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }
        // The texture coordinates of the rect's corners (bottom-left, top-left, top-right, bottom-right... as Unity lists them: 4 for a full rect).
        public Vector2[] uv
        {
            get
            {
                float w = texture != null && texture.width > 0 ? texture.width : 1f, h = texture != null && texture.height > 0 ? texture.height : 1f;
                return new[] { new Vector2(rect.xMin / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMax / h), new Vector2(rect.xMin / w, rect.yMin / h), new Vector2(rect.xMax / w, rect.yMin / h) };
            }
        }
        // Sprites made by Sprite.Create carry no secondary textures.
        public int GetSecondaryTextureCount() => 0;
        public int GetSecondaryTextures(SecondarySpriteTexture[] secondaryTexture) => 0;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: the texture is null"); return null; }
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width + 0.001f || rect.yMax > texture.height + 0.001f)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
                extrude = extrude,
                meshType = meshType,
                border = border,
            };
        }
    }

    public struct SecondarySpriteTexture
    {
        public string name;
        public Texture2D texture;
    }

    public class Shader : Object
    {
        // The properties this shader is known to have: those its materials were given, in the order first given.
        readonly List<(string name, Rendering.ShaderPropertyType type)> m_props = new List<(string, Rendering.ShaderPropertyType)>();
        internal void Declare(string name, Rendering.ShaderPropertyType type)
        {
            if (!m_props.Exists(p => p.name == name)) m_props.Add((name, type));
        }
        public int GetPropertyCount() => m_props.Count;
        public string GetPropertyName(int propertyIndex) => m_props[propertyIndex].name;
        public int GetPropertyNameId(int propertyIndex) => PropertyToID(m_props[propertyIndex].name);
        public Rendering.ShaderPropertyType GetPropertyType(int propertyIndex) => m_props[propertyIndex].type;
        public int FindPropertyIndex(string propertyName) => m_props.FindIndex(p => p.name == propertyName);

        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_names = new List<string>();
        static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();

        Shader(string name) { this.name = name; }

        // The game's shaders are all there to find: each name gives its one shader.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find gives null for a name that has no shader. Here any non-empty
            // name makes and keeps a new shader, so a lookup by name never fails.
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s) || !IsAlive(s)) s_shaders[name] = s = new Shader(name);
            return s;
        }

        /// <summary>
        /// This is always true here; in Unity it depends on whether the hardware can run the
        /// shader.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        public int maximumLOD { get; set; } = -1;
        public int passCount => 1;

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out var id)) { id = s_names.Count + 1; s_ids[name] = id; s_names.Add(name); }
            return id;
        }
        internal static string NameOf(int id) => id >= 1 && id <= s_names.Count ? s_names[id - 1] : "#" + id;

        public static void SetGlobalFloat(string name, float value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int id, float value) => s_globals[id] = value;
        public static float GetGlobalFloat(string name) => s_globals.TryGetValue(PropertyToID(name), out var v) && v is float f ? f : 0f;
        public static void SetGlobalColor(string name, Color value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(string name, Texture value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(string name, Vector4 value) => s_globals[PropertyToID(name)] = value;
        /// <summary>
        /// Global keywords are not kept in this stub: both calls do nothing. In Unity they turn the
        /// keyword on or off for all shaders.
        /// </summary>
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }

        internal static void Reset() { s_shaders.Clear(); s_globals.Clear(); }
    }

    public class Material : Object
    {
        Dictionary<string, object> m_props = new Dictionary<string, object>();
        HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        /// <summary>
        /// The contents string is ignored here and the material gets the Standard shader; Unity
        /// builds the shader from the text.
        /// </summary>
        public Material(string contents) { shader = Shader.Find("Standard"); }

        public Shader shader { get; set; }
        public int renderQueue { get => m_renderQueue ?? shader?.renderQueue ?? 2000; set => m_renderQueue = value; }
        int? m_renderQueue;
        public int passCount => 1;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value ?? new string[0]); }
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        /// <summary>
        /// Unity asks whether the shader declares the property, but this stub answers true only for
        /// properties that were set on this material.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public bool HasColor(string name) => m_props.TryGetValue(name, out var v) && v is Color;
        public bool HasFloat(string name) => m_props.TryGetValue(name, out var v) && v is float;
        public bool HasTexture(string name) => m_props.TryGetValue(name, out var v) && (v == null || v is Texture);
        // Every property set on this material, by name (stand-in view).
        public IEnumerable<string> PropertyNames => m_props.Keys.ToList();

        T Get<T>(string n, T fallback) => m_props.TryGetValue(n, out var v) && v is T t ? t : fallback;

        void Set(string name, object value, Rendering.ShaderPropertyType type) { m_props[name] = value; shader?.Declare(name, type); }

        public void SetColor(string name, Color value) => Set(name, value, Rendering.ShaderPropertyType.Color);
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => Get(name, name == "_Color" ? Color.white : new Color(0, 0, 0, 0));
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => Set(name, value, Rendering.ShaderPropertyType.Float);
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => m_props.TryGetValue(name, out var v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetInt(string name, int value) => Set(name, (float)value, Rendering.ShaderPropertyType.Int);
        public void SetInt(int nameID, int value) => SetInt(Shader.NameOf(nameID), value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => GetInt(Shader.NameOf(nameID));
        public void SetInteger(string name, int value) => SetInt(name, value);
        public int GetInteger(string name) => GetInt(name);
        public void SetVector(string name, Vector4 value) => Set(name, value, Rendering.ShaderPropertyType.Vector);
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public Vector4 GetVector(string name) => m_props.TryGetValue(name, out var v) ? v is Vector4 x ? x : v is Color c ? (Vector4)c : Vector4.zero : Vector4.zero;
        public Vector4 GetVector(int nameID) => GetVector(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) => Set(name, value, Rendering.ShaderPropertyType.Texture);
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTextureOffset(string name, Vector2 value) => m_props[name + "_ST.offset"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => m_props[name + "_ST.scale"] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public void SetOverrideTag(string tag, string val) => m_props["tag:" + tag] = val;
        /// <summary>
        /// searchFallbacks is ignored here. Only tags set with SetOverrideTag are found, whereas
        /// Unity also reads the shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => Get<string>("tag:" + tag, "");
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => Get("tag:" + tag, defaultValue);
        public void SetPass(int pass) { }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            foreach (var kv in mat.m_props) m_props[kv.Key] = kv.Value;
            m_keywords = new HashSet<string>(mat.m_keywords);
            m_renderQueue = mat.m_renderQueue;
        }

        internal override void OnCloned(Object original)
        {
            var o = (Material)original;
            m_props = new Dictionary<string, object>(o.m_props);
            m_keywords = new HashSet<string>(o.m_keywords);
        }
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance;
        public int glyphWidth;
        public int glyphHeight;
        public int minX, maxX, minY, maxY;
        public int bearing => minX;
    }

    public sealed class Font : Object
    {
        // Stand-in: the fonts the machine has (a host or test may set them).
        public static List<string> InstalledFonts { get; } = new List<string>();

        public Font() { material = new Material(Shader.Find("UI/Default Font")) { name = "Font Material" }; }
        public Font(string name) : this() { this.name = name; }

        public Material material { get; set; }
        public string[] fontNames { get; set; } = new string[0];
        public bool dynamic { get; internal set; } = true;
        public int fontSize { get; internal set; } = 16;
        public int ascent => (int)Math.Round(fontSize * 0.8);
        public int lineHeight => (int)Math.Round(fontSize * 1.15);
        public CharacterInfo[] characterInfo { get; set; } = new CharacterInfo[0];
        public static event Action<Font> textureRebuilt;

        public static string[] GetOSInstalledFontNames() => InstalledFonts.ToArray();
        /// <summary>
        /// This always gives an empty list, unlike Unity, which lists the font files on the
        /// machine.
        /// </summary>
        public static string[] GetPathsToOSFonts() => new string[0];
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontNames = new[] { fontname }, fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.FirstOrDefault() ?? "") { fontNames = fontnames, fontSize = size };
        public bool HasCharacter(char c) => dynamic || characterInfo.Any(ci => ci.index == c);
        /// <summary>
        /// These do nothing here; in Unity they render the glyphs into the font texture that
        /// GetCharacterInfo reads from.
        /// </summary>
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        // Glyph metrics from a plain rule: about half the size wide, the size tall.
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (size <= 0) size = fontSize;
            // Unity reads the metrics of glyphs already requested into the texture, but here the
            // metrics are made up. At size 16 a letter is round(8.8) = 9 wide and 16 tall, and a
            // space is round(4.8) = 5 wide. The result is true for any character when the font is
            // dynamic.
            int w = (int)Math.Round(size * (char.IsWhiteSpace(ch) ? 0.3 : 0.55));
            info = new CharacterInfo { index = ch, size = size, style = style, advance = w, glyphWidth = w, glyphHeight = size, minX = 0, maxX = w, minY = 0, maxY = size };
            return HasCharacter(ch);
        }
        internal static void RaiseRebuilt(Font f) => textureRebuilt?.Invoke(f);
    }

    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 m_center, m_extents;
        public Bounds(Vector3 center, Vector3 size) { m_center = center; m_extents = size * 0.5f; }
        public Vector3 center { get => m_center; set => m_center = value; }
        public Vector3 size { get => m_extents * 2f; set => m_extents = value * 0.5f; }
        public Vector3 extents { get => m_extents; set => m_extents = value; }
        public Vector3 min { get => m_center - m_extents; set => SetMinMax(value, max); }
        public Vector3 max { get => m_center + m_extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 min, Vector3 max) { m_extents = (max - min) * 0.5f; m_center = min + m_extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.center - b.extents); Encapsulate(b.center + b.extents); }
        public void Expand(float amount) => m_extents += new Vector3(amount, amount, amount) * 0.5f;
        public void Expand(Vector3 amount) => m_extents += amount * 0.5f;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public static bool operator ==(Bounds a, Bounds b) => a.m_center == b.m_center && a.m_extents == b.m_extents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public bool Equals(Bounds o) => m_center.Equals(o.m_center) && m_extents.Equals(o.m_extents);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => m_center.GetHashCode() ^ (m_extents.GetHashCode() << 2);
        public override string ToString() => $"Center: {m_center}, Extents: {m_extents}";
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}
