/*
 * Binds configuration, builds one overlay canvas for everything the theme draws, applies Harmony
 * patches, and then drives a long list of per-frame UI parts until the plugin is destroyed. Awake
 * binds settings and applies every patch class except the Campfire's. Start hooks optional
 * integrations with other mods and, when enabled, the Campfire's patches. Update and LateUpdate
 * tick each part inside Safe, so one failing part cannot stop the others, and OnDestroy undoes the
 * setup. Root owns the canvas, its scaler, the dev badge and the HUD view and rebuilds them on
 * theme changes. ScreenCheck warns once if exclusive fullscreen runs at proportions that differ
 * from the display's.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using PriteVel.Deeds;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Everything the theme draws lives under one overlay canvas (order 50). Static: Harmony patches reference it.
    [BepInPlugin(Guid, "PriteVel", Version)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("aedenthorn.CraftFromContainers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also identifies the Harmony instance, so UnpatchSelf in Teardown removes only the
        /// patches made under this id.
        /// </summary>
        public const string Guid = "elrivia.ui";
        public const string Version = "0.3.0";
        /// <summary>
        /// Set first in Awake and cleared last in Teardown.
        /// </summary>
        internal static Plugin Instance;
        // A dedicated server draws nothing.
        internal static readonly bool Headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        Harmony _harmony;
        Theme _theme;
        /// <summary>
        /// Valid only once Awake has created the theme, which a headless run never does.
        /// </summary>
        internal ThemeData ThemeData => _theme.D;
        bool _dumped;
        /// <summary>
        /// Latches so each panel family is styled once per game instance; they are cleared when
        /// that instance disappears, so a newly created one is styled again.
        /// </summary>
        bool _invStyled;
        bool _buildStyled;

        void Awake()
        {
            // Set before anything else so code called later in Awake can already reach the plugin.
            Instance = this;
            Log.Bind(Logger);
            Dev.CountLoad();
            // The headless branch returns before the Harmony instance exists, so Start does
            // nothing and no patch is applied on a server.
            if (Headless)
            {
                // A server draws nothing but still knows the station list and runs the "Auto" switch for everyone.
                Cfg.Bind(Config);
                Smelters.Bind(Config);
                AreaPickup.Bind(Config);
                CoinWeight.Bind(Config);
                OreScout.Bind(Config);
                Sync.Bind(Config);
                Log.Info($"PriteVel {Version} on a dedicated server: station list for players' Automation tab, Auto stations run while nobody is near");
                return;
            }
            ExtraRows.Bind(Config);
            Cfg.Bind(Config);
            Knots.Bind();
            HotKeys.Bind(Config);
            SpecialRows.BindKeys(Config);
            Windows.MainMenu = Config.Bind("HUD", "TitleScreen", true, "The title screen's character and world panels in Elrivia's style.");
            Campfire.Module.Bind(Config);
            StartMenu.On = Config.Bind("Start Screen", "TitleMenu", true, "The title menu in Elrivia's look: large centred entries, Mods and PriteVel among them, the modded note in a card; off: Valheim's own.");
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
            FindEmptySlotPatch.Pickup = Config.Bind("Inventory", "PickupOrder", FindEmptySlotPatch.Order.UnderHotbar, "Where picked-up items land: UnderHotbar (bag rows first, the hotbar last) or Vanilla.");
            TooltipKeys.On = Config.Bind("Inventory", "TooltipKeys", true, "Key hints (move, use, split, lock, delete) at the bottom of item tooltips.");
            // The theme must exist before Root.Create, which reads theme.D to style the canvas.
            _theme = new Theme(Paths.ConfigPath);
            Fonts.Load(Paths.CachePath);
            Root.Create(_theme);
            // Root.Restyle rebuilds the HUD on every theme change; the lambda below reapplies the
            // panel styles only to game objects that exist at that moment.
            _theme.Changed += Root.Restyle;
            _theme.Changed += d =>
            {
                if (InventoryGui.instance != null) { InventoryStyle.Apply(d); CraftingStyle.Apply(d); }
                if (Hud.instance != null) BuildStyle.Apply(d);
                if (Minimap.instance != null) MapStyle.Apply(d);
                if (Menu.instance != null) MenuStyle.Apply(d);
                StartMenu.Restore();
            };
            // Unsubscribed again in Teardown.
            Deeds.Model.Earned += OnEarned;
            // Created only after every setting is bound, because the patches may read them.
            _harmony = new Harmony(Guid);
            Patch(campfire: false);                           // the Campfire's patches wait for Start
            ExtraRows.Apply();
            StartLogo.Grab();
            Log.Info($"PriteVel {Version} loaded (load #{Dev.Loads} this session{(Dev.Build ? ", dev build" : "")})");
        }

        // Applies the patch classes of this assembly, either the Campfire's or all the others.
        void Patch(bool campfire)
        {
            // Scans every type in this assembly and keeps only those carrying a HarmonyPatch
            // attribute, inherited ones included.
            foreach (var t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                var patched = t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0;
                var isCampfire = t.Namespace == typeof(Campfire.Module).Namespace;
                // A type is applied when its being in the Campfire namespace matches the flag, so
                // a patch class beside Campfire.Module goes in only with Patch(campfire: true);
                // the ServerSync namespace is never patched here.
                if (!patched || isCampfire != campfire || t.Namespace == "ServerSync") continue;
                // Each class is patched on its own, so one failing class disables only its own
                // feature.
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.Error($"patch {t.Name} failed, that feature is off: {e.GetBaseException().Message}"); }
            }
        }

        void Start()
        {
            // _harmony is null when Awake took the headless path, so this also guards every use of
            // it below.
            if (Headless || _harmony == null) return;
            Epic.Started = true;
            Safe("epicloot", () => Epic.Hook(_harmony));
            Safe("quick-stack-store", () => Qss.Hook(_harmony));
            Safe("dead-mods", DeadMods.Start);
            if (Campfire.Module.Standalone)
                Log.Warn("the standalone Campfire plugin is installed: PriteVel's built-in Campfire stays off (remove the standalone one to use the Start Screen switches)");
            else
            {
                // An empty plugin location is passed as null rather than handed to
                // Path.GetDirectoryName.
                Safe("campfire-init", () => Campfire.Module.Init(string.IsNullOrEmpty(Info.Location) ? null : Path.GetDirectoryName(Info.Location)));
                // The Campfire's patches go in only after Init and only when its switch is on.
                if (Campfire.Module.On) Patch(campfire: true);
            }
        }

        void Update()
        {
            // These two run before the headless check, so both a server and a client tick them.
            Safe("server-link", ServerLink.Tick);
            Safe("server-auto", ServerAuto.Tick);
            if (Headless) return;
            _theme?.Tick();
            Safe("hud", Root.Tick);
            // Inventory and crafting panels: styled once they are first shown.
            if (InventoryGui.instance != null && Player.m_localPlayer != null && !_invStyled && InventoryGui.IsVisible())
            {
                _invStyled = true;
                // The latch is set before Apply, so a failing Apply is logged once and not retried
                // every frame.
                try { InventoryStyle.Apply(_theme.D); CraftingStyle.Apply(_theme.D); }
                catch (Exception e) { Log.Error($"inventory restyle failed: {e}"); }
            }
            // The inventory GUI is gone, e.g. after leaving a world; restoring here and clearing
            // the latch lets the next instance be styled.
            if (InventoryGui.instance == null && _invStyled) { _invStyled = false; InventoryStyle.Restore(); CraftingStyle.Restore(); }
            Safe("inventory", InventoryStyle.Tick);
            Safe("crafting", CraftingStyle.Tick);
            if (Hud.instance != null && Player.m_localPlayer != null && !_buildStyled)
            {
                // Unlike the inventory, the build style is applied as soon as the HUD and a local
                // player exist, without waiting for anything to become visible.
                _buildStyled = true;
                Safe("build-apply", () => BuildStyle.Apply(_theme.D));
            }
            if (Hud.instance == null && _buildStyled) { _buildStyled = false; BuildStyle.Restore(); }
            Safe("build", BuildStyle.Tick);
            Safe("place-card", PlaceCard.Tick);
            Safe("chest-marks", ChestAssign.TickWorld);
            Safe("store", StoreWindow.Tick);
            Safe("build-menu", BuildMenu.Tick);
            // The check compares against the current minimap object instead of using a latch, so a
            // recreated minimap is styled again.
            if (Minimap.instance != null && Player.m_localPlayer != null && !MapStyle.AppliedTo(Minimap.instance))
                Safe("map-apply", () => MapStyle.Apply(_theme.D)); // the minimap object is recreated now and then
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
            Safe("nameplates-pvp", EnemyBars.PvpTick);
            Safe("alert-flash", AlertFlash.Tick);
            Safe("target-health", TargetHealth.Tick);
            Safe("map-marks", () => MapMarks.Tick(Minimap.instance));
            Safe("mod-slot-lift", ModSlots.TickStaged);
            Safe("screen-check", ScreenCheck.Tick);
            Safe("qss-hide", Qss.Tick);
            // Both calls share one part, so a throw in Tick skips TickLate for that frame.
            Safe("dead-mods-tick", () => { DeadMods.Tick(); DeadMods.TickLate(); });
            Safe("deprecated-mods", DeprecatedMods.Tick);
            // Open is null while no config page is open, and then nothing is ticked.
            Safe("config-page", () => ConfigPage.Open?.Tick());
            Safe("whats-new", WhatsNew.Tick);
        }

        void LateUpdate()
        {
            if (Headless) return;
            Safe("vanilla-hud", VanillaHud.Tick);
            Safe("minimap", () => VanillaMinimap.Tick(Root.MapHole));
            Safe("layout", InventoryStyle.Layout);
            Safe("notices", Notices.Tick);
            Safe("save-badge", SaveBadge.Tick);
            Safe("chest-peek", ChestPeek.Tick);
            Safe("graves", Graves.Tick);
            Safe("cursor", CursorSkin.Tick);
            Safe("hover-card", HoverCard.Tick);
            Safe("item-tip", ItemTip.Tick);
            Safe("epic-skin", EpicSkin.Tick);
            Safe("azu-hold", AzuHold.Tick);
        }

        static void DevTeardown() { }

        void OnDestroy()
        {
            // Only a client set up the UI, so only a client tears it down.
            if (!Headless) Teardown();
        }

        // Reloads the deeds when the profile changes and refreshes their stats every few seconds.

        string _deedsFor;
        /// <summary>
        /// Starts at 0, so the first call after a profile is loaded refreshes right away.
        /// </summary>
        float _deedsNext;

        /// <summary>
        /// Clearing _deedsFor whenever the player, game or achievements are missing makes returning
        /// to a world reload the deeds even with the same profile. The model loads once per profile
        /// filename, then Refresh runs at most once every 3 seconds of unscaled time, e.g. at 10.0,
        /// 13.0, 16.0.
        /// </summary>
        void TickDeeds()
        {
            if (Player.m_localPlayer == null || Game.instance == null || Achievements.m_instance == null)
            { _deedsFor = null; return; }
            var file = Game.instance.GetPlayerProfile().GetFilename();
            if (file != _deedsFor) { _deedsFor = file; Model.Load(); }
            if (Time.unscaledTime < _deedsNext) return;
            _deedsNext = Time.unscaledTime + 3f;
            Model.Refresh();
        }

        /// <summary>
        /// Shows the banner if the HUD has one, drops the deed from the tracked list and saves the
        /// record.
        /// </summary>
        void OnEarned(Deed d)
        {
            Root.Ach?.Show(d);
            Model.Tracked.Remove(d.A.m_id);
            Model.SaveRecord();
        }

        // Update and LateUpdate bodies: a throw would end the method for every later part this frame,
        // so each part is shielded and its failure reported once.

        readonly System.Collections.Generic.HashSet<string> _reported = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Reports are keyed by part name, so parts sharing a name share one report. After the
        /// first report, later failures of that part are still caught but not logged.
        /// </summary>
        void Safe(string part, Action a)
        {
            try { a(); }
            catch (Exception e) { if (_reported.Add(part)) Log.Error($"{part} failed (reported once): {e}"); }
        }

        // Runs one part of a build; this build does not measure it.
        internal static void Timed(string part, Action a) => a();

        // Undoes what Awake and Start set up, so switching the plugin off leaves the game as it was found.
        void Teardown()
        {
            Safe("epicloot-unhook", Epic.Unhook);
            Safe("azu-hold", AzuHold.Remove);
            Safe("azu-panels", InventoryStyle.AzuRestore);
            Safe("epic-skin-restore", EpicSkin.Restore);
            // Wrapped on their own so a failure here still lets the rest of the teardown run.
            try { ModSlots.Remove(); } catch (Exception e) { Log.Error($"mod slots: {e}"); }
            ExtraRows.Unbind();
            try { ExtraRows.Remove(); } catch (Exception e) { Log.Error($"extra rows: {e}"); }
            try { _harmony?.UnpatchSelf(); } catch (Exception e) { Log.Warn($"unpatch: {e.Message}"); }
            Safe("qss-unload", Qss.Unload);
            Safe("dead-mods-stop", DeadMods.Stop);
            Safe("deprecated-unload", DeprecatedMods.Destroy);
            Safe("sync-unload", Sync.Unload);
            Safe("campfire-unload", Campfire.Module.Unload);
            // Only the Root.Restyle handler is removed before the theme is disposed.
            if (_theme != null) { _theme.Changed -= Root.Restyle; _theme.Dispose(); }
            Deeds.Model.Earned -= OnEarned;
            Notices.Restore();
            DevTeardown();
            SaveBadge.Destroy();
            ChestPeek.Destroy();
            CursorSkin.Restore();
            HoverCard.Destroy();
            ItemTip.Destroy();
            SettingsStyle.Restore();
            VanillaHud.Restore();
            VanillaMinimap.Restore();
            InventoryStyle.Restore(); CraftingStyle.Restore();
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
            PlaceCard.Destroy(); ChestAssign.Destroy(); StoreWindow.Destroy();
            MapStyle.Restore(); MenuStyle.Restore(); Windows.Restore();
            StartMenu.Restore();
            ConfigPage.Open?.Close();
            WhatsNew.Destroy();
            Root.Destroy();
            Fonts.Unload();
            Knots.Unload();
            Kit.Unload();
            Instance = null;
            Log.Info("PriteVel unloaded");
        }
    }

    internal static class Root
    {
        /// <summary>
        /// Null before Create and after Destroy; Restyle returns early while it is null.
        /// </summary>
        internal static Canvas Canvas;
        static CanvasScaler _scaler;
        /// <summary>
        /// The last theme data passed to Restyle, read by Tick to decide whether the badge shows.
        /// </summary>
        static ThemeData _t;

        // The dev badge: a small "PriteVel vX" pill under the centred button row in dev builds.

        static Image _badge;
        /// <summary>
        /// A veto set through Badge(false). Restyle ignores it when it sets the badge active, but
        /// Tick honours it, so the badge hides again on the next tick.
        /// </summary>
        static bool _badgeOff;
        internal static void Badge(bool on) { _badgeOff = !on; if (_badge != null) _badge.gameObject.SetActive(on); }
        static TextMeshProUGUI _badgeText;

        internal static void Create(Theme theme)
        {
            var go = new GameObject("PriteVel", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(go); // survives scene loads
            Canvas = go.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas.sortingOrder = 50;
            _scaler = go.AddComponent<CanvasScaler>();
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            _scaler.referenceResolution = new Vector2(1920, 1080);
            // A match value of 1 scales by height alone, e.g. a 2560x1440 screen gives 1440 / 1080
            // = 1.33.
            _scaler.matchWidthOrHeight = 1f;
            go.AddComponent<GraphicRaycaster>();
            BuildBadge();
            Restyle(theme.D);
        }

        static void BuildBadge()
        {
            _badge = Kit.Panel(Canvas.transform, "DevBadge", Color.black, 10);
            var r = _badge.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            r.anchoredPosition = new Vector2(0, -84); // centred under the Start screen button row
            r.sizeDelta = new Vector2(360, 34);
            _badge.raycastTarget = false;
            _badgeText = Kit.Text(r, "Text", "", Fonts.Mono, 12, Color.white);
            var tr = _badgeText.rectTransform;
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.offsetMax = tr.offsetMin = Vector2.zero;
            _badgeText.alignment = TextAlignmentOptions.Center;
            _badgeText.richText = true;
        }

        internal static void Restyle(ThemeData t)
        {
            _t = t;
            if (Canvas == null) return;
            _scaler.scaleFactor = 1f;
            // Dividing the reference size by the clamped uiScale enlarges the UI, e.g. uiScale
            // 1.25 gives a reference of 1536x864, so a 1080-pixel-high screen scales by 1080 / 864
            // = 1.25; values outside 0.5 to 2 are clamped.
            _scaler.referenceResolution = new Vector2(1920, 1080) / Mathf.Clamp(t.uiScale, 0.5f, 2f);
            _badge.gameObject.SetActive(t.devBadge && Dev.Build);
            _badge.sprite = Kit.Rounded(Mathf.RoundToInt(t.radius));
            _badge.color = Theme.C(t.glass);
            _badgeText.color = Theme.C(t.dim);
            // The accent colour as a hex string for the rich-text colour tag.
            var h = ColorUtility.ToHtmlStringRGB(Theme.C(t.accent));
            // The clock time is fixed when the theme is applied; Tick does not update it.
            _badgeText.text = $"<color=#{h}>●</color>  PriteVel {Plugin.Version} dev  ·  load #{Dev.Loads}  ·  {DateTime.Now:HH:mm:ss}";
            // Every restyle destroys the old HUD view and builds a new one from the new theme.
            _hud?.Destroy();
            _hud = new HudView(Canvas.transform, t);
            TooltipStyle.T = t;
            // The new HUD is added after the badge, so the badge is moved last to draw on top of
            // it.
            _badge.transform.SetAsLastSibling();
        }

        static HudView _hud;

        internal static void Tick()
        {
            _hud?.Tick();
            if (_badge != null && _t != null)
            {
                // The badge shows only in a dev build with the theme's badge switch on and no
                // veto, and hides while the inventory, the menu or the HUD's raid display is up.
                var show = _t.devBadge && Dev.Build && !_badgeOff && !InventoryGui.IsVisible() && !Menu.IsVisible() && !(_hud != null && _hud.RaidShown);
                // SetActive is called only when the state actually changes.
                if (_badge.gameObject.activeSelf != show) _badge.gameObject.SetActive(show);
            }
        }

        // Where the native minimap's content goes, or null.
        internal static RectTransform MapHole => _hud?.MapHole;

        // The earned-deed banner, or null.
        internal static Deeds.AchHud Ach => _hud?.Ach;

        internal static void Destroy()
        {
            _hud?.Destroy(); _hud = null;
            TooltipStyle.Unload();
            if (Canvas != null) UnityEngine.Object.Destroy(Canvas.gameObject);
            // Fields are cleared so Restyle returns early and Tick skips the badge afterwards.
            Canvas = null; _scaler = null; _badge = null; _badgeText = null;
        }
    }

    // Exclusive fullscreen at a resolution whose proportions differ from the screen's leaves the cursor
    // visibly offset from where clicks land. Said once per world, only when the proportions differ.
    internal static class ScreenCheck
    {
        /// <summary>
        /// Never cleared, so once a check has run, later worlds in the same session are not checked
        /// again.
        /// </summary>
        static bool _done;
        static float _at = -1f;

        internal static void Tick()
        {
            if (_done || Player.m_localPlayer == null || MessageHud.instance == null)
            {
                if (Player.m_localPlayer == null) _at = -1f; // back out of the world: a later one checks again
                return;
            }
            // The first frame in a world only schedules the check 5 seconds later; leaving before
            // then resets _at, and the next world schedules it again.
            if (_at < 0f) { _at = Time.unscaledTime + 5f; return; } // after the moment Valheim's own world notices have arrived
            if (Time.unscaledTime < _at) return;
            _done = true;
            var d = Screen.mainWindowDisplayInfo;
            // Compares the rendered size with the size of the display the window is on.
            var msg = Problem(Screen.fullScreenMode, Screen.width, Screen.height, d.width, d.height);
            if (msg == null) return;
            Log.Warn(msg);
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg, 0, null, false, true);
        }

        // Only exclusive fullscreen stretches the picture; every other mode tracks the cursor.
        internal static string Problem(FullScreenMode mode, int w, int h, int dw, int dh)
        {
            // Any mode other than exclusive fullscreen, or any size of zero or less, yields no
            // message.
            if (mode != FullScreenMode.ExclusiveFullScreen || dw <= 0 || dh <= 0 || w <= 0 || h <= 0) return null;
            // 1920x1080 on 2560x1440 gives 1.778 against 1.778, so no message; 1920x1080 on
            // 2560x1080 gives 1.778 against 2.370, a gap of 0.59, so the message is returned.
            if (Mathf.Abs((float)w / h - (float)dw / dh) < 0.01f) return null; // same proportions: nothing to stretch
            return $"The game runs at {w}x{h} on a {dw}x{dh} screen, so clicks can land off the cursor. " +
                   $"Set the resolution to {dw}x{dh} in Settings > Graphics.";
        }
    }
}
