using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Campfire = Elrivia.Campfire;
using PriteVel.Deeds;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

[BepInPlugin(Guid, "PriteVel", Version)]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("aedenthorn.CraftFromContainers", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>Per-frame faults already logged: report once, retry next frame.</summary>
    private readonly HashSet<string> _reported = new();

    public const string Guid = "elrivia.ui";
    public const string Version = "0.5.1";

    /// <summary>A dedicated server has no graphics device and no UI: the plugin runs for its
    /// config sync and the station refresh only.</summary>
    internal static readonly bool Headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
    internal static Plugin Instance;

    private Harmony _harmony;
    private Theme _theme;
    private bool _dumped;
    private bool _invStyled;
    private bool _buildStyled;
    /// <summary>[General] Enabled is off: the game's own interface is up.</summary>
    private bool _off;
    internal const bool Inert = false;

    internal Harmony Harmony => _harmony;
    internal ThemeData ThemeData => _theme.D;

    internal void SetColour(string token, string hex) => _theme.Set(token, hex);
    internal void SetText(string font, float scale) => _theme.SetText(font, scale);
    internal void PreviewColour(string token, string hex) => _theme.Preview(token, hex);
    internal void RevertColours() => _theme.Revert();
    /// <summary>The opacity knobs or the panel Style changed: the drawn theme is derived again and
    /// everything restyles with it (theme.json is not rewritten).</summary>
    internal void RescaleTheme() => _theme?.Rescale();

    /// <summary>Restyles the HUD from the current theme and rebuilds the inventory styling.</summary>
    internal void Rebuild()
    {
        if (_theme != null) Root.Restyle(_theme.D);
        if (_invStyled)
        {
            _invStyled = false; // this frame's apply restyles the open inventory
            InventoryStyle.Restore();
            CraftingStyle.Restore();
        }
        if (LayoutMode.On) Layout.Samples(true);
    }

    /// <summary>A failing part is logged once, not every frame.</summary>
    private void Safe(string part, System.Action a)
    {
        // Keys are shared by every caller. "azu-hold" is used in both LateUpdate and Teardown, so
        // whichever fails first takes the one report. A failing part still runs again next frame,
        // and the parts after it in the same frame still run.
        try { a(); }
        catch (System.Exception e)
        { if (_reported.Add(part)) Log.Error($"{part} failed (reported once): {e}"); }
    }

    /// <summary>Runs a per-frame part.</summary>
    internal static void Timed(string part, System.Action a) => a();

    private void Awake()
    {
        Instance = this;
        Log.Bind(Logger);
        Dev.CountLoad();
        if (Headless)
        {
            // The dedicated process: config binds and the sync; no graphics.
            Cfg.Bind(Config);
            Extras.Bind(Config);
            Smelters.Bind(Config);
            AreaPickup.Bind(Config);
            CoinWeight.Bind(Config);
            OreScout.Bind(Config);
            Sync.Bind(Config);
            Log.Info($"PriteVel {Version} on a dedicated server: station list for players' Automation tab, Auto stations run while nobody is near");
            return;
        }
        Cfg.Detect(Config);
        ExtraRows.Bind(Config);
        Cfg.Bind(Config);
        Extras.Bind(Config);
        Knots.Bind();
        Cfg.Look.SettingChanged += (_, _) =>
        {
            UpdateWizard.Remember();
            if (_theme != null) Root.Restyle(_theme.D);
            if (_invStyled) { _invStyled = false; InventoryStyle.Restore(); CraftingStyle.Restore(); }
        };
        foreach (var e in new[] { Cfg.CharacterView, Extras.ToChestsButton })
            e.SettingChanged += (_, _) => { if (_invStyled) { _invStyled = false; InventoryStyle.Restore(); CraftingStyle.Restore(); } }; // rebuild on toggle
        HotKeys.Bind(Config);
        SpecialRows.BindKeys(Config);

        Windows.MainMenu = Config.Bind("HUD", "TitleScreen", true,
            "The title screen's character and world panels in Elrivia's style.");
        Campfire.Module.Bind(Config);
        StartMenu.On = Config.Bind("Start Screen", "TitleMenu", true,
            "The title menu in Elrivia's look: large centred entries, Mods and PriteVel among them, the modded note in a card; off: Valheim's own.");
        AreaPickup.Bind(Config);
        Smelters.Bind(Config);
        CraftQueue.Bind(Config);
        CoinWeight.Bind(Config);
        OreScout.Bind(Config);
        Sync.Bind(Config);
        EnemyBars.Bind(Config);
        AlertFlash.Bind(Config);
        TargetHealth.Bind(Config);
        DamageNumbers.Bind(Config);
        Timers.Bind(Config);
        WhatsNew.Bind(Config);
        FindEmptySlotPatch.Pickup = Config.Bind("Inventory", "PickupOrder", FindEmptySlotPatch.Order.UnderHotbar,
            "Where picked-up items land: UnderHotbar (bag rows first, the hotbar last) or Vanilla.");
        TooltipKeys.On = Config.Bind("Inventory", "TooltipKeys", true,
            "Key hints (move, use, split, lock, delete) at the bottom of item tooltips.");

        // The theme must exist before Root.Create reads theme.D, and Fonts.Load must run before it
        // because BuildBadge uses Fonts.Mono.
        _theme = new Theme(Paths.ConfigPath);
        Fonts.Load(Paths.CachePath);
        Root.Create(_theme);
        _theme.Changed += _ => RossPortalsSkin.Release(); // the portal window goes back before the new palette goes round
        // Teardown removes only this handler and then disposes the theme.
        _theme.Changed += Root.Restyle;
        _theme.Changed += d =>
        {
            if (InventoryGui.instance != null) { InventoryStyle.Apply(d); CraftingStyle.Apply(d); }
            if (Hud.instance != null) BuildStyle.Apply(d);
            if (Minimap.instance != null) MapStyle.Apply(d);
            if (Menu.instance != null) MenuStyle.Apply(d);
            StartMenu.Restore(); // rebuilds on next tick
        };
        _theme.Changed += _ => DialogStyle.Restore(); // rebuilds fresh on next tick
        _theme.Changed += _ => Look.FireTheme();      // mod styling follows a palette save
        // a new deed: the achievement hud shows it, and it is no longer tracked
        Model.Earned += OnEarned;

        _harmony = new Harmony(Guid);
        // Only the UI half is patched here; the Campfire half waits for Start, after the
        // standalone check and Init.
        Patch(false);
        ExtraRows.Apply();
        StartLogo.Grab();
        if (Dev.Build) DevShot.Init(Paths.CachePath);
        Log.Info($"PriteVel {Version} loaded (load #{Dev.Loads} this session{(Dev.Build ? ", dev build" : "")})");
    }

    /// <summary>Patch classes by namespace: False is the UI, True the Campfire building (so a
    /// config change can repatch just that half).</summary>
    private void Patch(bool campfire)
    {
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            // Only types carrying HarmonyPatch, inherited attributes included, are processed.
            if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
            // Each patch type belongs to exactly one of the two passes, so calling both never
            // patches a class twice.
            if ((type.Namespace == typeof(Campfire.Module).Namespace) != campfire) continue;
            // Types in the ServerSync namespace are skipped in both passes.
            if (type.Namespace == "ServerSync") continue;
            // the one broken patch costs its ability, not the bundle
            try { _harmony.CreateClassProcessor(type).Patch(); }
            catch (System.Exception e) { Log.Error($"patch {type.Name} failed, that feature is off: {e.GetBaseException().Message}"); }
        }
    }

    private void Start()
    {
        // _harmony is still null if Awake failed before it was created; nothing below may run
        // then.
        if (Headless || _harmony == null) return; // no UI on a dedicated server
        Epic.Started = true; // Start runs after every plugin's Awake
        Safe("epicloot", () => Epic.Hook(_harmony));
        Safe("quick-stack-store", () => Qss.Hook(_harmony));
        Safe("pov", () => Pov.Hook(_harmony));
        Safe("jewelcrafting", () => Jewel.JewelSupport.Setup(_harmony));
        Safe("mod-skins", () => ModSkins.Setup(_harmony));
        Safe("ross-portals", () => RossPortalsSkin.Setup(_harmony));
        Safe("dead-mods", DeadMods.Start);
        if (Campfire.Module.Standalone)
            // One Campfire, its own plugin's: the bundled building would double every menu entry.
            Log.Warn("the standalone Campfire plugin is installed: PriteVel's built-in Campfire stays off (remove the standalone one to use the Start Screen switches)");
        else
        {
            // An empty plugin location passes null instead of a directory.
            Safe("campfire-init", () => Campfire.Module.Init(string.IsNullOrEmpty(Info.Location) ? null : System.IO.Path.GetDirectoryName(Info.Location)));
            if (Campfire.Module.On) Patch(true);
        }
    }

    private void Update()
    {
        // These two run on both the dedicated server and clients, so they come before the headless
        // return.
        Safe("server-link", ServerLink.Tick);
        Safe("server-auto", ServerAuto.Tick);
        if (Headless) return;                 // no UI on a dedicated server
        // The key flips Enabled, so the choice is saved; off, only the game's rules run on.
        if (Extras.ToggleKey.Value.IsDown()) Extras.Enabled.Value = !Extras.Enabled.Value;
        if (_off == Extras.Enabled.Value) Switch();
        if (_off) { Safe("smelters", Smelters.Tick); Safe("quick-keys", SpecialRows.TickKeys); Safe("mod-slot-lift", ModSlots.TickStaged); return; }
        _theme?.Tick();
        Safe("update-wizard", UpdateWizard.Tick);
        Safe("layout-mode", LayoutMode.Tick);
        Safe("settings-keys", LayoutOptions.TickKeys);
        Safe("settings-window", LayoutOptions.TickAlone);
        Safe("hud", Root.Tick);

        // The flag is set before Apply, so an Apply that throws is logged once instead of retried
        // every frame. Rebuild and the setting handlers clear it to force a fresh apply.
        if (InventoryGui.instance != null && Player.m_localPlayer != null && !_invStyled && InventoryGui.IsVisible())
        {
            _invStyled = true;
            try { InventoryStyle.Apply(_theme.D); CraftingStyle.Apply(_theme.D); }
            catch (System.Exception e) { Log.Error($"inventory restyle failed: {e}"); }
        }
        // Losing the InventoryGui instance, as on a scene change, restores the styling so the next
        // instance is styled anew.
        if (InventoryGui.instance == null && _invStyled) { _invStyled = false; InventoryStyle.Restore(); CraftingStyle.Restore(); }
        Safe("inventory", InventoryStyle.Tick);
        Safe("crafting", CraftingStyle.Tick);
        Safe("jewel", Jewel.JewelSupport.Tick); // after the crafting window it dresses
        Safe("dialogs", DialogStyle.Tick);
        Safe("pov-windows", PovWindows.Tick);

        // Like the inventory: styled once per Hud instance and restored when it disappears.
        if (Hud.instance != null && Player.m_localPlayer != null && !_buildStyled)
        {
            _buildStyled = true;
            Safe("build-apply", () => BuildStyle.Apply(_theme.D));
        }
        if (Hud.instance == null && _buildStyled) { _buildStyled = false; BuildStyle.Restore(); }
        Safe("build", BuildStyle.Tick);
        Safe("place-card", PlaceCard.Tick);
        Safe("chest-marks", ChestAssign.TickWorld);
        Safe("store", StoreWindow.Tick);
        Safe("build-menu", BuildMenu.Tick);
        // AppliedTo is checked per instance, so a new Minimap or Menu after a scene load is styled
        // again.
        if (Minimap.instance != null && Player.m_localPlayer != null && !MapStyle.AppliedTo(Minimap.instance))
            Safe("map-apply", () => MapStyle.Apply(_theme.D));
        if (Menu.instance != null && !MenuStyle.AppliedTo(Menu.instance))
            Safe("menu-apply", () => MenuStyle.Apply(_theme.D));

        Safe("windows", () => Windows.Tick(_theme.D));
        Safe("text-entry", () => TextEntry.Tick(_theme.D));
        Safe("start-menu", () => StartMenu.Tick(_theme.D));
        Safe("campfire", Campfire.Module.Tick);
        Safe("deeds", TickDeeds);
        Safe("quick-keys", SpecialRows.TickKeys);
        Safe("eq-row", EqRow.Tick);
        Safe("menu", MenuStyle.Tick);
        Safe("settings", SettingsStyle.Tick);
        Safe("map", MapStyle.Tick);
        Safe("players", PlayersPage.Tick);
        Safe("hotkeys", HotKeys.Tick);
        Safe("smelters", Smelters.Tick);
        Safe("craft-queue", CraftQueue.Tick);
        Safe("ore-scout", OreScout.Tick);
        Safe("nameplates", EnemyBars.Tick);
        Safe("nameplates-pvp", EnemyBars.PvpTick); // runs after the world Tick
        Safe("alert-flash", AlertFlash.Tick);
        Safe("target-health", TargetHealth.Tick);
        Safe("map-marks", () => MapMarks.Tick(Minimap.instance));
        Safe("mod-slot-lift", ModSlots.TickStaged);
        Safe("screen-check", ScreenCheck.Tick); // the window-shape fault, named in chat after 5 seconds
        Safe("qss-hide", Qss.Tick);
        Safe("dead-mods-tick", () => { DeadMods.Tick(); DeadMods.TickLate(); });
        Safe("deprecated-mods", DeprecatedMods.Tick);
        Safe("taken-over", TakenOver.Tick); // after the deprecation pass
        Safe("config-page", () => ConfigPage.Open?.Tick()); // the hosted configs window, while open
        Safe("whats-new", WhatsNew.Tick);
        Safe("dev-shot", DevShot.Tick);
    }

    /// <summary>Per-frame work that runs after the game's own updates.</summary>
    private void LateUpdate()
    {
        if (Headless) return;
        if (_off) { Safe("azu-rule", Azu.Later); return; }
        Safe("vanilla-hud", VanillaHud.Tick);
        Safe("minimap", () => VanillaMinimap.Tick(Root.MapHole));
        Safe("layout", InventoryStyle.Layout);
        Safe("dvergr", DvergrAutomation.Tick); // after the inventory layout
        Safe("ink", Ink.Tick);
        Safe("fatewoven-bar", FateWoven.HoldBar);
        Safe("azu-rule", Azu.Later);
        Safe("mod-layout", Look.TickLayout); // the mods' windows
        Safe("notices", Notices.Tick);
        Safe("save-badge", SaveBadge.Tick);
        Safe("chest-peek", ChestPeek.Tick);
        Safe("graves", Graves.Tick);
        Safe("cursor", CursorSkin.Tick);
        Safe("hover-card", HoverCard.Tick);
        Safe("item-tip", ItemTip.Tick);
        Safe("tooltip-pin", () => { TooltipPin.Tick(); TooltipPin.FollowLive(); }); // beside the live card just placed
        Safe("tooltip-top", TooltipLayer.Tick);
        Safe("epic-skin", EpicSkin.Tick);
        Safe("azu-hold", AzuHold.Tick); // last
    }

    private static void DevTeardown()
    {
    }

    private void OnDestroy() { if (!Headless) Teardown(); } // plugin disable, game quit: unhook everything back

    /// <summary>Refreshes the deeds every three seconds while a player is in the world; reloads on a profile change.</summary>
    private string _deedsFor;
    private float _deedsNext;

    private void TickDeeds()
    {
        // Clearing _deedsFor outside a world makes re-entering with the same character load again.
        if (Player.m_localPlayer == null || Game.instance == null || Achievements.m_instance == null)
        { _deedsFor = null; return; }
        string file = Game.instance.GetPlayerProfile().GetFilename();
        // The load happens at once on a profile change; only Refresh is held to the three-second
        // pace.
        if (file != _deedsFor) { _deedsFor = file; Model.Load(); }
        if (Time.unscaledTime < _deedsNext) return;
        // Unscaled time keeps the pace while the game is paused or slowed.
        _deedsNext = Time.unscaledTime + 3f;
        Model.Refresh(false);
    }

    private void OnEarned(Deed d)
    {
        // Shown first, then untracked, then saved, so the saved record no longer tracks the earned
        // deed.
        Root.Ach?.Show(d);
        Model.Tracked.Remove(d.A.m_id);
        Model.SaveRecord();
    }

    private void Teardown()
    {
        // each step on its own: one broken unhook cannot strand the rest
        Safe("epicloot-unhook", Epic.Unhook);
        Safe("azu-hold", AzuHold.Remove);
        Safe("azu-panels", InventoryStyle.AzuRestore);
        Safe("epic-skin-restore", EpicSkin.Restore);
        Safe("jewel-release", Jewel.JewelSupport.Release);
        Safe("dvergr-release", DvergrAutomation.Release);
        Safe("ross-portals-release", RossPortalsSkin.Release);
        Safe("legacy-text", LegacyText.Release); // the labels the skins converted
        try { ModSlots.Remove(); } catch (System.Exception e) { Log.Error($"mod slots: {e}"); }
        ExtraRows.Unbind();            // before ExtraRows.Remove
        try { ExtraRows.Remove(); } catch (System.Exception e) { Log.Error($"extra rows: {e}"); }
        // Unpatching comes after the mod slots and extra rows are removed.
        try { _harmony?.UnpatchAll(_harmony.Id); } catch (System.Exception e) { Log.Warn($"unpatch: {e.Message}"); }
        Safe("qss-unload", Qss.Unload);
        Safe("dead-mods-stop", DeadMods.Stop);
        Safe("deprecated-unload", DeprecatedMods.Destroy);
        Safe("taken-over-unload", TakenOver.Destroy);
        Safe("sync-unload", Sync.Unload);
        Safe("campfire-unload", Campfire.Module.Unload);
        if (_theme != null) { _theme.Changed -= Root.Restyle; _theme.Dispose(); }
        Model.Earned -= OnEarned;
        Restore();
        Unload();
    }

    /// <summary>[General] Enabled: off puts back what Teardown does, short of unpatching and
    /// unloading, and hides the canvas; on applies the interface again as a theme change does.</summary>
    private void Switch()
    {
        _off = !_off;
        Root.Canvas.gameObject.SetActive(!_off);
        if (!_off) { RescaleTheme(); return; }
        _invStyled = _buildStyled = false;
        Root.Hud?.Destroy(); // the game's own bars back
        Safe("azu-panels", InventoryStyle.AzuRestore);
        Safe("epic-skin-restore", EpicSkin.Restore);
        Safe("jewel-release", Jewel.JewelSupport.Release);
        Safe("dvergr-release", DvergrAutomation.Release);
        Safe("ross-portals-release", RossPortalsSkin.Release);
        Safe("legacy-text", LegacyText.Release);
        Safe("qss-unload", Qss.Unload);
        Restore();
    }

    /// <summary>Every restyle of the game's windows put back and every part on the canvas let go.</summary>
    private void Restore()
    {
        Pov.Restore();
        Notices.Restore();
        DevTeardown();
        SaveBadge.Destroy();
        ChestPeek.Destroy();
        DialogStyle.Restore();           // before Root.Destroy
        CursorSkin.Restore();
        HoverCard.Destroy();
        ItemTip.Destroy();
        SettingsStyle.Restore();
        VanillaHud.Restore();
        VanillaMinimap.Restore();
        Ink.Release();
        InventoryStyle.Restore(); // before Root.Destroy
        CraftingStyle.Restore();
        FoodDots.Remove();
        Safe("texts-embed", Pages.CloseEmbedded);
        BuildMenu.Destroy();
        PlayersPage.Close();
        Smelters.Clear();
        OreScout.Clear();
        EnemyBars.Restore();
        DamageNumbers.Clear();
        AlertFlash.Destroy();
        TargetHealth.Destroy();
        BuildStyle.Restore();
        PlaceCard.Destroy();
        ChestAssign.Destroy();
        StoreWindow.Destroy();
        MapStyle.Restore();
        MenuStyle.Restore();
        MenuDefaultButton.Restore();
        Windows.Restore();
        StartMenu.Restore();
        ConfigPage.Open?.Close();
        WhatsNew.Destroy();
    }

    private void Unload()
    {
        // Root.Destroy comes after every part that builds on its canvas has been restored or
        // destroyed.
        Root.Destroy();
        LayoutMode.Unload();
        Layout.Unload();
        Fonts.Unload();
        Knots.Unload();
        Kit.Unload();
        Art.Unload();
        // Instance is cleared last so the steps above can still reach it.
        Instance = null;
        Log.Info("PriteVel unloaded");
    }
}

