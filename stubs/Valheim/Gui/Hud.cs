// Stands in for Valheim's Hud: the in-game overlay (health, stamina, eitr, hover text, status effects, build and piece selection, ship, loading screen).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Awake builds the whole overlay in code under a "hudroot" node and registers the static instance,
/// which OnDestroy clears only if it still points here. Update then runs once per frame. Ctrl+F3
/// toggles the user-hidden flag. The root shows only while a local player exists and the flag is
/// off, and the loading overlay and save or connection icons update even with no player. Once a
/// player exists, the bars, hover text, build panel, status-effect rows and event bar are refreshed
/// from the player and the event system. The piece-selection timer grows each frame and must pass
/// 0.2 seconds before the build-menu button toggles the window again.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public TMP_Text m_hoverName;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_healthPanel;
    public GuiBar m_healthBarFast;
    public GuiBar m_healthBarSlow;
    public TMP_Text m_healthText;
    public RectTransform m_staminaBar2Root;
    public GuiBar m_staminaBar2Fast;
    public GuiBar m_staminaBar2Slow;
    public RectTransform m_eitrBarRoot;
    public GuiBar m_eitrBarFast;
    public GuiBar m_adrenalineBarFast;
    public RectTransform m_gpRoot;
    public GameObject m_eventBar;
    public TMP_Text m_eventName;
    public GameObject m_mountPanel;
    public GuiBar m_staggerProgress;
    public GuiBar m_actionProgress;
    public GameObject m_actionBarRoot;
    public RectTransform m_pieceHealthRoot;
    public GameObject m_shipHudRoot;
    public GameObject m_shipControlsRoot;
    public GameObject m_saveIcon;
    public Image m_saveIconImage;
    public GameObject m_badConnectionIcon;
    public GameObject m_buildHud;
    public BuildUi m_buildUi;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_pieceIconPrefab;
    public TMP_Text m_buildSelection;
    public Image m_buildIcon;
    public CanvasGroup m_loadingScreen;
    public Image m_loadingImage;
    public GameObject m_loadingProgress;
    public GameObject m_teleportingProgress;
    public GameObject m_sleepingProgress;
    public GameObject m_crosshair;
    public GameObject m_statusEffectTemplate;

    private static bool m_userHidden;
    private float m_saveIconTimer = 1f;
    private bool m_pieceSelectionVisible;
    private float m_hidePieceSelectionTimer = 10f;
    private readonly List<RectTransform> m_statusEffects = new List<RectTransform>();

    public void Awake()
    {
        instance = this;
        Transform t = transform;
        m_rootObject = GuiKit.Go(t, "hudroot");
        Transform root = m_rootObject.transform;
        m_crosshair = GuiKit.Go(root, "crosshair");
        m_crosshair.AddComponent<Image>();
        m_hoverName = GuiKit.Text(root, "crosshair/HoverName");
        m_statusEffectListRoot = GuiKit.Node(root, "StatusEffects");
        m_statusEffectTemplate = GuiKit.Go(m_statusEffectListRoot, "SEField");
        GuiKit.Image(m_statusEffectTemplate.transform, "Icon");
        GuiKit.Text(m_statusEffectTemplate.transform, "Name");
        GuiKit.Text(m_statusEffectTemplate.transform, "TimeText");
        m_statusEffectTemplate.SetActive(false);

        m_healthPanel = GuiKit.Node(root, "BottomLeft/HealthPanel");
        m_healthBarFast = GuiBar.Make(m_healthPanel, "Health/health_fast");
        m_healthBarSlow = GuiBar.Make(m_healthPanel, "Health/health_slow");
        m_healthText = GuiKit.Text(m_healthPanel, "Health/HealthText");
        GuiKit.Image(m_healthPanel, "Health/bkg");
        m_staminaBar2Root = GuiKit.Node(root, "staminapanel");
        m_staminaBar2Fast = GuiBar.Make(m_staminaBar2Root, "Stamina/stamina_fast");
        m_staminaBar2Slow = GuiBar.Make(m_staminaBar2Root, "Stamina/stamina_slow");
        RectTransform adrenaline = GuiKit.Node(root, "adrenalinepanel");
        m_adrenalineBarFast = GuiBar.Make(adrenaline, "Stamina/adrenaline_fast");
        GuiKit.Text(adrenaline, "Stamina/adrenalineText");
        m_eitrBarRoot = GuiKit.Node(root, "eitrpanel");
        m_eitrBarFast = GuiBar.Make(m_eitrBarRoot, "Eitr/eitr_fast");
        m_gpRoot = GuiKit.Node(root, "GuardianPower");
        GuiKit.Image(m_gpRoot, "Icon");
        GuiKit.Text(m_gpRoot, "Name");
        GuiKit.Text(m_gpRoot, "TimeText");

        m_eventBar = GuiKit.Go(root, "EventBar");
        m_eventName = GuiKit.Text(m_eventBar.transform, "EventName");
        m_eventBar.SetActive(false);
        m_mountPanel = GuiKit.Go(root, "MountPanel");
        GuiBar.Make(m_mountPanel.transform, "Health");
        GuiBar.Make(m_mountPanel.transform, "Stamina");
        m_mountPanel.SetActive(false);
        m_staggerProgress = GuiBar.Make(root, "StaggerBar");
        m_staggerProgress.gameObject.SetActive(false);
        m_actionBarRoot = GuiKit.Go(root, "ActionBar");
        m_actionProgress = GuiBar.Make(m_actionBarRoot.transform, "ActionProgress");
        GuiKit.Text(m_actionBarRoot.transform, "ActionName");
        m_actionBarRoot.SetActive(false);
        m_pieceHealthRoot = GuiKit.Node(root, "PieceHealth");
        GuiBar.Make(m_pieceHealthRoot, "bar");
        m_pieceHealthRoot.gameObject.SetActive(false);
        m_shipHudRoot = GuiKit.Go(root, "ShipHud");
        m_shipControlsRoot = GuiKit.Go(m_shipHudRoot.transform, "Controls");
        m_shipHudRoot.SetActive(false);
        m_saveIcon = GuiKit.Go(root, "SaveIcon");
        m_saveIconImage = m_saveIcon.AddComponent<Image>();
        m_saveIcon.SetActive(false);
        m_badConnectionIcon = GuiKit.Go(root, "BadConnectionIcon");
        m_badConnectionIcon.AddComponent<Image>();
        m_badConnectionIcon.SetActive(false);

        m_buildHud = GuiKit.Go(root, "BuildHud");
        Transform info = GuiKit.Node(m_buildHud.transform, "SelectedInfo");
        m_buildSelection = GuiKit.Text(info, "selected_piece");
        m_buildIcon = GuiKit.Image(info, "piece_icon");
        m_buildHud.SetActive(false);
        m_buildUi = GuiKit.Add<BuildUi>(root, "BuildUi");
        m_pieceSelectionWindow = m_buildUi.m_selectionWindow;
        m_pieceIconPrefab = m_buildUi.m_pieceButtonPrefab;

        GameObject loading = GuiKit.Go(t, "LoadingBlack");
        m_loadingScreen = loading.AddComponent<CanvasGroup>();
        m_loadingImage = GuiKit.Image(loading.transform, "Bkg");
        // The game's own loading picture.
        var picture = new Texture2D(4, 4) { name = "loading_screen" };
        m_loadingImage.sprite = Sprite.Create(picture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        m_loadingProgress = GuiKit.Go(loading.transform, "Loading");
        m_teleportingProgress = GuiKit.Go(loading.transform, "Teleporting");
        m_sleepingProgress = GuiKit.Go(loading.transform, "Sleeping");
        m_loadingScreen.alpha = 1f;
        GuiKit.Go(root, "KeyHints").AddComponent<KeyHints>();
        GuiKit.Go(root, "HotKeyBar").AddComponent<HotkeyBar>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsUserHidden() => m_userHidden;

    internal static void ResetUserHidden() => m_userHidden = false;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildHud.activeSelf && instance.m_pieceSelectionWindow.activeSelf;

    public static void HidePieceSelection()
    {
        if (instance == null) return;
        instance.m_buildUi.Hide();
        instance.m_pieceSelectionVisible = false;
        instance.m_hidePieceSelectionTimer = 0f;
    }

    public void TogglePieceSelection()
    {
        m_hidePieceSelectionTimer = 0f;
        bool show = !m_buildUi.IsVisible();
        if (show) m_buildUi.Show();
        else m_buildUi.Hide();
        m_pieceSelectionVisible = show;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        Player player = Player.m_localPlayer;
        if (ZInput.GetKeyDown(KeyCode.F3) && ZInput.GetKey(KeyCode.LeftControl))
        {
            m_userHidden = !m_userHidden;
        }
        m_rootObject.SetActive(player != null && !m_userHidden);
        UpdateBlackScreen(player, dt);
        UpdateSaveIcons(dt);
        if (player == null) return;
        m_hidePieceSelectionTimer += dt;
        UpdateHealth(player);
        UpdateStamina(player);
        UpdateEitr(player);
        UpdateCrosshair(player);
        UpdateBuild(player);
        UpdateStatusEffects(player);
        UpdateEvent();
    }

    /// <summary>The loading screen: black until the local player stands in a loaded area, then fading out.</summary>
    public void UpdateBlackScreen(Player player, float dt)
    {
        bool loading = player == null || player.IsDead() || player.IsTeleporting() || Game.instance == null || Game.instance.IsShuttingDown() || player.IsSleeping();
        if (loading)
        {
            m_loadingScreen.gameObject.SetActive(true);
            m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 1f, dt / 0.5f);
            m_loadingProgress.SetActive(player == null);
            m_teleportingProgress.SetActive(player != null && player.IsTeleporting());
            m_sleepingProgress.SetActive(player != null && player.IsSleeping());
        }
        else
        {
            m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 0f, dt / 1f);
            if (m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
        }
    }

    /// <summary>The save icon while the world is written and a second after; the bad-connection icon while the server answers slowly.</summary>
    private void UpdateSaveIcons(float dt)
    {
        m_saveIconTimer = ZNet.instance != null && ZNet.instance.IsSaving() ? 0f : m_saveIconTimer + dt;
        m_saveIcon.SetActive(m_saveIconTimer < 1f);
        m_badConnectionIcon.SetActive(ZNet.instance != null && ZNet.instance.HasBadConnection());
    }

    private void UpdateHealth(Player player)
    {
        float max = player.GetMaxHealth();
        m_healthBarFast.SetMaxValue(max);
        m_healthBarFast.SetValue(player.GetHealth());
        m_healthBarSlow.SetMaxValue(max);
        m_healthBarSlow.SetValue(player.GetHealth());
        m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
    }

    private void UpdateStamina(Player player)
    {
        m_staminaBar2Fast.SetMaxValue(player.GetMaxStamina());
        m_staminaBar2Fast.SetValue(player.GetStamina());
        m_staminaBar2Slow.SetMaxValue(player.GetMaxStamina());
        m_staminaBar2Slow.SetValue(player.GetStamina());
        m_adrenalineBarFast.SetMaxValue(player.GetMaxAdrenaline());
        m_adrenalineBarFast.SetValue(player.GetAdrenaline());
    }

    private void UpdateEitr(Player player)
    {
        bool any = player.GetMaxEitr() > 0f;
        m_eitrBarRoot.gameObject.SetActive(any);
        if (!any) return;
        m_eitrBarFast.SetMaxValue(player.GetMaxEitr());
        m_eitrBarFast.SetValue(player.GetEitr());
    }

    private void UpdateCrosshair(Player player)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable h = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        if (h != null && !InventoryGui.IsVisible())
        {
            m_hoverName.text = Localization.instance.Localize(h.GetHoverText());
            m_hoverName.gameObject.SetActive(true);
        }
        else
        {
            m_hoverName.text = "";
            m_hoverName.gameObject.SetActive(false);
        }
    }

    private void UpdateBuild(Player player)
    {
        bool placing = player.InPlaceMode();
        m_buildHud.SetActive(placing);
        if (!placing)
        {
            m_buildUi.Hide();
            m_pieceSelectionVisible = false;
            return;
        }
        Piece piece = player.GetSelectedPiece();
        m_buildSelection.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
        m_buildIcon.sprite = piece != null ? piece.m_icon : null;
        m_buildIcon.enabled = piece != null;
        if (ZInput.GetButtonDown("BuildMenu") && !InventoryGui.IsVisible() && !Menu.IsVisible() && m_hidePieceSelectionTimer > 0.2f)
            TogglePieceSelection();
        if (m_pieceSelectionWindow.activeSelf && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))
            HidePieceSelection();
    }

    private void UpdateStatusEffects(Player player)
    {
        List<StatusEffect> effects = new List<StatusEffect>();
        player.GetSEMan().GetHUDStatusEffects(effects);
        while (m_statusEffects.Count < effects.Count)
        {
            GameObject go = Object.Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            go.SetActive(true);
            m_statusEffects.Add((RectTransform)go.transform);
        }
        while (m_statusEffects.Count > effects.Count)
        {
            Object.Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        for (int i = 0; i < effects.Count; i++)
        {
            StatusEffect se = effects[i];
            RectTransform rt = m_statusEffects[i];
            rt.anchoredPosition = new Vector2(-4f - i * 64f, 0f);
            rt.Find("Icon").GetComponent<Image>().sprite = se.m_icon;
            rt.Find("Name").GetComponent<TMP_Text>().text = Localization.instance.Localize(se.m_name);
            rt.Find("TimeText").GetComponent<TMP_Text>().text = se.GetIconText();
        }
    }

    private void UpdateEvent()
    {
        RandEventSystem events = RandEventSystem.instance;
        RandomEvent ev = events != null ? events.GetActiveEvent() : null;
        m_eventBar.SetActive(ev != null);
        if (ev != null) m_eventName.text = Localization.instance.Localize(ev.GetHudText());
    }
}
