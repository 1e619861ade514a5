/*
 * Hides what cannot be obtained from trophy lists and achievement criteria, based on one scan of
 * the current scene's prefabs. ScanScene runs once per ZNetScene instance and fills three shared
 * name sets: creatures that can be killed, all trophies, and trophies some source drops. Trophies
 * and Filter only read those sets. Refresh drops the cached scene so that the next call scans
 * again. Both filters hand their input back unchanged while the option is off or no scene or item
 * database exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PriteVel;

//  Optional hiding of the unobtainable: achievement steps for
//  creatures that cannot be killed or trophies that cannot be
//  collected, and trophies no source in the scene drops.
internal static class Unobtainable
{
    private const string MissingTranslationStart = "[";  //  The game's mark for an untranslated key.
    private const string TranslationToken = "$";

    /// <summary>
    /// CanBeKilled counts a creature as killable when at least one of these types is neither Immune
    /// nor Ignore.
    /// </summary>
    private static readonly HitData.DamageType[] damageTypes =
        { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
          HitData.DamageType.Chop, HitData.DamageType.Pickaxe, HitData.DamageType.Fire,
          HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison,
          HitData.DamageType.Spirit, HitData.DamageType.Physical, HitData.DamageType.Elemental };

    /// <summary>
    /// Compared by reference with ZNetScene.instance, so a new scene instance forces a new scan.
    /// </summary>
    private static ZNetScene scannedScene;  //  Rescanned when the scene changes.
    private static readonly HashSet<string> killableCreatureNames = new();  //  Character names.
    private static readonly HashSet<string> trophyNames = new();  //  Shared item names.
    /// <summary>
    /// Shared names of trophies that have a real name and a non-null icon, and whose prefab some
    /// scanned source drops.
    /// </summary>
    private static readonly HashSet<string> collectableTrophyNames = new();

    internal static void Refresh()
    {
        // Cleared before the refresh, so the rebuilt lists come from a fresh scan.
        scannedScene = null;
        if (Game.instance != null) Deeds.Model.Refresh(true);  //  Rebuild the lists.
    }

    //  Trophies you can ever obtain: dropped or held by something
    //  in the scene, or already owned.
    internal static List<ItemDrop> Trophies(List<ItemDrop> trophies)
    {
        if (!Extras.HideUnobtainable.Value || !ScanScene()) return trophies;

        // Owned trophies are matched by prefab name and collectable ones by shared item name, so
        // an owned trophy stays even when nothing drops it.
        var owned = Player.m_localPlayer != null
            ? new HashSet<string>(Player.m_localPlayer.GetTrophies())
            : new HashSet<string>();
        // The list is changed in place, and the same instance is returned.
        trophies.RemoveAll(trophy =>
            !owned.Contains(trophy.name) && !collectableTrophyNames.Contains(trophy.m_itemData.m_shared.m_name));
        return trophies;
    }

    //  An achievement's criteria without the steps that can never
    //  happen.
    internal static T Filter<T>(Achievement achievement, T criteria) where T : IList
    {
        // The offsets below assume one criteria entry per trigger, in the order CriteriaCount sums
        // them. A list of any other length is left untouched.
        if (!Extras.HideUnobtainable.Value || achievement == null || criteria == null
            || criteria.Count != CriteriaCount(achievement) || !ScanScene()) return criteria;

        // stats is where the item-pickup steps start, and others is where the enemy steps start.
        // Example: 2 stat, 3 pickup and 2 enemy triggers, with the rest empty, give stats 2 and
        // others 5. Enemy index 1 then sits at 6, and pickup index 0 at 2.
        var stats = achievement.m_statTrigger.Count + achievement.m_knownWorldTriggers.Count
                  + achievement.m_knownWorldKeysTriggers.Count + achievement.m_knownCommandsTriggers.Count;
        var others = stats + achievement.m_itemPickupTriggers.Count + achievement.m_itemCraftTriggers.Count
                   + achievement.m_pickableTriggers.Count + achievement.m_foodEatenTriggers.Count
                   + achievement.m_piecePlacedTriggers.Count;
        //  From the end, so the indexes still point where they did.
        for (var index = achievement.m_enemyStatsTriggers.Count - 1; index >= 0; --index)
            if (!killableCreatureNames.Contains(achievement.m_enemyStatsTriggers[index].m_stat ?? ""))
                criteria.RemoveAt(others + index);

        // Runs after the enemy pass because enemy steps lie after pickup steps, and removing
        // pickups first would shift them. A pickup that is not a trophy at all is never removed.
        for (var index = achievement.m_itemPickupTriggers.Count - 1; index >= 0; --index)
            if (IsUncollectableTrophy(achievement.m_itemPickupTriggers[index].m_stat))
                criteria.RemoveAt(stats + index);

        return criteria;
    }

    /// <summary>
    /// Other-achievement triggers count only when not null, to match the criteria list this is
    /// checked against.
    /// </summary>
    private static int CriteriaCount(Achievement achievement) =>
        achievement.m_statTrigger.Count + achievement.m_knownWorldTriggers.Count
        + achievement.m_knownWorldKeysTriggers.Count + achievement.m_knownCommandsTriggers.Count
        + achievement.m_itemPickupTriggers.Count + achievement.m_itemCraftTriggers.Count
        + achievement.m_pickableTriggers.Count + achievement.m_foodEatenTriggers.Count
        + achievement.m_piecePlacedTriggers.Count + achievement.m_enemyStatsTriggers.Count
        + achievement.m_otherAchievementTriggers.Count(other => other != null);

    //  A trophy that no source in the scene drops.
    private static bool IsUncollectableTrophy(string name) =>
        name != null && trophyNames.Contains(name) && !collectableTrophyNames.Contains(name);

    //  An untranslated placeholder counts as no proper name.
    private static bool HasRealName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (!name.StartsWith(TranslationToken)) return true;
        // Without a localization instance a token cannot be checked, so it counts as no name.
        if (Localization.instance == null) return false;

        var translated = Localization.instance.Localize(name);
        return !string.IsNullOrWhiteSpace(translated)
               && !translated.StartsWith(MissingTranslationStart) && !translated.StartsWith(TranslationToken);
    }

    private static bool CanBeKilled(GameObject prefab, Character character)
    {
        // Only creatures always shown for achievements, and never placed pieces, can count.
        if (character.m_killedForAchievements != Utils.AchievementInclusion.ShowAlways
            || prefab.GetComponent<Piece>() != null) return false;

        if (character.m_health <= 0f || !HasRealName(character.m_name)) return false;

        // One damage type that still hurts is enough.
        return damageTypes.Any(type =>
        {
            var modifier = character.m_damageModifiers.GetModifier(type);
            return modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;
        });
    }

    //  One pass per scene: killables, then everything's drops and
    //  the trophies among them.
    private static bool ScanScene()
    {
        var scene = ZNetScene.instance;
        if (scene == null || ObjectDB.instance == null) return false;
        if (scannedScene == scene) return true;

        var droppedItems = new HashSet<string>();
        killableCreatureNames.Clear();
        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;

            var character = prefab.GetComponent<Character>();
            if (character != null)
            {
                // An unkillable creature is skipped entirely, so its drops do not make any trophy
                // collectable.
                if (!CanBeKilled(prefab, character)) continue;

                killableCreatureNames.Add(character.m_name);
            }

            // Prefabs without a Character also reach this call, so chests, pickables and things
            // that drop on destruction add their items too.
            AddDrops(prefab, droppedItems);
        }

        trophyNames.Clear();
        collectableTrophyNames.Clear();
        foreach (var trophy in ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Trophy, ""))
        {
            var shared = trophy.m_itemData.m_shared;
            // Every trophy goes in here, which lets IsUncollectableTrophy tell trophy pickups from
            // other items.
            trophyNames.Add(shared.m_name);
            if (HasRealName(shared.m_name) && shared.m_icons != null
                && shared.m_icons.Any(icon => icon != null) && droppedItems.Contains(trophy.gameObject.name))
                collectableTrophyNames.Add(shared.m_name);  //  A source still has it.
        }

        scannedScene = scene;  //  Only once the whole pass ran.
        return true;
    }

    private static void AddDrops(GameObject prefab, HashSet<string> droppedItems)
    {
        var drops = prefab.GetComponent<CharacterDrop>();
        // Drops are recorded by prefab name, to be matched against trophy prefab names below.
        if (drops != null) foreach (var drop in drops.m_drops) if (drop?.m_prefab != null) droppedItems.Add(drop.m_prefab.name);

        var destroyed = prefab.GetComponent<DropOnDestroyed>();
        if (destroyed != null) AddTable(destroyed.m_dropWhenDestroyed, droppedItems);

        var container = prefab.GetComponent<Container>();
        if (container != null) AddTable(container.m_defaultItems, droppedItems);

        var pickable = prefab.GetComponent<Pickable>();
        if (pickable != null)
        {
            if (pickable.m_itemPrefab != null) droppedItems.Add(pickable.m_itemPrefab.name);
            AddTable(pickable.m_extraDrops, droppedItems);
        }
    }

    private static void AddTable(DropTable table, HashSet<string> droppedItems)
    {
        // A missing table or drop list adds nothing.
        if (table?.m_drops == null) return;
        foreach (var drop in table.m_drops) if (drop.m_item != null) droppedItems.Add(drop.m_item.name);
    }

}
