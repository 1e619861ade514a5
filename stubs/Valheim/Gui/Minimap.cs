// Stands in for Valheim's Minimap: the small and large map, its texture, exploration, pins and pin names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Splatform;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinNameData
    {
        public PinData ParentPin;
        public GameObject PinNameGameObject;
        public TMP_Text PinNameText;
        public RectTransform PinNameRectTransform;

        public PinNameData(PinData pin) { ParentPin = pin; }
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_shouldDelete;
        public bool m_checked;
        public bool m_doubleSize;
        public bool m_animate;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public GameObject m_checkedElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootSmall;
    public RectTransform m_pinNameRootLarge;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public RectTransform m_windMarker;
    public TMP_Text m_biomeNameSmall;
    public TMP_Text m_biomeNameLarge;
    public Toggle m_publicPosition;
    public Toggle m_sharedMapDataToggle;
    public TMP_InputField m_nameInput;
    public GameObject m_pinPrefab;
    public GameObject m_pinNamePrefab;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public Texture2D m_mapTexture;
    public int m_textureSize = 256;
    public float m_pixelSize = 96f;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public float m_showNamesZoom = 0.5f;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;
    public float m_exploreRadius = 100f;
    public float m_removeRadius = 128f;
    public MapMode m_mode;

    private Texture2D m_forestMaskTexture;
    private Texture2D m_heightTexture;
    private Texture2D m_fogTexture;
    private BitArray m_explored;
    private BitArray m_exploredOthers;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly bool[] m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
    private bool m_pinUpdateRequired;
    private Vector3 m_mapOffset = Vector3.zero;
    private PinType m_selectedType = PinType.Icon0;
    private bool m_showSharedMapData = true;
    private PinData m_namePin;
    private PinData m_spawnPointPin;
    private bool m_hasGenerated;
    private float m_largeZoom = 0.1f;
    private float m_smallZoom = 0.01f;
    private float m_exploreTimer;
    private string m_saveDirectory = "";
    private string m_cachedMinimapMaskTexturePath = "";
    private string m_cachedMinimapBiomeTexturePath = "";
    private string m_cachedMinimapHeightTexturePath = "";
    private string m_cachedMinimapMetaPath = "";

    public float LargeZoom
    {
        get => m_largeZoom;
        set => m_largeZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom);
    }

    public void Awake()
    {
        instance = this;
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        Build();
        m_largeRoot.SetActive(false);
        m_smallRoot.SetActive(false);
        m_mode = MapMode.None;
    }

    private void Build()
    {
        Transform t = transform;
        m_smallRoot = GuiKit.Go(t, "small");
        m_mapImageSmall = GuiKit.Add<RawImage>(m_smallRoot.transform, "map");
        m_pinRootSmall = GuiKit.Node(m_smallRoot.transform, "map/pin_root");
        m_pinNameRootSmall = GuiKit.Node(m_smallRoot.transform, "map/pin_name_root");
        m_smallMarker = GuiKit.Node(m_smallRoot.transform, "map/player_marker");
        m_smallMarker.gameObject.AddComponent<Image>();
        m_windMarker = GuiKit.Node(m_smallRoot.transform, "WindIndicator");
        m_windMarker.gameObject.AddComponent<Image>();
        m_biomeNameSmall = GuiKit.Text(m_smallRoot.transform, "biome");

        m_largeRoot = GuiKit.Go(t, "large");
        // The click catcher around the map lies under it; the map takes the mouse.
        GuiKit.Image(m_largeRoot.transform, "OutsideMapClick");
        m_mapImageLarge = GuiKit.Add<RawImage>(m_largeRoot.transform, "map");
        m_mapImageLarge.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = OnMapLeftClick;
        m_pinRootLarge = GuiKit.Node(m_largeRoot.transform, "map/pin_root");
        m_pinNameRootLarge = GuiKit.Node(m_largeRoot.transform, "map/pin_name_root");
        m_largeMarker = GuiKit.Node(m_largeRoot.transform, "map/player_marker");
        m_largeMarker.gameObject.AddComponent<Image>();
        m_biomeNameLarge = GuiKit.Text(m_largeRoot.transform, "biome");
        m_publicPosition = GuiKit.Toggle(m_largeRoot.transform, "PublicPanel/PublicPosition");
        m_publicPosition.onValueChanged.AddListener(OnTogglePublicPosition);
        m_sharedMapDataToggle = GuiKit.Toggle(m_largeRoot.transform, "SharedPanel/SharedMapData");
        m_sharedMapDataToggle.isOn = true;
        m_sharedMapDataToggle.onValueChanged.AddListener(_ => OnToggleSharedMapData());
        Transform icons = GuiKit.Node(m_largeRoot.transform, "IconPanel");
        foreach (PinType type in new[] { PinType.Icon0, PinType.Icon1, PinType.Icon2, PinType.Icon3, PinType.Icon4 })
        {
            PinType pick = type;
            Button b = GuiKit.Button(icons, type.ToString());
            b.onClick.AddListener(() => SelectIcon(pick));
            GuiKit.Image(b.transform, "Selected");
            m_icons.Add(new SpriteData { m_name = type, m_icon = PinSprite(type) });
        }
        foreach (PinType type in new[] { PinType.Death, PinType.Bed, PinType.Shout, PinType.Boss, PinType.Player, PinType.RandomEvent, PinType.Ping, PinType.EventArea, PinType.Hildir1, PinType.Hildir2, PinType.Hildir3 })
            m_icons.Add(new SpriteData { m_name = type, m_icon = PinSprite(type) });
        m_nameInput = GuiKit.Add<TMP_InputField>(m_largeRoot.transform, "NameField");
        m_nameInput.textComponent = GuiKit.Text(m_nameInput.transform, "Text Area/Text");
        // Enter names the pin; the field stays open while the pointer picks a pin type.
        m_nameInput.onSubmit.AddListener(OnPinTextEntered);
        m_nameInput.gameObject.SetActive(false);

        m_pinPrefab = GuiKit.Go(t, "PinTemplate");
        m_pinPrefab.AddComponent<Image>();
        GuiKit.Image(m_pinPrefab.transform, "Checked");
        m_pinPrefab.SetActive(false);
        m_pinNamePrefab = GuiKit.Go(t, "PinNameTemplate");
        GuiKit.Text(m_pinNamePrefab.transform, "Text");
        m_pinNamePrefab.SetActive(false);
    }

    /// <summary>A pin type's picture.</summary>
    private static Sprite PinSprite(PinType type)
    {
        // Every pin type gets a new 32 by 32 texture with nothing drawn on it, named after the
        // type, whereas Valheim's minimap shows its own icon art for each pin type.
        var icon = Sprite.Create(new Texture2D(32, 32) { name = "mapicon_" + type.ToString().ToLowerInvariant() }, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        icon.name = icon.texture.name;
        return icon;
    }

    public void Start()
    {
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGB24, false);
        m_forestMaskTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        m_heightTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RFloat, false);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_mapTexture.name = "map_texture";
        m_fogTexture.name = "fog";
        var fog = new Color32[m_textureSize * m_textureSize];
        for (int i = 0; i < fog.Length; i++) fog[i] = new Color32(255, 255, 255, 255);
        m_fogTexture.SetPixels32(fog);
        m_fogTexture.Apply();
        var fogLayer = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "fog_layer" };
        m_mapImageSmall.texture = m_mapTexture;
        m_mapImageLarge.texture = m_mapTexture;
        m_mapImageSmall.material = MapMaterial(fogLayer, 0.6f);
        m_mapImageLarge.material = MapMaterial(fogLayer, 0.8f);
        SetMapMode(MapMode.Small);
    }

    /// <summary>The map shader's material: the biome colours, the forest mask, the heights, the explored fog and its cloud layer.</summary>
    private Material MapMaterial(Texture2D fogLayer, float pixelSize)
    {
        var mat = new Material(Shader.Find("Custom/Minimap")) { name = "minimap" };
        mat.SetTexture("_MainTex", m_mapTexture);
        mat.SetTexture("_MaskTex", m_forestMaskTexture);
        mat.SetTexture("_HeightTex", m_heightTexture);
        mat.SetTexture("_FogTex", m_fogTexture);
        mat.SetTexture("_FogLayerTex", fogLayer);
        mat.SetFloat("_PixelSize", pixelSize);
        return mat;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && (instance.m_largeRoot.activeSelf || instance.m_hiddenFrame == Time.frameCount);

    public static bool InTextInput() => instance != null && instance.m_mode == MapMode.Large && instance.m_nameInput.gameObject.activeSelf;

    private int m_hiddenFrame = -1;

    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        if (m_mode == MapMode.Large && mode != MapMode.Large) m_hiddenFrame = Time.frameCount;
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
        if (mode == MapMode.Large)
        {
            CenterMap(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
            m_nameInput.gameObject.SetActive(false);
        }
        m_pinUpdateRequired = true;
    }

    public void Update()
    {
        if (!m_hasGenerated && ZNet.World != null && WorldGenerator.instance != null) GenerateWorldMap();
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float dt = Time.deltaTime;
        m_exploreTimer += dt;
        if (m_exploreTimer > 0.2f)
        {
            m_exploreTimer = 0f;
            Explore(player.transform.position, m_exploreRadius);
        }
        bool takeInput = !InventoryGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Console.IsVisible()
            && (Chat.instance == null || !Chat.instance.HasFocus()) && !StoreGui.IsVisible() && !InTextInput();
        if (takeInput)
        {
            if (ZInput.GetButtonDown("Map") || (m_mode == MapMode.Large && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))))
                SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        }
        if (m_fogDirty)
        {
            m_fogDirty = false;
            m_fogTexture.Apply();
        }
        UpdateMap(player, dt, takeInput);
        UpdatePlayerMarker(player);
        UpdatePins();
    }

    private void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (m_mode != MapMode.Large) return;
        if (takeInput)
        {
            float scroll = ZInput.GetMouseScrollWheel();
            if (scroll != 0f) LargeZoom = m_largeZoom * (scroll > 0f ? 0.9f : 1.1f);
            if (ZInput.GetMouseButtonDown(1)) RemovePin(ScreenToWorldPoint(ZInput.mousePosition), m_removeRadius * (m_largeZoom * 2f));
            if (ZInput.GetMouseButtonDown(2)) Chat.instance?.SendPing(ScreenToWorldPoint(ZInput.mousePosition));
        }
        Vector3 center = player.transform.position + m_mapOffset;
        WorldToMapPoint(center, out float mx, out float my);
        m_mapImageLarge.uvRect = new Rect(mx - m_largeZoom / 2f, my - m_largeZoom / 2f, m_largeZoom, m_largeZoom);
        m_biomeNameLarge.text = Localization.instance.Localize("$biome_" + player.GetCurrentBiome().ToString().ToLowerInvariant());
    }

    private void CenterMap(Vector3 centerPoint)
    {
        Player player = Player.m_localPlayer;
        m_mapOffset = player != null ? centerPoint - player.transform.position : Vector3.zero;
    }

    private void UpdatePlayerMarker(Player player)
    {
        Vector3 pos = player.transform.position;
        WorldToMapPoint(pos, out float mx, out float my);
        m_smallMarker.anchoredPosition = MapPointToLocalGuiPos(mx, my, m_mapImageSmall);
        m_largeMarker.anchoredPosition = MapPointToLocalGuiPos(mx, my, m_mapImageLarge);
        Quaternion rot = Quaternion.Euler(0f, 0f, -player.transform.rotation.eulerAngles.y);
        m_smallMarker.localRotation = rot;
        m_largeMarker.localRotation = rot;
        m_mapImageSmall.uvRect = new Rect(mx - m_smallZoom / 2f, my - m_smallZoom / 2f, m_smallZoom, m_smallZoom);
    }

    // ---------- map texture ----------

    public bool TryLoadMinimapTextureData(int worldSeed)
    {
        if (string.IsNullOrEmpty(m_cachedMinimapMetaPath) || !File.Exists(m_cachedMinimapMetaPath)) return false;
        try
        {
            byte[] meta = File.ReadAllBytes(m_cachedMinimapMetaPath);
            if (meta.Length < 8 || BitConverter.ToInt32(meta, 0) != worldSeed || BitConverter.ToInt32(meta, 4) != 1) return false;
            m_forestMaskTexture.SetPixels32(Utils.CompressedBufferToColors(File.ReadAllBytes(m_cachedMinimapMaskTexturePath)));
            m_forestMaskTexture.Apply();
            m_mapTexture.SetPixels32(Utils.CompressedBufferToColors(File.ReadAllBytes(m_cachedMinimapBiomeTexturePath)));
            m_mapTexture.Apply();
            m_heightTexture.SetPixels(Utils.CompressedHalfBufferToRedChannel(File.ReadAllBytes(m_cachedMinimapHeightTexturePath)));
            m_heightTexture.Apply();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Draws the map from the world generator (or reads the cache), once per world.</summary>
    private void GenerateWorldMap()
    {
        World world = ZNet.World;
        if (string.IsNullOrEmpty(m_saveDirectory))
        {
            m_saveDirectory = Path.Combine(Application.persistentDataPath, "minimap", world.m_seed + "_" + world.m_uid);
            m_cachedMinimapMaskTexturePath = Path.Combine(m_saveDirectory, "cacheMinimapMask");
            m_cachedMinimapBiomeTexturePath = Path.Combine(m_saveDirectory, "cacheMinimapBiome");
            m_cachedMinimapHeightTexturePath = Path.Combine(m_saveDirectory, "cacheMinimapHeight");
            m_cachedMinimapMetaPath = Path.Combine(m_saveDirectory, "cacheMinimapMeta");
        }
        if (!TryLoadMinimapTextureData(world.m_seed))
        {
            int size = m_textureSize;
            int half = size / 2;
            var colors = new Color32[size * size];
            var mask = new Color32[size * size];
            var heights = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float wx = (x - half) * m_pixelSize;
                    float wy = (y - half) * m_pixelSize;
                    Heightmap.Biome biome = WorldGenerator.instance.GetBiome(wx, wy);
                    float h = WorldGenerator.instance.GetBiomeHeight(biome, wx, wy, out Color m);
                    colors[y * size + x] = GetPixelColor(biome);
                    mask[y * size + x] = m;
                    heights[y * size + x] = new Color(h, 0f, 0f, 1f);
                }
            }
            m_mapTexture.SetPixels32(colors);
            m_mapTexture.Apply();
            m_forestMaskTexture.SetPixels32(mask);
            m_forestMaskTexture.Apply();
            m_heightTexture.SetPixels(heights);
            m_heightTexture.Apply();
            SaveMapTextureDataToDisk(world.m_seed, colors, mask);
        }
        m_hasGenerated = true;
    }

    private void SaveMapTextureDataToDisk(int seed, Color32[] colors, Color32[] mask)
    {
        try
        {
            Directory.CreateDirectory(m_saveDirectory);
            File.WriteAllBytes(m_cachedMinimapBiomeTexturePath, Utils.ColorsToCompressedBuffer(colors));
            File.WriteAllBytes(m_cachedMinimapMaskTexturePath, Utils.ColorsToCompressedBuffer(mask));
            var heights = new byte[m_textureSize * m_textureSize * 2];
            Color[] h = m_heightTexture.GetPixels();
            for (int i = 0; i < h.Length; i++) BitConverter.TryWriteBytes(new Span<byte>(heights, i * 2, 2), (Half)h[i].r);
            using (var ms = new MemoryStream())
            {
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, true)) gz.Write(heights, 0, heights.Length);
                File.WriteAllBytes(m_cachedMinimapHeightTexturePath, ms.ToArray());
            }
            var meta = new byte[8];
            BitConverter.TryWriteBytes(new Span<byte>(meta, 0, 4), seed);
            BitConverter.TryWriteBytes(new Span<byte>(meta, 4, 4), 1);
            File.WriteAllBytes(m_cachedMinimapMetaPath, meta);
        }
        catch (IOException)
        {
        }
    }

    private static Color32 GetPixelColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return new Color32(143, 167, 75, 255);
            case Heightmap.Biome.BlackForest: return new Color32(106, 117, 64, 255);
            case Heightmap.Biome.Swamp: return new Color32(163, 115, 94, 255);
            case Heightmap.Biome.Mountain: return new Color32(255, 255, 255, 255);
            case Heightmap.Biome.Plains: return new Color32(246, 222, 145, 255);
            case Heightmap.Biome.Mistlands: return new Color32(51, 51, 51, 255);
            case Heightmap.Biome.AshLands: return new Color32(178, 51, 25, 255);
            case Heightmap.Biome.DeepNorth: return new Color32(204, 229, 255, 255);
            case Heightmap.Biome.Ocean: return new Color32(0, 0, 255, 255);
            default: return new Color32(0, 0, 0, 255);
        }
    }

    // ---------- exploring ----------

    public void Explore(Vector3 p, float radius)
    {
        int r = (int)Mathf.Ceil(radius / m_pixelSize);
        WorldToPixel(p, out int px, out int py);
        for (int y = py - r; y <= py + r; y++)
            for (int x = px - r; x <= px + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && new Vector2(x - px, y - py).magnitude <= r)
                    Explore(x, y);
    }

    private bool Explore(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        m_fogTexture.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
        m_fogDirty = true;
        return true;
    }

    private bool m_fogDirty;

    public void ExploreAll()
    {
        for (int y = 0; y < m_textureSize; y++)
            for (int x = 0; x < m_textureSize; x++)
                Explore(x, y);
    }

    // ---------- coordinates ----------

    private void WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    private void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        int half = m_textureSize / 2;
        mx = (p.x / m_pixelSize + half) / m_textureSize;
        my = (p.z / m_pixelSize + half) / m_textureSize;
    }

    private Vector3 MapPointToWorld(float mx, float my)
    {
        int half = m_textureSize / 2;
        return new Vector3((mx * m_textureSize - half) * m_pixelSize, 0f, (my * m_textureSize - half) * m_pixelSize);
    }

    private Vector2 MapPointToLocalGuiPos(float mx, float my, RawImage img)
    {
        Rect uv = img.uvRect;
        Rect rect = img.rectTransform.rect;
        float fx = uv.width == 0f ? 0f : (mx - uv.xMin) / uv.width;
        float fy = uv.height == 0f ? 0f : (my - uv.yMin) / uv.height;
        return new Vector2(fx * rect.width - rect.width / 2f, fy * rect.height - rect.height / 2f);
    }

    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        RectTransform rt = m_mapImageLarge.rectTransform;
        Vector2 local;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, mousePos, null, out local)) return Vector3.zero;
        Rect rect = rt.rect;
        Rect uv = m_mapImageLarge.uvRect;
        float mx = uv.xMin + (local.x - rect.xMin) / Mathf.Max(1f, rect.width) * uv.width;
        float my = uv.yMin + (local.y - rect.yMin) / Mathf.Max(1f, rect.height) * uv.height;
        return MapPointToWorld(mx, my);
    }

    // ---------- pins ----------

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default(PlatformUserID))
    {
        if ((int)type >= m_visibleIconTypes.Length || type < PinType.Icon0) type = PinType.Icon0;
        var pin = new PinData
        {
            m_type = type,
            m_name = name ?? "",
            m_pos = pos,
            m_icon = GetSprite(type),
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData closest = GetClosestPin(pos, radius);
        if (closest == null) return false;
        RemovePin(closest);
        return true;
    }

    private PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData best = null;
        float bestDist = float.MaxValue;
        foreach (PinData p in m_pins)
        {
            if (!p.m_save) continue;
            float d = Utils.DistanceXZ(pos, p.m_pos);
            if (d < radius && d < bestDist) { best = p; bestDist = d; }
        }
        return best;
    }

    private Sprite GetSprite(PinType type)
    {
        foreach (SpriteData s in m_icons)
            if (s.m_name == type) return s.m_icon;
        return null;
    }

    private void SelectIcon(PinType type)
    {
        m_selectedType = type;
        foreach (Transform b in m_largeRoot.transform.Find("IconPanel"))
        {
            Transform sel = b.Find("Selected");
            if (sel != null) sel.gameObject.SetActive(b.name == type.ToString());
        }
    }

    private float m_leftClickTime = -1f;

    /// <summary>A click on the large map crosses off (or back on) the pin under it; a second click soon after asks for a new pin there.</summary>
    private void OnMapLeftClick(UIInputHandler handler)
    {
        Vector3 pos = ScreenToWorldPoint(ZInput.mousePosition);
        if (Time.time - m_leftClickTime < 0.3f)
        {
            m_leftClickTime = -1f;
            ShowPinNameInput(pos);
            return;
        }
        m_leftClickTime = Time.time;
        PinData pin = GetClosestPin(pos, m_removeRadius * (m_largeZoom * 2f));
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    private void ToggleIconFilter(PinType type)
    {
        m_visibleIconTypes[(int)type] = !m_visibleIconTypes[(int)type];
        m_pinUpdateRequired = true;
    }

    private void ShowPinNameInput(Vector3 pos)
    {
        m_namePin = AddPin(pos, m_selectedType, "", true, false, 0L);
        m_nameInput.text = "";
        m_nameInput.gameObject.SetActive(true);
        m_nameInput.ActivateInputField();
    }

    public void OnPinTextEntered(string t)
    {
        string text = m_nameInput.text;
        if (text.Length > 0 && m_namePin != null)
        {
            text = text.Replace('$', ' ').Replace('<', ' ').Replace('>', ' ');
            m_namePin.m_name = text;
            m_pinUpdateRequired = true;
        }
        m_namePin = null;
        m_nameInput.text = "";
        m_nameInput.gameObject.SetActive(false);
    }

    /// <summary>A map table's data after this player writes to it: the pins it held, and the player's own saved pins it lacked.</summary>
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        List<PinData> pins = oldMapData != null ? ReadSharedPins(oldMapData) : new List<PinData>();
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PinData p in m_pins)
            if (p.m_save && p.m_ownerID == 0L && !pins.Exists(o => o.m_pos == p.m_pos))
                pins.Add(new PinData { m_name = p.m_name, m_pos = p.m_pos, m_type = p.m_type, m_checked = p.m_checked, m_ownerID = me });
        // Only pins are written here, and AddSharedMapData reads only pins back; in Valheim a map
        // table also passes on the explored areas of the map, which this stub neither writes nor
        // merges.
        var pkg = new ZPackage();
        pkg.Write(pins.Count);
        foreach (PinData p in pins)
        {
            pkg.Write(p.m_name);
            pkg.Write(p.m_pos);
            pkg.Write((int)p.m_type);
            pkg.Write(p.m_checked);
            pkg.Write(p.m_ownerID);
        }
        return pkg.GetArray();
    }

    private static List<PinData> ReadSharedPins(byte[] data)
    {
        var pkg = new ZPackage(data);
        var pins = new List<PinData>();
        for (int n = pkg.ReadInt(); n > 0; n--)
            pins.Add(new PinData { m_name = pkg.ReadString(), m_pos = pkg.ReadVector3(), m_type = (PinType)pkg.ReadInt(), m_checked = pkg.ReadBool(), m_ownerID = pkg.ReadLong() });
        return pins;
    }

    /// <summary>Takes a map table's pins that the map lacks, as pins shared by their owners.</summary>
    public void AddSharedMapData(byte[] dataArray)
    {
        foreach (PinData p in ReadSharedPins(dataArray))
            if (!m_pins.Exists(o => o.m_pos == p.m_pos)) AddPin(p.m_pos, p.m_type, p.m_name, true, p.m_checked, p.m_ownerID);
    }

    public void OnToggleSharedMapData()
    {
        m_showSharedMapData = !m_showSharedMapData;
        m_sharedMapDataToggle.SetIsOnWithoutNotify(m_showSharedMapData);
        m_pinUpdateRequired = true;
    }

    private void OnTogglePublicPosition(bool on)
    {
        if (ZNet.instance != null) ZNet.instance.SetPublicReferencePosition(on);
    }

    public void ShowPointOnMap(Vector3 point, string name)
    {
        PinData ping = AddPin(point, PinType.Ping, name, false, false, 0L);
        ping.m_animate = true;
    }

    /// <summary>Lays the pins on the open map: a marker (and a name) for each visible pin, none for the rest.</summary>
    public void UpdatePins()
    {
        bool large = m_mode == MapMode.Large;
        RawImage img = large ? m_mapImageLarge : m_mapImageSmall;
        RectTransform root = large ? m_pinRootLarge : m_pinRootSmall;
        RectTransform nameRoot = large ? m_pinNameRootLarge : m_pinNameRootSmall;
        float size = large ? m_pinSizeLarge : m_pinSizeSmall;
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            foreach (PinData p in m_pins) DestroyPinMarker(p);
        }
        if (m_mode == MapMode.None) return;
        Rect uv = img.uvRect;
        foreach (PinData pin in m_pins)
        {
            WorldToMapPoint(pin.m_pos, out float mx, out float my);
            bool inside = mx >= uv.xMin && mx <= uv.xMax && my >= uv.yMin && my <= uv.yMax;
            bool visible = inside && m_visibleIconTypes[(int)pin.m_type] && (m_showSharedMapData || pin.m_ownerID == 0L);
            if (!visible)
            {
                DestroyPinMarker(pin);
                continue;
            }
            if (pin.m_uiElement == null || pin.m_uiElement.parent != root)
            {
                DestroyPinMarker(pin);
                GameObject go = UnityEngine.Object.Instantiate(m_pinPrefab, root);
                go.SetActive(true);
                pin.m_uiElement = (RectTransform)go.transform;
                pin.m_iconElement = go.GetComponent<Image>();
                pin.m_iconElement.sprite = pin.m_icon;
                pin.m_checkedElement = go.transform.Find("Checked").gameObject;
                float s = pin.m_doubleSize ? size * 2f : size;
                pin.m_uiElement.sizeDelta = new Vector2(s, s);
                if (pin.m_name.Length > 0 && (large || pin.m_type == PinType.Ping))
                {
                    var name = new PinNameData(pin);
                    name.PinNameGameObject = UnityEngine.Object.Instantiate(m_pinNamePrefab, nameRoot);
                    name.PinNameGameObject.SetActive(true);
                    name.PinNameText = name.PinNameGameObject.GetComponentInChildren<TMP_Text>(true);
                    name.PinNameText.text = Localization.instance.Localize(pin.m_name);
                    name.PinNameRectTransform = (RectTransform)name.PinNameGameObject.transform;
                    pin.m_NamePinData = name;
                }
            }
            pin.m_checkedElement.SetActive(pin.m_checked);
            Vector2 at = MapPointToLocalGuiPos(mx, my, img);
            pin.m_uiElement.anchoredPosition = at;
            if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameRectTransform != null)
                pin.m_NamePinData.PinNameRectTransform.anchoredPosition = at + new Vector2(0f, -size);
        }
    }

    private void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) UnityEngine.Object.Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_checkedElement = null;
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null)
            UnityEngine.Object.Destroy(pin.m_NamePinData.PinNameGameObject);
        pin.m_NamePinData = null;
    }
}
