/*
 * Declares the mod's BepInEx settings as static entries and binds them all from one ConfigFile.
 * Bind first calls Detect, which reads the config file on disk once and records whether it already
 * holds entries but no Look entry; that result picks Look's default. The other entries get fixed
 * defaults, some with ranges or lists of allowed values. MinimalSlots and Compact derive the slot
 * look from Look, or from LayoutStore's stored style once a local player exists. UtilityTogether
 * re-runs ModSlots.Sync and Azu.UtilityRule whenever its value changes.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PriteVel
{
    internal static class Cfg
    {
        /// <summary>
        /// Values for GraveReequipWhat. BepInEx stores enum settings by member name, so renaming a
        /// member makes a saved value unreadable, while reordering does not.
        /// </summary>
        internal enum Regear { Everything, ArmourOnly, ArmourAndWeapons }
        internal enum Clock { Off, H24, H12 }
        /// <summary>
        /// Field names do not always match the stored key names (Hints is "KeyHints", SlotBackdrops
        /// is "ActionBarPanels", Tracker is "AchievementTracker"). The stored key is what Bind
        /// passes, so renaming a key in Bind drops the user's saved value and starts from the
        /// default.
        /// </summary>
        internal static ConfigEntry<bool> SlotRows, PowerPanel, GearCollapsed, BarsCollapsed,
            Hints, FoodAsBuffs, BuffFrames, MinimapPanel, CompassMinimal, SlotBackdrops, Tracker, TrackerCollapsed,
            Banners, CompassPins, CharacterView, CharacterWindow, InstantEquip, SkillBanner, PickupFloat, Messages,
            ConfirmDelete, CharacterIdle, CraftFromChests, BuildFromChests, ElriviaCursor,
            Knotwork, CompUndiscovered, CompDevInfo,
            GraveReequip, GraveCompass, GraveTouch, UtilityTogether;
        internal static ConfigEntry<Regear> GraveReequipWhat;
        /// <summary>
        /// The ranges and lists given in Bind keep these within bounds. For example, a PinRange of
        /// 2500 in the file is held to 2000, and a StackRange of 1 is held to 3.
        /// </summary>
        internal static ConfigEntry<int> PinRange, StackRange, CursorSize, MapPinSize, MapNameSize, MapZoomIn;
        internal static ConfigEntry<bool> CompassNames, HideOverlapNames;
        internal enum Unlock { Grouped, Every, Off }
        internal static ConfigEntry<Unlock> UnlockNotices;
        internal static ConfigEntry<Clock> RealClock;
        internal enum LookKind { Classic, Minimal }
        internal static ConfigEntry<LookKind> Look;
        internal const bool Minimal = true, Split = true;
        /// <summary>
        /// Attached as the tag of Look's ConfigDescription, the only entry here that carries it.
        /// </summary>
        internal const string Hidden = "elrivia.hidden";
        /// <summary>
        /// Is false while Look is unbound, so it can be read before Bind runs.
        /// </summary>
        internal static bool MinimalSlots => Look != null && Look.Value == LookKind.Minimal;
        /// <summary>
        /// Unity's object-to-bool check is false while no local player exists, for example in the
        /// main menu, so Look decides there. In a game, any stored layout style other than 1 counts
        /// as compact.
        /// </summary>
        internal static bool Compact => Player.m_localPlayer ? LayoutStore.Data.style != 1 : MinimalSlots;
        /// <summary>
        /// Set only by Detect. It is true when an existing config file has at least one entry line
        /// but no Look entry.
        /// </summary>
        internal static bool Updated { get; private set; }
        private static bool _detected;
        // The config file as the previous version left it, so configs live on as-is; only the new entries arrive.
        internal static void Detect(ConfigFile c)
        {
            // The flag is set before any file access, so a missing file or a second Bind does not
            // re-read the file. A later read would also find the Look line that binding adds.
            if (_detected) return;
            _detected = true;
            // With no file, Updated stays false and Look defaults to Minimal.
            if (!System.IO.File.Exists(c.ConfigFilePath)) return;
            string[] lines = System.IO.File.ReadAllLines(c.ConfigFilePath);
            // Matches an entry line such as "ElriviaCursor = true". Section headers like "[HUD]"
            // and lines starting with "#" do not match, so a file holding only those leaves
            // Updated false.
            string rx = "^" + @"\w+ = ";
            // For example, a file with "KeyHints = true" and no "Look = " line gives true, so Look
            // defaults to Classic. A file that already has "Look = Minimal" gives false, but then
            // the stored value is used and the default does not matter.
            Updated = System.Linq.Enumerable.Any(lines, (l) => System.Text.RegularExpressions.Regex.IsMatch(l, rx))
                      && !System.Linq.Enumerable.Any(lines, (l) => l.StartsWith("Look = "));
        }
        /// <summary>
        /// Creates every entry in a fixed order, grouped under the sections General, HUD, Panels,
        /// Grave, Compendium, Compass, Map and Inventory. Entries already in the file keep their
        /// stored values, and new ones take the defaults given here.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Detect must read the file before the first Bind below. Binding a new entry can save
            // the file with that entry in it, which would hide whether Look was there before.
            Detect(c);
            // Existing configs without a Look entry default to Classic; fresh installs default to
            // Minimal.
            Look = c.Bind("General", "Look", Updated ? LookKind.Classic : LookKind.Minimal,
                new ConfigDescription("Bookkeeping: which slot rows and slot keys the current character started with (each character keeps its own). The look itself is now a preset in Layout mode's options.", null, Hidden));
            ElriviaCursor = c.Bind("HUD", "ElriviaCursor", true, "The Elrivia mouse cursor instead of the system one.");
            // Only the four listed sizes are accepted; other values are not taken as given.
            CursorSize = c.Bind("HUD", "CursorSize", 96,
                new ConfigDescription("Cursor size in pixels.", new AcceptableValueList<int>(32, 48, 64, 96)));
            FoodAsBuffs = c.Bind("HUD", "FoodTimersAsBuffs", true,
                "Eaten food's time left with the buffs by the minimap; off: in a row of its own above the health bar.");
            BuffFrames = c.Bind("HUD", "BuffFrames", false,
                "A framed panel behind each buff and food timer; off (the default): Valheim's plain icons.");
            MinimapPanel = c.Bind("HUD", "MinimapPanel", false,
                "The glass panel behind the minimap and its lines; off (the default): the map and its text stand on their own.");
            CompassMinimal = c.Bind("HUD", "CompassMinimal", true,
                "The Minimal look's compass: one faint line and the letters, no band or ticks (the default); off: the full band with ticks.");
            PowerPanel = c.Bind("HUD", "PowerPanel", false,
                "The round glass panel behind the guardian power's icon; off (the default): the icon alone.");
            Hints = c.Bind("HUD", "KeyHints", true,
                "The key hints across the UI: the HUD corners, the inventory and chest key bars, the build menu's and the map's foot rows.");
            SlotBackdrops = c.Bind("HUD", "ActionBarPanels", false,
                "The glass panel behind the 1-8 bar, the tools bar and the food and meads bar; off (the default): the slots stand on their own.");
            Tracker = c.Bind("HUD", "AchievementTracker", true, "Tracked achievements in the top left corner.");
            TrackerCollapsed = c.Bind("HUD", "TrackerCollapsed", false,
                "The tracker shows only its header (U or a click on the header).");
            Banners = c.Bind("HUD", "AchievementBanners", true, "The banner under the compass when you earn an achievement.");
            SkillBanner = c.Bind("HUD", "SkillBanner", true,
                "Skill level-ups as a banner in the middle of the screen, and new recipes / materials as Elrivia cards, instead of Valheim's pop-ups.");
            Messages = c.Bind("HUD", "Messages", true, "Valheim's top-left and centre messages in Elrivia's style.");
            PickupFloat = c.Bind("HUD", "PickupFloat", true, "Picked-up items float up softly from your character as '+1' with their icon, instead of Valheim's top-left line.");
            Knotwork = c.Bind("Panels", "Knotwork", true,
                "Celtic knot ornaments on Elrivia's windows: the corners, section dividers and dialog titles; off: plain panels");
            GraveReequip = c.Bind("Grave", "ReequipGear", true,
                "Picking up your grave puts the gear you wore back on, as it was when you died; off: it goes back to the bag, as in Valheim.");
            GraveReequipWhat = c.Bind("Grave", "ReequipWhat", Regear.Everything,
                "What ReequipGear puts back on: Everything, ArmourOnly (armour, cape, belt, trinket) or ArmourAndWeapons (and your weapons, shield, tools).");
            GraveCompass = c.Bind("Grave", "CompassMarker", true,
                "Your grave on the compass with its distance, at any range and even with compass pins off, until you pick it up.");
            GraveTouch = c.Bind("Grave", "PickupOnTouch", false,
                "Walking into your own grave takes everything at once, without the use key.");
            CompUndiscovered = c.Bind("Compendium", "ShowUndiscovered", false,
                "List things you haven't found yet by name (greyed, 'not found yet'); off: they read 'Not yet discovered'.");
            CompDevInfo = c.Bind("Compendium", "DeveloperInfo", false,
                "A box at the end of each compendium page with its ids: prefab, name token, prefab hash, icon sprite and texture, source; click a value to copy it.");
            CompassPins = c.Bind("Compass", "ShowPins", true, "Map pins near you on the compass, with their distance.");
            MapPinSize = c.Bind("Map", "PinScale", 100,
                new ConfigDescription("Pin size on the world map, in percent.", new AcceptableValueRange<int>(40, 150)));
            // The range starts at 0, unlike PinScale's 40, because 0 is the value that hides
            // names.
            MapNameSize = c.Bind("Map", "NameScale", 100,
                new ConfigDescription("Pin name size on the world map, in percent (0 hides names).", new AcceptableValueRange<int>(0, 150)));
            // Held to 1 through 4, where 1 means no change from the game's own limit.
            MapZoomIn = c.Bind("Map", "ZoomIn", 1,
                new ConfigDescription("How much closer the world map zooms in than Valheim allows (1 = vanilla).", new AcceptableValueRange<int>(1, 4)));
            HideOverlapNames = c.Bind("Map", "HideOverlapNames", true,
                "Where two pin names on the world map overlap, only the first shows (yours before shared ones).");
            CompassNames = c.Bind("Compass", "ShowNames", false, "Pin names next to their distance on the compass.");
            RealClock = c.Bind("HUD", "RealClock", Clock.Off,
                "Your computer's time on the minimap card: Off, 24-hour or 12-hour.");
            UnlockNotices = c.Bind("HUD", "UnlockNotices", Unlock.Grouped,
                "New recipes, pieces and materials: Grouped folds a burst into one card after the first two, Every shows a card each, Off shows none. The New Recipes page keeps them all.");
            // Given in metres, held to 50 through 2000.
            PinRange = c.Bind("Compass", "PinRange", 400,
                new ConfigDescription("How far away a pin may be to show on the compass, in metres.", new AcceptableValueRange<int>(50, 2000)));
            StackRange = c.Bind("Inventory", "ChestRange", 10,
                new ConfigDescription("How far To chests and Restock reach, in metres.", new AcceptableValueRange<int>(3, 30)));
            GearCollapsed = c.Bind("Inventory", "GearCollapsed", false,
                "The left column (character, gear, stats, resistances, effects) folded away and the inventory panel narrower (the helmet tab on the panel's left edge).");
            BarsCollapsed = c.Bind("Inventory", "BarsCollapsed", false,
                "The Tools, Food and Meads rows folded away in the inventory (the axe and sword tab under the panel); they still work from the HUD.");
            CharacterView = c.Bind("Inventory", "CharacterView", true, "Your character, rendered in the equipment column.");
            CharacterWindow = c.Bind("Inventory", "CharacterWindow", false,
                "Minimal look: the Character window opens and closes with the inventory. The helmet button in the Bag's header and the Character key switch it.");
            CharacterIdle = c.Bind("Inventory", "CharacterIdle", true,
                "The character in the equipment column breathes and idles; off: a still pose.");
            SlotRows = c.Bind("Inventory", "SlotRows", true,
                "The Food, Tools and Meads slots show as rows at the foot of the Bag window. The Slots tab on the Bag's edge switches them; the HUD's bars show them either way.");
            ConfirmDelete = c.Bind("Inventory", "ConfirmDelete", true,
                "Ask before the trash or the Delete key destroys an item. Turned off by 'Don't ask again' in that prompt.");
            CraftFromChests = c.Bind("Inventory", "CraftFromChests", true,
                "Crafting counts and takes materials from nearby chests (Chest Range) unless a chest is switched to Excluded from crafting.");
            BuildFromChests = c.Bind("Inventory", "BuildFromChests", true,
                "Building counts and takes materials from nearby chests too.");
            UtilityTogether = c.Bind("Inventory", "UtilityTogether", true,
                "Belt, Wishbone and Wisplight are worn together, each in its own slot; off: one at a time as in Valheim (right-click a slot to wear that one). With AzuEPI installed this sets its 'One Utility Item At A Time' (a server enforcing AzuEPI's config decides).");
            // The handler runs on every change of this setting. It passes Player.m_localPlayer as
            // it is, which can be null outside a game, then calls Azu.UtilityRule.
            UtilityTogether.SettingChanged += (_, __) => { ModSlots.Sync(Player.m_localPlayer); Azu.UtilityRule(); };
            InstantEquip = c.Bind("Inventory", "InstantEquip", true,
                "Armour goes on and off at once, without Valheim's equip delay (right click and drag alike).");
        }
    }
}
