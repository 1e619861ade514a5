// Stands in for Valheim's small GUI components: GuiBar, UITooltip, UIInputHandler, ButtonSfx, ButtonImageColor, ButtonTextColor, UIGroupHandler, KeyHints, UnifiedPopup, LoadingIndicator, TextsDialog.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    /// <summary>
    /// Nothing in this stub reads this, so the bar jumps straight to each new value, unlike
    /// Valheim's GuiBar, which can drain smoothly.
    /// </summary>
    public bool m_smoothDrain;
    public Color m_originalColor = Color.white;
    private float m_width = 100f;
    private float m_value = 1f;
    private float m_maxValue = 1f;

    internal static GuiBar Make(Transform parent, string path)
    {
        GameObject go = GuiKit.Go(parent, path);
        go.AddComponent<Image>();
        GuiBar bar = go.AddComponent<GuiBar>();
        bar.Awake();
        return bar;
    }

    public void Awake()
    {
        if (m_bar == null)
        {
            m_bar = GuiKit.Node(transform, "bar");
            if (m_bar.GetComponent<Image>() == null) m_bar.gameObject.AddComponent<Image>();
        }
        m_width = m_bar.sizeDelta.x > 0f ? m_bar.sizeDelta.x : m_width;
    }

    public void SetWidth(float width)
    {
        m_width = width;
        ((RectTransform)transform).sizeDelta = new Vector2(width, ((RectTransform)transform).sizeDelta.y);
        Apply();
    }

    public void SetValue(float value)
    {
        m_value = value;
        Apply();
    }

    public void SetMaxValue(float max)
    {
        m_maxValue = max;
        Apply();
    }

    public void SetColor(Color color)
    {
        Image img = m_bar.GetComponent<Image>();
        if (img != null) img.color = color;
    }

    private void Apply()
    {
        float f = m_maxValue <= 0f ? 0f : Mathf.Clamp01(m_value / m_maxValue);
        m_bar.sizeDelta = new Vector2(m_width * f, m_bar.sizeDelta.y);
    }
}

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public string m_text = "";
    public string m_topic = "";
    public GameObject m_gamepadFocusObject;

    private static GameObject m_tooltip;
    private static UITooltip m_current;
    private static GameObject s_defaultPrefab;
    private float m_showTimer;

    /// <summary>The tip card the game's cells point at: background, topic and text.</summary>
    internal static GameObject DefaultPrefab()
    {
        if (s_defaultPrefab != null) return s_defaultPrefab;
        GameObject go = GuiKit.Root("InventoryTooltip");
        go.SetActive(false);
        go.AddComponent<Image>();
        // A tip only shows: it never takes the pointer from the element it describes.
        go.AddComponent<CanvasGroup>().blocksRaycasts = false;
        GuiKit.Image(go.transform, "Bkg");
        GuiKit.Text(go.transform, "Topic");
        GuiKit.Text(go.transform, "Text");
        UnityEngine.Object.DontDestroyOnLoad(go);
        s_defaultPrefab = go;
        return go;
    }

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        if (m_current == this && m_tooltip != null) UpdateTextElements();
    }

    /// <summary>The pointer is over this element: the shared tip is made from the prefab and filled.</summary>
    public void OnHoverStart(GameObject go)
    {
        if (m_current != null && m_current != this) HideTooltip();
        m_current = this;
        m_showTimer = 0f;
        if (m_tooltip == null && m_tooltipPrefab != null && (m_text.Length > 0 || m_topic.Length > 0))
        {
            // The tip is placed under the canvas but never moved to m_anchor, m_fixedPosition or
            // the pointer, unlike Valheim's UITooltip, which positions it beside the element it
            // describes.
            m_tooltip = UnityEngine.Object.Instantiate(m_tooltipPrefab, transform.GetComponentInParent<Canvas>() != null ? transform.GetComponentInParent<Canvas>().transform : transform.root);
            m_tooltip.SetActive(true);
            UpdateTextElements();
        }
    }

    public void OnPointerEnter(PointerEventData eventData) => OnHoverStart(eventData != null ? eventData.pointerEnter : gameObject);

    public void OnPointerExit(PointerEventData eventData) => OnHoverEnd(eventData != null ? eventData.pointerEnter : gameObject);

    public void OnHoverEnd(GameObject go)
    {
        if (m_current == this) HideTooltip();
    }

    public void LateUpdate()
    {
        if (m_current == this) m_showTimer += Time.deltaTime;
    }

    public void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }

    private void UpdateTextElements()
    {
        Transform topic = m_tooltip.transform.Find("Topic");
        if (topic != null) topic.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topic);
        Transform text = m_tooltip.transform.Find("Text");
        if (text != null) text.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) UnityEngine.Object.Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}