internal static class Root
{
    internal static Canvas Canvas;
    private static CanvasScaler _scaler;

    private static ThemeData _t;
    /// <summary>Shows or hides the dev badge.</summary>
    internal static void Badge(bool on) { _badgeOff = !on; if (_badge != null) _badge.gameObject.SetActive(on); }

    private static Image _badge;
    private static bool _badgeOff;
    private static TMPro.TextMeshProUGUI _badgeText;
    private static HudView _hud;

    internal static RectTransform MapHole => _hud?.MapHole;
    internal static HudView Hud => _hud;
    internal static Deeds.AchHud Ach => _hud?.Ach;

    internal static void Create(Theme theme)
    {
        var go = new GameObject("PriteVel", typeof(RectTransform));
        // DontDestroyOnLoad keeps the one canvas alive across scene loads, from the title screen
        // into the world.
        Object.DontDestroyOnLoad(go);
        Canvas = go.AddComponent<Canvas>();
        Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A higher sorting order draws this overlay above overlay canvases with a lower one.
        Canvas.sortingOrder = 50;
        _scaler = go.AddComponent<CanvasScaler>();
        _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        _scaler.referenceResolution = new Vector2(1920, 1080);
        Match();
        go.AddComponent<GraphicRaycaster>();
        BuildBadge();
        Restyle(theme.D);
    }

