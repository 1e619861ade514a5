/*
 * Declares every user setting as a static BepInEx config entry, with three enums for the settings
 * that are not plain on/off or numbers. Bind registers each entry with a section, key, default and
 * description, and fills in the fields. Each field stays null until Bind has run, so Bind has to
 * run before any code reads a setting's Value. One entry, UtilityTogether, also pushes its changes
 * straight on to other code through a change handler.
 */
using BepInEx.Configuration;

namespace PriteVel;

/// <summary>User settings of the PriteVel, in the BepInEx config.</summary>
internal static class Cfg
{
    /// <summary>
    /// Each of these flags is filled by Bind under a section and key of its own; several keys
    /// differ from the field name (SlotBackdrops is stored as "ActionBarPanels"), so go by the key
    /// when looking for a setting in the config file.
    /// </summary>
    internal static ConfigEntry<bool> PowerPanel, GearCollapsed, BarsCollapsed, Hints, FoodAsBuffs, BuffFrames, MinimapPanel,
        CompassMinimal, SlotBackdrops, Tracker, TrackerCollapsed, Banners, CompassPins, CharacterView, InstantEquip, SkillBanner, PickupFloat, Messages,
        ConfirmDelete, CharacterIdle, CraftFromChests, BuildFromChests, ElriviaCursor, Knotwork, CompUndiscovered, CompDevInfo, GraveReequip, GraveCompass, GraveTouch, UtilityTogether;
    /// <summary>
    /// Bound in the "Grave" section next to GraveReequip, under the key "ReequipWhat".
    /// </summary>
    internal static ConfigEntry<Regear> GraveReequipWhat;
    /// <summary>
    /// Each number is bound with an acceptable-values rule in Bind (a fixed list for CursorSize,
    /// ranges for the rest), so readers get values inside those limits.
    /// </summary>
    internal static ConfigEntry<int> PinRange, StackRange, CursorSize, MapPinSize, MapNameSize, MapZoomIn;
    internal static ConfigEntry<bool> CompassNames, HideOverlapNames;
    internal static ConfigEntry<Unlock> UnlockNotices;
    internal static ConfigEntry<Clock> RealClock;

    /// <summary>
    /// Off leaves the minimap's real-time clock hidden, H24 and H12 pick the hour format.
    /// </summary>
    internal enum Clock { Off, H24, H12 }
    /// <summary>
    /// Grouped is the default; its description says it folds a burst of unlocks into one card after
    /// the first two.
    /// </summary>
    internal enum Unlock { Grouped, Every, Off }
    /// <summary>
    /// Everything is the default; the other two narrow what goes back on to armour alone or to
    /// armour plus weapons, going by the entry's description.
    /// </summary>
    internal enum Regear { Everything, ArmourOnly, ArmourAndWeapons }