public class UIInputHandler : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onLeftUp;
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onRightUp;
    public Action<UIInputHandler> m_onMiddleClick;
    public Action<UIInputHandler> m_onPointerEnter;
    public Action<UIInputHandler> m_onPointerExit;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this);
        else m_onMiddleClick?.Invoke(this);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftUp?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightUp?.Invoke(this);
    }

    public void OnPointerEnter(PointerEventData eventData) => m_onPointerEnter?.Invoke(this);

    public void OnPointerExit(PointerEventData eventData) => m_onPointerExit?.Invoke(this);
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
    public GameObject m_selectSfxPrefab;
    internal int m_played;

    public void Start()
    {
        Button b = GetComponent<Button>();
        if (b != null) b.onClick.AddListener(OnClick);
    }

    /// <summary>
    /// Only counts the event and spawns no sound, unlike Valheim's ButtonSfx, which plays
    /// m_sfxPrefab on click and m_selectSfxPrefab on select.
    /// </summary>
    private void OnClick() => m_played++;

    private void OnChange() => m_played++;

    public void OnSelect() => m_played++;
}

public class ButtonImageColor : MonoBehaviour
{
    public Image m_image;
    public Color m_defaultColor = Color.white;
    public Color m_disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    private Button m_button;

    public void Awake()
    {
        m_button = GetComponent<Button>();
        if (m_image == null) m_image = GetComponent<Image>();
        if (m_image != null) m_defaultColor = m_image.color;
    }

    public void Update()
    {
        if (m_image == null || m_button == null) return;
        m_image.color = m_button.IsInteractable() ? m_defaultColor : m_disabledColor;
    }
}

public class ButtonTextColor : MonoBehaviour
{
    public Color m_defaultColor = Color.white;
    public Color m_defaultMeshColor = Color.white;
    public Color m_disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    private Button m_button;
    private TMP_Text m_text;

    public void Awake()
    {
        m_button = GetComponent<Button>();
        m_text = GetComponentInChildren<TMP_Text>(true);
        if (m_text != null) m_defaultColor = m_defaultMeshColor = m_text.color;
    }

    public void Update()
    {
        if (m_text == null || m_button == null) return;
        m_text.color = m_button.IsInteractable() ? m_defaultMeshColor : m_disabledColor;
    }
}