    /// <summary>Match follows the screen's shape: screens narrower than 16:9 fit the width, wider ones the height.
    /// Called every frame: the game's window handling has been seen to rewrite the scaler's match.</summary>
    internal static void Match()
    {
        if (_scaler == null) return;
        // Integer cross-multiplication compares width/height with 16:9 without division. At
        // 1280x1024, 11520 < 16384 gives 0 (fit width); at 3440x1440, 30960 >= 23040 gives 1 (fit
        // height); exactly 16:9 gives 1.
        float want = Screen.width * 9 < Screen.height * 16 ? 0f : 1f;
        // The scaler is written only when the wanted value differs.
        if (_scaler.matchWidthOrHeight != want) _scaler.matchWidthOrHeight = want;
    }

    private static void BuildBadge()
    {
        _badge = Kit.Panel(Canvas.transform, "DevBadge", Color.black, 10);
        var r = _badge.rectTransform;
        var top = new Vector2(0.5f, 1f);
        r.anchorMin = r.anchorMax = top;
        r.pivot = top;
        r.anchoredPosition = new Vector2(0f, -84f); // under the vanilla resource rail
        r.sizeDelta = new Vector2(360f, 34f);
        _badge.raycastTarget = false;
        _badgeText = Kit.Text(r, "Text", "", Fonts.Mono, 12f, Color.white);
        var tr = _badgeText.rectTransform;
        tr.anchorMin = Vector2.zero;
        tr.anchorMax = Vector2.one;
        tr.offsetMin = tr.offsetMax = Vector2.zero;
        _badgeText.alignment = TMPro.TextAlignmentOptions.Center;
        _badgeText.richText = true;
    }