    /// <summary>
    /// BepInEx's Bind takes the value from the config file when the section and key are already
    /// there, otherwise it writes the default; changing a section or key string therefore starts
    /// that setting over from its default.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        ElriviaCursor = c.Bind("HUD", "ElriviaCursor", true, "The Elrivia mouse cursor instead of the system one.");
        // Only the four listed pixel sizes are acceptable, and 96 is the default.
        CursorSize = c.Bind("HUD", "CursorSize", 96, new ConfigDescription("Cursor size in pixels.",
            new AcceptableValueList<int>(32, 48, 64, 96)));
        // Stored under "FoodTimersAsBuffs", not under the field's name.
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
        Messages = c.Bind("HUD", "Messages", true,
            "Valheim's top-left and centre messages in Elrivia's style.");
        PickupFloat = c.Bind("HUD", "PickupFloat", true,
            "Picked-up items float up softly from your character as '+1' with their icon, instead of Valheim's top-left line.");
        Knotwork = c.Bind("Panels", "Knotwork", true, "Celtic knot ornaments on Elrivia's windows: the corners, section dividers and dialog titles; off: plain panels");
        GraveReequip = c.Bind("Grave", "ReequipGear", true,
            "Picking up your grave puts the gear you wore back on, as it was when you died; off: it goes back to the bag, as in Valheim.");
        // The config file stores an enum by its member name, so renaming a Regear member makes
        // values that are already saved unreadable.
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
        // A range rule clamps the value into bounds: 40 to 150 percent here, so for example 200 in
        // the file is read as 150.
        MapPinSize = c.Bind("Map", "PinScale", 100, new ConfigDescription("Pin size on the world map, in percent.",
            new AcceptableValueRange<int>(40, 150)));
        // The range starts at 0 because, per the description, 0 hides pin names entirely.
        MapNameSize = c.Bind("Map", "NameScale", 100, new ConfigDescription("Pin name size on the world map, in percent (0 hides names).",
            new AcceptableValueRange<int>(0, 150)));
        // 1 to 4 times the vanilla zoom-in limit, with 1 keeping vanilla behaviour.
        MapZoomIn = c.Bind("Map", "ZoomIn", 1, new ConfigDescription(
            "How much closer the world map zooms in than Valheim allows (1 = vanilla).",
            new AcceptableValueRange<int>(1, 4)));
        HideOverlapNames = c.Bind("Map", "HideOverlapNames", true,
            "Where two pin names on the world map overlap, only the first shows (yours before shared ones).");
        CompassNames = c.Bind("Compass", "ShowNames", false, "Pin names next to their distance on the compass.");
        RealClock = c.Bind("HUD", "RealClock", Clock.Off,
            "Your computer's time on the minimap card: Off, 24-hour or 12-hour.");
        UnlockNotices = c.Bind("HUD", "UnlockNotices", Unlock.Grouped,
            "New recipes, pieces and materials: Grouped folds a burst into one card after the first two, Every shows a card each, Off shows none. The New Recipes page keeps them all.");
        // The default of 400 m sits inside the 50 to 2000 m range.
        PinRange = c.Bind("Compass", "PinRange", 400,
            new ConfigDescription("How far away a pin may be to show on the compass, in metres.", new AcceptableValueRange<int>(50, 2000)));
        // Stored as "ChestRange" in the "Inventory" section; the entry is described as setting the
        // reach of the To chests and Restock actions.
        StackRange = c.Bind("Inventory", "ChestRange", 10,
            new ConfigDescription("How far To chests and Restock reach, in metres.", new AcceptableValueRange<int>(3, 30)));
        GearCollapsed = c.Bind("Inventory", "GearCollapsed", false,
            "The left column (character, gear, stats, resistances, effects) folded away and the inventory panel narrower (the helmet tab on the panel's left edge).");
        BarsCollapsed = c.Bind("Inventory", "BarsCollapsed", false,
            "The Tools, Food and Meads rows folded away in the inventory (the axe and sword tab under the panel); they still work from the HUD.");
        CharacterView = c.Bind("Inventory", "CharacterView", true,
            "Your character, rendered in the equipment column.");
        CharacterIdle = c.Bind("Inventory", "CharacterIdle", true,
            "The character in the equipment column breathes and idles; off: a still pose.");
        ConfirmDelete = c.Bind("Inventory", "ConfirmDelete", true,
            "Ask before the trash or the Delete key destroys an item. Turned off by 'Don't ask again' in that prompt.");
        CraftFromChests = c.Bind("Inventory", "CraftFromChests", true,
            "Crafting counts and takes materials from nearby chests (Chest Range) unless a chest is switched to Excluded from crafting.");
        BuildFromChests = c.Bind("Inventory", "BuildFromChests", true,
            "Building counts and takes materials from nearby chests too.");
        UtilityTogether = c.Bind("Inventory", "UtilityTogether", true,
            "Belt, Wishbone and Wisplight are worn together, each in its own slot; off: one at a time as in Valheim (right-click a slot to wear that one). With AzuEPI installed this sets its 'One Utility Item At A Time' (a server enforcing AzuEPI's config decides).");
        // The handler is attached after Bind has loaded the value, so it runs only on later
        // changes and not on the value loaded at start-up. Each change resyncs the local player's
        // mod slots first, then applies the utility rule through Azu.
        UtilityTogether.SettingChanged += (_, _) => { ModSlots.Sync(Player.m_localPlayer); Azu.UtilityRule(); };
        // Bound after the UtilityTogether handler; the order has no effect on this entry.
        InstantEquip = c.Bind("Inventory", "InstantEquip", true,
            "Armour goes on and off at once, without Valheim's equip delay (right click and drag alike).");
    }
}