public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_defaultElement;
    public GameObject m_enableWhenActiveAndGamepad;
    public bool m_setDefaultOnKBM;
    public int m_groupPriority;
    private CanvasGroup m_canvasGroup;
    private bool m_active = true;

    public void Awake()
    {
        m_canvasGroup = GetComponent<CanvasGroup>();
        if (m_canvasGroup == null) m_canvasGroup = gameObject.AddComponent<CanvasGroup>();
    }

    public bool IsActive() => m_active;

    public void SetActive(bool active) => m_active = active;

    public void Update()
    {
        if (m_canvasGroup == null) return;
        m_canvasGroup.interactable = m_active;
        if (m_active && m_defaultElement != null && (m_setDefaultOnKBM || ZInput.IsGamepadActive()))
            m_defaultElement.SetActive(true);
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;

    public void Awake()
    {
        instance = this;
        m_buildHints = GuiKit.Go(transform, "BuildHints");
        m_combatHints = GuiKit.Go(transform, "CombatHints");
        m_inventoryHints = GuiKit.Go(transform, "InventoryHints");
        m_inventoryWithContainerHints = GuiKit.Go(transform, "InventoryWithContainerHints");
        foreach (string key in new[] { "Attack", "Block", "Dodge" })
            GuiKit.Text(m_combatHints.transform, key + "/Key", key);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        Player p = Player.m_localPlayer;
        bool inv = InventoryGui.IsVisible();
        bool container = inv && InventoryGui.instance.IsContainerOpen();
        m_inventoryHints.SetActive(inv && !container);
        m_inventoryWithContainerHints.SetActive(container);
        m_buildHints.SetActive(!inv && p != null && p.InPlaceMode());
        m_combatHints.SetActive(!inv && p != null && !p.InPlaceMode());
    }
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private readonly Stack<string> m_popupStack = new Stack<string>();
    public TMP_Text m_headerText;
    public TMP_Text m_bodyText;
    public GameObject m_popupRoot;

    public void Awake()
    {
        instance = this;
        RectTransform popup = GuiKit.Node(transform, "PopupBlockingBackground/Popup");
        m_popupRoot = transform.Find("PopupBlockingBackground").gameObject;
        popup.sizeDelta = new Vector2(720f, 280f);
        GuiKit.Place(GuiKit.Image(popup, "bkg").rectTransform, 0f, 0f, 1f, 1f);
        m_headerText = GuiKit.Text(popup, "HeaderText");
        m_bodyText = GuiKit.Text(popup, "BodyText");
        // Each part has a place of its own: the header across the top, the text under it, the input field below that, the buttons in a row at the foot.
        m_headerText.rectTransform.pivot = new Vector2(0.5f, 1f);
        GuiKit.Place(m_headerText.rectTransform, 0f, 1f, 1f, 1f, new Vector2(20f, -54f), new Vector2(-20f, -14f));
        GuiKit.Place(m_bodyText.rectTransform, 0f, 0f, 1f, 1f, new Vector2(20f, 130f), new Vector2(-20f, -60f));
        string[] buttons = { "ButtonYes", "ButtonNo", "ButtonOk", "ButtonConfirm" };
        for (int i = 0; i < buttons.Length; i++)
        {
            Button b = GuiKit.Button(popup, buttons[i], buttons[i].Substring(6));
            // Every button, Yes and No included, only pops the popup, and no answer goes back to a
            // caller, unlike Valheim's popups, whose buttons run the actions the caller gave.
            b.onClick.AddListener(Pop);
            GuiKit.Place((RectTransform)b.transform, 0.5f, 0f, 0.5f, 0f, new Vector2(-338f + 172f * i, 20f), new Vector2(-178f + 172f * i, 64f));
        }
        GuiKit.Text(popup, "GUIInputField/Text Area/Text");
        GuiKit.Text(popup, "GUIInputField/Text Area/Placeholder");
        GuiKit.Place(GuiKit.Node(popup, "GUIInputField"), 0f, 0f, 1f, 0f, new Vector2(20f, 80f), new Vector2(-20f, 120f));
        m_popupRoot.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Shows a popup with a header and a body; the newest covers the older ones.</summary>
    public static void Push(string header, string body)
    {
        if (instance == null) return;
        instance.m_popupStack.Push(header + "\n" + body);
        instance.m_headerText.text = header;
        instance.m_bodyText.text = body;
        // A popup with a header and a text is a warning: Ok alone closes it.
        foreach (Transform part in instance.m_popupRoot.transform.Find("Popup"))
            if (part.name.StartsWith("Button") || part.name == "GUIInputField") part.gameObject.SetActive(part.name == "ButtonOk");
        instance.m_popupRoot.SetActive(true);
    }

    public static void Pop()
    {
        if (instance == null || instance.m_popupStack.Count == 0) return;
        instance.m_popupStack.Pop();
        if (instance.m_popupStack.Count == 0) { instance.m_popupRoot.SetActive(false); return; }
        string[] top = instance.m_popupStack.Peek().Split('\n');
        instance.m_headerText.text = top[0];
        instance.m_bodyText.text = top.Length > 1 ? top[1] : "";
    }
}

public class LoadingIndicator : MonoBehaviour
{
    public static LoadingIndicator s_instance;
    public Image m_spinner;
    public Image m_progressIndicator;
    public Image m_background;
    public TMP_Text m_text;
    private float m_progress;

    public void Awake()
    {
        s_instance = this;
        m_background = GuiKit.Image(transform, "Background");
        m_spinner = GuiKit.Image(transform, "Spinner");
        m_progressIndicator = GuiKit.Image(transform, "Progress");
        m_text = GuiKit.Text(transform, "Text");
    }

    public void SetProgress(float progress)
    {
        m_progress = Mathf.Clamp01(progress);
        m_progressIndicator.fillAmount = m_progress;
    }
}

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;
        public GameObject m_listElement;
        public GameObject m_selected;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public TMP_Text m_totalSkillText;
    public float m_spacing = 40f;
    public TMP_Text m_textAreaTopic;
    public TMP_Text m_textArea;
    private readonly List<TextInfo> m_texts = new List<TextInfo>();
    private Player m_player;

    public void Awake()
    {
        GuiKit.Image(transform, "blur");
        GuiKit.Image(transform, "darken");
        GuiKit.Button(transform, "Closebutton", "Close");
        Transform frame = GuiKit.Node(transform, "Texts_frame");
        GuiKit.Image(frame, "bkg");
        GuiKit.Text(frame, "topic", "$inventory_texts");
        m_listRoot = GuiKit.Node(frame, "TextList/Viewport/Content");
        GuiKit.Button(frame, "Closebutton", "Close");
        m_textAreaTopic = GuiKit.Text(frame, "TextArea/Topic");
        m_textArea = GuiKit.Text(frame, "TextArea/Text");
        m_elementPrefab = GuiKit.Go(frame, "ElementTemplate");
        GuiKit.Text(m_elementPrefab.transform, "name");
        GuiKit.Image(m_elementPrefab.transform, "selected");
        m_elementPrefab.SetActive(false);
    }

    public void Setup(Player player)
    {
        m_player = player;
        gameObject.SetActive(true);
        FillTextList();
        if (m_texts.Count > 0) ShowText(m_texts[0]);
        else { m_textAreaTopic.text = ""; m_textArea.text = ""; }
    }

    private void FillTextList()
    {
        foreach (TextInfo t in m_texts)
            if (t.m_listElement != null) UnityEngine.Object.Destroy(t.m_listElement);
        m_texts.Clear();
        UpdateTextsList();
        for (int i = 0; i < m_texts.Count; i++)
        {
            TextInfo t = m_texts[i];
            GameObject row = UnityEngine.Object.Instantiate(m_elementPrefab, m_listRoot);
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -i * m_spacing);
            row.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(t.m_topic);
            t.m_listElement = row;
            t.m_selected = row.transform.Find("selected").gameObject;
            t.m_selected.SetActive(false);
        }
        m_listRoot.sizeDelta = new Vector2(m_listRoot.sizeDelta.x, m_texts.Count * m_spacing);
    }

    public void UpdateTextsList()
    {
        m_texts.Clear();
        Player p = m_player != null ? m_player : Player.m_localPlayer;
        if (p == null) return;
        foreach (KeyValuePair<string, string> kv in p.GetKnownTexts())
            m_texts.Add(new TextInfo(Localization.instance.Localize(kv.Key), Localization.instance.Localize(kv.Value)));
        m_texts.Sort((a, b) => string.CompareOrdinal(a.m_topic, b.m_topic));
    }

    private void ShowText(TextInfo text)
    {
        m_textAreaTopic.text = Localization.instance.Localize(text.m_topic);
        m_textArea.text = Localization.instance.Localize(text.m_text);
        foreach (TextInfo t in m_texts)
            if (t.m_selected != null) t.m_selected.SetActive(t == text);
    }

    public void OnClose() => gameObject.SetActive(false);
}