    internal static void Restyle(ThemeData t)
    {
        _t = t;
        if (Canvas == null) return;
        _scaler.scaleFactor = 1f;
        Match();
        // uiScale: the reference resolution divided by this gives the scaler's reference resolution.
        _scaler.referenceResolution = new Vector2(1920, 1080) / Mathf.Clamp(t.uiScale, 0.5f, 2f);
        // This ignores _badgeOff and the page checks; Tick corrects the visibility on the next
        // frame.
        _badge.gameObject.SetActive(t.devBadge && Dev.Build);
        _badge.sprite = Kit.Rounded(Mathf.RoundToInt(t.radius));
        _badge.color = Theme.C(t.glass);
        _badgeText.color = Theme.C(t.dim);
        string accentHex = ColorUtility.ToHtmlStringRGB(Theme.C(t.accent));
        // The clock time is taken when the restyle runs, so the badge shows when the HUD was last
        // rebuilt.
        _badgeText.text = $"<color=#{accentHex}>●</color>  PriteVel {Plugin.Version} dev  ·  load #{Dev.Loads}  ·  {System.DateTime.Now:HH:mm:ss}";
        // Each restyle throws the HUD away and builds a new one, so MapHole, Hud and Ach then
        // return the new objects.
        _hud?.Destroy();
        _hud = new HudView(Canvas.transform, t);
        TooltipStyle.T = t;
        // The HUD created just before this would otherwise draw over the badge.
        _badge.transform.SetAsLastSibling();
    }

