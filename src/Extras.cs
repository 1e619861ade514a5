/*
 * Defines every setting the plugin reads as a BepInEx config entry, grouped by section and held in
 * static fields. All entries stay null until Bind runs with the plugin's ConfigFile. Bind also
 * records which of the listed chest mods is already loaded. A few entries get change handlers
 * there so the theme, the console label or the unobtainable list update straight away. Automates
 * combines the smelter switch with that chest-mod check, and Synced names the section/key pairs
 * that are shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace PriteVel
{
  static class Extras
  {
    /// <summary>
    /// The three opacity entries are in percent of the theme's own opacity. 100 keeps the theme as
    /// it is, and the range 0–300 lets a panel reach three times its base opacity.
    /// </summary>
    const float DefaultOpacity = 100f;
    const float MinOpacity      = 0f;
    const float MaxOpacity      = 300f;
    /// <summary>
    /// These two gaps are bound as plain floats with no accepted range, so any value written to the
    /// config file is taken as it stands.
    /// </summary>
    const float DefaultFoodTimersGap = 8f;
    const float DefaultPinGap        = 8f;
    /// <summary>
    /// FoodDots reads the dot size as the width and height of the dot's RectTransform.
    /// AcceptableValueRange keeps it within 3–24.
    /// </summary>
    const float DefaultDotSize     = 8f;
    const float MinDotSize         = 3f;
    const float MaxDotSize         = 24f;
    /// <summary>
    /// FoodDots uses this percent to decide whether a food is balanced. At 25, a second-biggest
    /// stat of at least 75% of the biggest counts as balanced. At 0, only a tie counts. At 100,
    /// every food counts, even one with a single stat.
    /// </summary>
    const float DefaultBalancedWithin = 25f;
    const float MinBalancedWithin     = 0f;
    const float MaxBalancedWithin     = 100f;
    /// <summary>
    /// Used as a symmetric range, so each slot offset can run from -1000 to 1000.
    /// </summary>
    const float MaxGearOffset = 1000f;
    /// <summary>
    /// Also symmetric, so BarsSpacing runs from -100 to 100, with 0 as the normal spacing.
    /// </summary>
    const float MaxBarsSpacing = 100f;
    /// <summary>
    /// 1 would be the normal text size, so the default of 0.9 draws crafting text slightly smaller.
    /// The range allows half to one and a half times the normal size.
    /// </summary>
    const float DefaultCraftingTextScale = 0.9f;
    const float MinCraftingTextScale      = 0.5f;
    const float MaxCraftingTextScale      = 1.5f;

    /// <summary>
    /// Section names as they appear in the config file. Synced repeats "Map" and "Chests" as
    /// literals, so those two must stay equal to MapSection and ChestsSection.
    /// </summary>
    const string GeneralSection  = "General";
    const string PanelsSection   = "Panels";
    const string MapSection      = "Map";
    const string HudSection      = "HUD";
    const string CompassSection  = "Compass";
    const string FoodDotsSection = "Food Dots";
    const string CraftingSection = "Crafting";
    const string TooltipsSection = "Tooltips";
    const string ChestsSection    = "Chests";
    const string InventorySection = "Inventory";
    const string AchievementsSection = "Achievements";
    const string BuildingSection = "Building";
    const string DvergrSection = "Dverger Automation";
    const string JewelSection  = "Jewelcrafting";
    const string OtherModsSection = "Other Mods";

    /// <summary>
    /// Plugin GUIDs, checked in this order. When both are loaded, the first one wins.
    /// </summary>
    static readonly string[] OtherChestMods =
      new[] { "MidngightsFX.DvergerAutomation", "Azumatt.AzuCraftyBoxes" };

    // The name of whichever of those is installed, or null.
    internal static string OtherChestMod { get; private set; }

    /// <summary>
    /// The default value of DungeonNames, a comma-separated list of Prefab=Name pairs. Entries
    /// starting with $ are localization keys, not display text.
    /// </summary>
    internal const string DefaultDungeonNames =
      "Crypt=$location_forestcrypt,SunkenCrypt=$location_sunkencrypt,TrollCave=$location_forestcave,"
      + "BearCave=$location_bearcave,MountainCave=$location_mountaincave,"
      + "Mistlands_DvergrTownEntrance=$location_dvergrtown,CharredFortress=$charredfortress,"
      + "Morgen=$location_morgenhole,JC_Crystal_Cave=$jc_crystal_cave,"
      + "DG_Hole=$location_thehole,DG_MorkHalla=$location_morkhalla";

    /// <summary>
    /// The default value of CaveLocations: comma-separated prefab names, with no names attached.
    /// </summary>
    internal const string DefaultCaveLocations = "BearCave,TrollCave,JC_Crystal_Cave,Morgen";

    /// <summary>
    /// Every entry below is null until Bind has run, so code that reads .Value before that throws.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<KeyboardShortcut> ToggleKey;
    internal static ConfigEntry<float> WindowOpacity;
    internal static ConfigEntry<float> PanelOpacity;
    internal static ConfigEntry<float> BorderOpacity;
    internal static ConfigEntry<Art.Look> Style;
    internal static ConfigEntry<bool> RossPortalsLook;
    internal static ConfigEntry<bool> BetterTradersLook;
    internal static ConfigEntry<bool> TreasureMapsLook;

    internal static ConfigEntry<bool> GroupPins;
    internal static ConfigEntry<bool> SharePinIcons;
    internal static ConfigEntry<string> DungeonNames;
    internal static ConfigEntry<string> CaveLocations;
    internal static ConfigEntry<bool> ShowCompass;
    internal static ConfigEntry<bool> ShowLeftHints;
    internal static ConfigEntry<bool> ShowRightHints;
    internal static ConfigEntry<bool> ConsoleLabel;
    internal static ConfigEntry<FoodPlace> FoodPosition;
    internal static ConfigEntry<float> FoodGap;
    internal static ConfigEntry<BarsPlace> BarsLayout;
    internal static ConfigEntry<float> BarsSpacing;
    internal static ConfigEntry<bool> BarsMatchHealth;
    internal static ConfigEntry<bool> FoodDots;
    internal static ConfigEntry<float> FoodDotSize;
    internal static ConfigEntry<float> FoodDotBalance;
    internal static ConfigEntry<Color> HealthDotColor;
    internal static ConfigEntry<Color> StaminaDotColor;
    internal static ConfigEntry<Color> EitrDotColor;
    internal static ConfigEntry<Color> BalancedDotColor;
    internal static ConfigEntry<bool> WrapCraftingText;
    internal static ConfigEntry<bool> StyleUnderFavorite;
    internal static ConfigEntry<bool> UpgradeChanges;
    internal static ConfigEntry<bool> StationRequirement;
    internal static ConfigEntry<float> CraftingTextScale;
    internal static ConfigEntry<bool> PinTooltips;
    internal static ConfigEntry<bool> TooltipsOnTop;
    internal static ConfigEntry<bool> TraderTooltips;
    internal static ConfigEntry<KeyboardShortcut> PinKey;
    internal static ConfigEntry<float> PinGap;
    internal static ConfigEntry<bool> ShowChestPeek;
    internal static ConfigEntry<bool> HideUnopened;
    internal static ConfigEntry<bool> ToChestsButton;
    internal static ConfigEntry<bool> GearBelow;
    internal static ConfigEntry<float> GearOffsetX;
    internal static ConfigEntry<float> GearOffsetY;
    internal static ConfigEntry<bool> HideUnobtainable;
    internal static ConfigEntry<bool> RememberBuildView;
    internal static ConfigEntry<bool> JewelGemTiers;
    internal static ConfigEntry<bool> JewelGemsInTooltips;
    internal static ConfigEntry<bool> JewelSocketButtons;
    internal static ConfigEntry<bool> JewelBagWindow;
    internal static ConfigEntry<bool> JewelGemsCategory;
    internal static ConfigEntry<bool> JewelSynergies;
    internal static ConfigEntry<bool> JewelChanceUnderName;
    internal static ConfigEntry<bool> JewelNecklaceAndRingSlots;
    internal static ConfigEntry<bool> DvergrStorageCounts;
    internal static ConfigEntry<bool> DvergrMoveDeposit;
    internal static ConfigEntry<bool> DvergrStyleButtons;
    internal static ConfigEntry<bool> DvergrStyleSwitch;
    internal static ConfigEntry<bool> DvergrHideStorageButtons;

    internal enum BarsPlace
    {
      Stacked,   // the default: one above the other above the action bar
      Row,       // side by side in one line, spanning the tools bar and the food bar
    }

    internal enum FoodPlace
    {
      Default,   // above the action bar
      BottomLeft // in the bottom left corner, above the key hints
    }

    /// <summary>
    /// Creates every entry on the given ConfigFile and stores it in its static field. It should run
    /// once, before anything reads the entries. If a key already exists in the file,
    /// ConfigFile.Bind returns the stored value, and the default is used only when the key is new.
    /// When the same section and key are bound again on the same file, ConfigFile.Bind returns the
    /// existing entry, so the handlers added below would be attached a second time.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
      // Whichever of the other chest mods is installed.
      OtherChestMod = OtherChestMods
        .Where(Chainloader.PluginInfos.ContainsKey)
        .Select(guid => Chainloader.PluginInfos[guid].Metadata.Name)
        .FirstOrDefault();
      // Keys may repeat across sections: "Enabled" is used here and again under Food Dots. An
      // entry is identified by its section and key together.
      Enabled = c.Bind(GeneralSection, "Enabled", true,
        "Turn the whole interface on or off. Off gives you Valheim's own interface back, while playing too.");
      // KeyboardShortcut.Empty is the default, so no toggle key is bound until the user sets one.
      ToggleKey = c.Bind(GeneralSection, "ToggleKey", KeyboardShortcut.Empty,
        "Key that switches the interface off and back on while playing. Empty means no key.");
      // AcceptableValueRange makes BepInEx clamp out-of-range values. For example, 500 in the file
      // becomes 300.
      WindowOpacity = c.Bind(PanelsSection, "WindowOpacity", DefaultOpacity, new ConfigDescription(
        "Opacity of the windows and HUD panels, in percent of the theme's own opacity. Lower is more see-through; above 100 is more solid.",
        new AcceptableValueRange<float>(MinOpacity, MaxOpacity)));
      PanelOpacity = c.Bind(PanelsSection, "PanelOpacity", DefaultOpacity, new ConfigDescription(
        "Opacity of the cards, slots and inner panels inside the windows, in percent of the theme's own opacity.",
        new AcceptableValueRange<float>(MinOpacity, MaxOpacity)));
      BorderOpacity = c.Bind(PanelsSection, "BorderOpacity", DefaultOpacity, new ConfigDescription(
        "Opacity of the thin borders around windows and panels, in percent of the theme's own opacity.",
        new AcceptableValueRange<float>(MinOpacity, MaxOpacity)));
      // The three opacity entries and Style share one handler that re-applies the theme. The
      // null-conditional skips the call while Plugin.Instance is still null.
      foreach (ConfigEntry<float> entry in new[] { WindowOpacity, PanelOpacity, BorderOpacity })
        entry.SettingChanged += (s, e) => Plugin.Instance?.RescaleTheme();
      Style = c.Bind(PanelsSection, "Style", Art.Look.Wood,
        "Wood: wooden frames with iron corners, leather slots and warm colours. Glass: the original see-through rounded panels. Colours you set yourself in theme.json are kept either way.");
      Style.SettingChanged += (s, e) => Plugin.Instance?.RescaleTheme();
      GroupPins = c.Bind(MapSection, "GroupPins", true,
        "Fold nearby map pins into one group when zoomed out. Turn off to always see every pin on its own.");
      SharePinIcons = c.Bind(MapSection, "SharePinIcons", true,
        "Pin icons, like the skull on a found dungeon, are shared through the cartography table. Without this, pins you get from the table show as plain dots.");
      DungeonNames = c.Bind(MapSection, "DungeonNames", DefaultDungeonNames,
        "Names for dungeon pins when the dungeon doesn't name itself, like the Burial Chambers. Comma separated Prefab=Name pairs; a location whose prefab, or the prefab of the dungeon inside it, starts with the key gets that name, and the longest match wins. A name starting with $ is translated, like $location_morkhalla for Mörkhalla.");
      CaveLocations = c.Bind(MapSection, "CaveLocations", DefaultCaveLocations,
        "Locations that get a Cave pin instead of a Dungeon pin when you pass them. Comma separated; a location whose prefab starts with one of these counts.");
      // This is the only entry under the Compass section, and its key is just "Show".
      ShowCompass = c.Bind(CompassSection, "Show", true, "Show the compass at the top of the screen.");
      ShowLeftHints = c.Bind(HudSection, "LeftKeyHints", true,
        "Show the key hints in the bottom left corner (Inventory, Map, Tracker).");
      ShowRightHints = c.Bind(HudSection, "RightKeyHints", true,
        "Show the key hints in the bottom right corner (Attack, Block, and the building hints).");
      ConsoleLabel = c.Bind(HudSection, "ConsoleLabel", false,
        "Show the \"Console\" label at the top of the console. Off by default because it covers the autocomplete hints.");
      // Re-applies the console label as soon as the setting changes. The other HUD entries get no
      // change handler here.
      ConsoleLabel.SettingChanged += (s, e) => Windows.ShowConsoleLabel();
      // The stored value is a FoodPlace member. FoodGap below is described as applying only when
      // this is BottomLeft.
      FoodPosition = c.Bind(HudSection, "FoodTimersPosition", FoodPlace.Default,
        "Where the food timer icons sit when they're in a row of their own. Default keeps them above the action bar; BottomLeft puts them in the bottom left corner, above the key hints.");
      FoodGap = c.Bind(HudSection, "FoodTimersGap", DefaultFoodTimersGap,
        "Space between the food timers and the key hints below them when FoodTimersPosition is BottomLeft.");
      BarsLayout = c.Bind(HudSection, "BarsLayout", BarsPlace.Stacked,
        "How the health, stamina, eitr and adrenaline bars are laid out. Stacked keeps them on top of each other above the action bar; Row puts them side by side in one line running from the left edge of the tools bar to the right edge of the food and mead bar.");
      // The default of 0 means normal spacing. Positive values push the bars apart and negative
      // ones pull them closer, within ±100.
      BarsSpacing = c.Bind(HudSection, "BarsSpacing", 0f,
        new ConfigDescription(
          "Changes the space between the health, stamina, eitr and adrenaline bars and the bars below them. 0 is the normal spacing, positive numbers move the bars further away and negative numbers bring them closer.",
          new AcceptableValueRange<float>(-MaxBarsSpacing, MaxBarsSpacing)));
      BarsMatchHealth = c.Bind(HudSection, "BarsMatchHealthHeight", true,
        "Makes the stamina, eitr and adrenaline bars as tall as the health bar.");
      FoodDots = c.Bind(FoodDotsSection, "Enabled", true,
        "Food items in your inventory and in chests get a small coloured dot in the bottom left of their icon, showing what kind of food it is.");
      // FoodDots writes this size into the dot's sizeDelta on every inventory grid refresh, so a
      // new value shows up at the next refresh.
      FoodDotSize = c.Bind(FoodDotsSection, "Size", DefaultDotSize, new ConfigDescription(
        "Size of the dot.",
        new AcceptableValueRange<float>(MinDotSize, MaxDotSize)));
      // FoodDots compares the middle of the three food stats against the biggest, scaled by (1 -
      // value/100).
      FoodDotBalance = c.Bind(FoodDotsSection, "BalancedWithin", DefaultBalancedWithin,
        new ConfigDescription(
          "If the food's second biggest stat is within this many percent of its biggest, it counts as balanced and gets the balanced colour.",
          new AcceptableValueRange<float>(MinBalancedWithin, MaxBalancedWithin)));
      // The defaults are RGBA with full alpha. The dot sprite itself is white with a grey rim, so
      // these colours tint it directly.
      HealthDotColor = c.Bind(FoodDotsSection, "HealthColor", new Color(0.9f, 0.2f, 0.2f, 1f),
        "Dot colour for health food.");
      StaminaDotColor = c.Bind(FoodDotsSection, "StaminaColor", new Color(0.3f, 0.85f, 0.3f, 1f),
        "Dot colour for stamina food.");
      EitrDotColor = c.Bind(FoodDotsSection, "EitrColor", new Color(0.3f, 0.5f, 1f, 1f),
        "Dot colour for eitr food.");
      BalancedDotColor = c.Bind(FoodDotsSection, "BalancedColor", Color.white,
        "Dot colour for food with a fairly even split.");
      WrapCraftingText = c.Bind(CraftingSection, "WrapLongText", true,
        "Long item names, descriptions and requirement names move onto another line instead of being cut off. The full description is shown, pushing the stats below it down. Names in the recipe list that still won't fit get a little smaller.");
      StyleUnderFavorite = c.Bind(CraftingSection, "StyleButtonUnderFavorite", true,
        "Move the Style button, for picking the look of shields, capes and other gear, under the favorite star so the item description doesn't cover it.");
      UpgradeChanges = c.Bind(CraftingSection, "ShowUpgradeChanges", true,
        "On the Upgrade tab, stats that change show what you have now and what they'll be after the upgrade, like 400 → 800, instead of only the new value.");
      StationRequirement = c.Bind(CraftingSection, "ShowStationLevel", true,
        "Add the crafting station and the level it needs to the list of requirements, like Workbench level 3 / have 2. Shown when there's room; at most four requirements fit.");
      // The range keeps the scale between 0.5 and 1.5 of the normal text size.
      CraftingTextScale = c.Bind(CraftingSection, "TextSize", DefaultCraftingTextScale,
        new ConfigDescription(
          "Size of the text in the recipe list and item details, compared to the normal size. 1 is normal.",
          new AcceptableValueRange<float>(MinCraftingTextScale, MaxCraftingTextScale)));
      PinTooltips = c.Bind(TooltipsSection, "PinToCompare", true,
        "Press PinKey while hovering an item to keep its tooltip open. Hover other items to see their tooltips beside it. Press PinKey again, or close the inventory, to let it go.");
      // Defaults to the F key with no modifiers.
      PinKey = c.Bind(TooltipsSection, "PinKey", new KeyboardShortcut(KeyCode.F),
        "Key that pins or unpins an item's tooltip.");
      PinGap = c.Bind(TooltipsSection, "PinGap", DefaultPinGap,
        "Space between the pinned tooltip and the one you're hovering.");
      TooltipsOnTop = c.Bind(TooltipsSection, "AboveWindows", true,
        "Draw the game's own tooltips, like the ones in the build menu, above the windows instead of behind them.");
      TraderTooltips = c.Bind(TooltipsSection, "TraderTooltips", true,
        "Items in Haldor's and other traders' shops show the full item tooltip, with stats and a comparison to what you're wearing.");
      ShowChestPeek = c.Bind(ChestsSection, "ShowChestPeek", true,
        "Show the chest peek when you look at a chest. Turn it off to use a different chest peek mod instead.");
      HideUnopened = c.Bind(ChestsSection, "HideUnopenedContents", true,
        "The chest peek shows \"Unknown\" instead of what's inside a chest you didn't build, until you've opened it yourself once, like dungeon and treasure chests.");
      ToChestsButton = c.Bind(ChestsSection, "ToChestsButton", true,
        "The \"To chests\" button in the inventory, and its key, which put every stack you're carrying into nearby chests that already hold that item. Turn it off to remove the button and the key.");
      GearBelow = c.Bind(InventorySection, "SlotsBelowInventory", false,
        "Moves the equipment slots into a row under your inventory, with a label under each slot, so you can see them while looking at your skills or stats. The Character tab is removed and the Stats tab opens first.");
      // SlotsOffsetX and SlotsOffsetY share the ±1000 range. The descriptions say positive values
      // move the slots right and down.
      GearOffsetX = c.Bind(InventorySection, "SlotsOffsetX", 0f,
        new ConfigDescription(
          "Moves the equipment slots right. Negative moves them left.",
          new AcceptableValueRange<float>(-MaxGearOffset, MaxGearOffset)));
      GearOffsetY = c.Bind(InventorySection, "SlotsOffsetY", 0f,
        new ConfigDescription(
          "Moves the equipment slots down. Negative moves them up.",
          new AcceptableValueRange<float>(-MaxGearOffset, MaxGearOffset)));
      HideUnobtainable = c.Bind(AchievementsSection, "HideUnobtainable", true,
        "Achievements and the Trophies page only list creatures you can kill and trophies that are real items you can collect, so lists like The Hunter and Trophy Hunter and the trophy count only show what you can actually get. An achievement counts as done once everything left in it is done.");
      // Calls Unobtainable.Refresh straight after a change, so the achievement lists can be
      // rebuilt without waiting for another trigger.
      HideUnobtainable.SettingChanged += (s, e) => Unobtainable.Refresh();
      RememberBuildView = c.Bind(BuildingSection, "RememberLastView", true,
        "The build menu opens on the tab you last had open, like Favourites, All or Furniture, scrolled to where you left it, with the same type, region and \"can build\" filter. Each tool, like the hammer, hoe and cultivator, remembers its own.");
      // These entries only create config keys and get no change handlers here. Their descriptions
      // say they matter only when the named mod is installed.
      DvergrStorageCounts = c.Bind(DvergrSection, "StorageCounts", true,
        "Recipe requirements count what the AutoSorter's linked chests and Hoppers hold, so a recipe you can make from storage shows as ready instead of missing materials. Only with Dverger Automation installed.");
      DvergrMoveDeposit = c.Bind(DvergrSection, "MoveDepositButton", true,
        "Puts the AutoSorter's and the Hopper's deposit button right under their [C] button. Only with Dverger Automation installed.");
      DvergrStyleButtons = c.Bind(DvergrSection, "StyleButtons", true,
        "Gives the deposit and [C] buttons the same look as the rest of the chest window. Only with Dverger Automation installed.");
      DvergrStyleSwitch = c.Bind(DvergrSection, "StyleStorageSwitch", true,
        "Shows Dverger Automation's craft-from-storage switch as a button beside Repair, and hides the wooden plate it leaves behind the Craft tab. Only with Dverger Automation installed.");
      DvergrHideStorageButtons = c.Bind(DvergrSection, "HideRestockAndMerge", true,
        "Hides the To chests, Restock and Merge buttons at the top of your inventory, since Dverger Automation handles your storage, and turns off their keys. Restock and Merge come back the next time the inventory is built, usually after relogging. Only with Dverger Automation installed.");
      JewelGemsInTooltips = c.Bind(JewelSection, "GemsInTooltips", true,
        "Shows the gems socketed in an item in its tooltip, under its name. Only with Jewelcrafting installed.");
      JewelSocketButtons = c.Bind(JewelSection, "MoveSocketButtons", true,
        "Puts the gemcutter's table Socket tab in the tab row after Craft and Upgrade, the socket equipment button as an S button next to the favourite star, and lets the Socket tab be sorted by the recipe filters. Only with Jewelcrafting installed.");
      JewelBagWindow = c.Bind(JewelSection, "BagWindow", true,
        "Gives the jeweler's bag and other socket windows the bag's own icon, a matching close button, and Take all and Top up buttons. Only with Jewelcrafting installed.");
      JewelGemsCategory = c.Bind(JewelSection, "GemsCategory", true,
        "Adds a Gems category to the recipe filters at the gemcutter's table. Only with Jewelcrafting installed.");
      JewelSynergies = c.Bind(JewelSection, "SynergiesButton", true,
        "Replaces the synergies icon with a Synergies button in the top row of your inventory, after Sort. It shows how many synergies are active; click it to open or close the synergies window. Only with Jewelcrafting installed.");
      JewelChanceUnderName = c.Bind(JewelSection, "ChanceUnderName", true,
        "Shows the chance to cut a gem or add a socket as \"x% chance\" under the name in the recipe details, instead of the long warning, with the item's sockets in a row below it. Only with Jewelcrafting installed.");
      // Bound after the other Jewelcrafting entries, though its field is declared first. The order
      // of Bind calls is the order in which entries are registered.
      JewelGemTiers = c.Bind(JewelSection, "GemcutterTiers", true,
        "At the gemcutter's table, on the Craft tab, the filter buttons read All, Shards, Simple, Advanced and Perfect and pick gems by tier. The Upgrade and Socket tabs keep the normal buttons. Only with Jewelcrafting installed.");
      JewelNecklaceAndRingSlots = c.Bind(JewelSection, "NecklaceAndRingSlots", true,
        "Adds necklace and ring slots to the equipment panel, under Legs and the Wisplight, when Jewelcrafting gives necklaces and rings their own slots. Drag a necklace or ring onto its slot to wear it, click it to take it off. Takes effect the next time the inventory is built, usually after relogging. Only with Jewelcrafting installed.");
      // The last three entries style other mods' windows. Two of them are described as applying
      // only in the wood style.
      RossPortalsLook = c.Bind(OtherModsSection, "RossPortals", true,
        "Restyles RossPortals' portal window to match: the frame, search and name boxes, buttons, checkboxes and the portal list. Takes effect the next time you open a portal. Only with RossPortals installed.");
      BetterTradersLook = c.Bind(OtherModsSection, "BetterTraders", true,
        "In the wood style, gives BetterTraders' trader windows, rows, buttons and tooltips the wooden frames and leather buttons. Only with BetterTraders installed.");
      TreasureMapsLook = c.Bind(OtherModsSection, "TreasureMaps", true,
        "In the wood style, gives TreasureMaps' Hildir map window, rows, buttons and tooltips the wooden frames and leather buttons. Only with TreasureMaps installed.");
    }

    /// <summary>
    /// True only when the smelter switch exists, is on, and neither of the listed chest mods was
    /// found during Bind. The null check covers Smelters.On not being bound yet. If Bind has not
    /// run, OtherChestMod is also still null.
    /// </summary>
    internal static bool Automates
    {
      get
      {
        return Smelters.On != null && Smelters.On.Value && OtherChestMod == null;
      }
    }
    // The shared settings, "section/key".
    internal static readonly List<(string section, string key)> Synced
      = new List<(string section, string key)> {
          ("Map", "SharePinIcons"),
          ("Map", "DungeonNames"),
          ("Map", "CaveLocations"),
          ("Chests", "HideUnopenedContents"),
          ("Chests", "ToChestsButton") };
  }
}