    internal static void Tick()
    {
        Match(); // every frame: the game's window handling has been seen to rewrite it
        _hud?.Tick();
        if (_badge != null && _t != null)
        {
            // full-screen pages hide the badge
            bool want = _t.devBadge && Dev.Build && !_badgeOff && !InventoryGui.IsVisible() && !Menu.IsVisible()
                        && (_hud == null || !_hud.RaidShown);
            if (_badge.gameObject.activeSelf != want) _badge.gameObject.SetActive(want);
        }
    }

    internal static void Destroy()
    {
        _hud?.Destroy();
        _hud = null;
        TooltipStyle.Unload();
        if (Canvas != null) Object.Destroy(Canvas.gameObject);
        Canvas = null;
        _scaler = null;
        _badge = null;
        _badgeText = null;
    }
}

/// <summary>How this copy of the plugin was loaded.</summary>
internal static class Entry
{
    /// <summary>True when the plugin's assembly came from memory inside another package (a bundle)
    /// rather than from its own file: it then has no location on disk, and the host that carries it
    /// owns the game window.</summary>
    internal static bool InBundle => string.IsNullOrEmpty(typeof(Plugin).Assembly.Location);
}

/// <summary>Names a fault where a borderless window's shape differs from the monitor's, so clicks land
/// away from the cursor, and moves a window whose clicks land outside the screen to the next monitor.</summary>
internal static class ScreenCheck
{
    private static float _at = -1f;
    private static bool _done;

    /// <summary>The message for a borderless window whose shape is not the monitor's. Null when the screen is fine.</summary>
    internal static string Problem(FullScreenMode mode, int w, int h, int dw, int dh)
    {
        // Only borderless windows are checked, and any zero or negative size returns null before
        // the divisions below.
        if (mode != FullScreenMode.FullScreenWindow || dw <= 0 || dh <= 0 || w <= 0 || h <= 0) return null;
        // Only the shape is compared, not the size. 1920x1080 on 2560x1440 is 1.778 against 1.778
        // and passes; 1920x1080 on 2560x1080 is 1.778 against 2.370 and is named.
        if (Mathf.Abs((float)w / h - (float)dw / dh) < 0.01f) return null;
        return $"The game runs at {w}x{h} on a {dw}x{dh} screen, so clicks can land off the cursor. Set the resolution to {dw}x{dh} in Settings > Graphics.";
    }

    private static float _movedAt = -10f;
    private static readonly List<DisplayInfo> _displays = new();

    private static void Moved()
    {
        // Linux only, at most three moves: a click outside the screen means the window sits on another monitor.
        if (Entry.InBundle || Application.platform != RuntimePlatform.LinuxPlayer || _moves >= 3) return;
        if (!Input.GetMouseButtonDown(0) || !Application.isFocused || Time.unscaledTime - _movedAt < 5f
            || !Outside(Input.mousePosition, Screen.width, Screen.height)) return;
        _movedAt = Time.unscaledTime;
        Screen.GetDisplayLayout(_displays);
        // _movedAt is already set, so even with one display the next attempt waits five seconds.
        if (_displays.Count < 2) return;
        var now = Screen.mainWindowDisplayInfo;
        int i = _displays.FindIndex(d => d.name == now.name);
        // When the current display's name is not in the list, FindIndex gives -1 and this picks
        // display 0.
        var next = _displays[(i + 1) % _displays.Count];
        Log.Warn($"a click at {Input.mousePosition} outside the {Screen.width}x{Screen.height} screen: the window was moved to another monitor; placing it on {next.name}");
        _moves++;
        Screen.MoveMainWindowTo(ref next, Vector2Int.zero);
    }

    private static int _moves;

    /// <summary>A click at a position outside the game's own screen: the window is not where the game thinks it is.</summary>
    internal static bool Outside(Vector2 p, int w, int h) => p.x < -2 || p.y < -2 || p.x > w + 2 || p.y > h + 2;

    /// <summary>Names the fault in chat five seconds into the session, once per session.</summary>
    internal static void Tick()
    {
        Moved();
        // _done is never cleared, so the chat message is shown at most once per process; a new
        // session only re-arms the timer.
        if (_done || Player.m_localPlayer == null || MessageHud.instance == null)
        { if (Player.m_localPlayer == null) _at = -1f; return; } // a new session, a new arming
        // The first frame with a player and a MessageHud starts the five-second wait.
        if (_at < 0f) { _at = Time.unscaledTime + 5f; return; }
        if (Time.unscaledTime < _at) return;
        // _done is set before the result is known, so a screen that passes is not checked again
        // either.
        _done = true;
        var d = Screen.mainWindowDisplayInfo;
        string msg = Problem(Screen.fullScreenMode, Screen.width, Screen.height, d.width, d.height);
        if (msg == null) return;
        Log.Warn(msg);
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg, 0, null, false, true);
    }
}
