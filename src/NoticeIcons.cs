/*
 * Picks a sprite for a stock notice line by trying several sources in order. The first source is
 * any $item_ token matching an item's shared name in a table built lazily from ObjectDB. Next come
 * $ammo_ tokens, mapped to a bolt or arrow prefab, and a power-not-ready line, which uses the
 * active guardian power's icon. After that, the line's first space-delimited token is looked up in
 * ByMessage, whose spec strings are resolved by prefix. Already-localized lines are finally
 * matched against the localized names of key items. Items fills the item table and key list
 * together once, and Forget empties both so the next lookup rebuilds them.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PriteVel
{
    // Map stock notices to their sprite. A line that carries a $item_ key shows that item; otherwise
    // its first local-text token is looked up exactly. A $hud_powernotready line shows the active
    // guardian power's own icon.
    internal static class NoticeIcons
    {
        /// <summary>
        /// Matches lowercase tokens only; for example, "Picked up $item_wood" yields "$item_wood".
        /// </summary>
        private static readonly Regex ItemToken = new Regex(@"\$item_[a-z0-9_]+", RegexOptions.Compiled);
        /// <summary>
        /// Keys must equal a line's whole first token. Values prefixed "item:", "piece:" or "se:"
        /// resolve through item prefabs, piece prefabs or status effects; any other value is passed
        /// to Kit.Icon.
        /// </summary>
        private static readonly Dictionary<string, string> ByMessage = new Dictionary<string, string>
        {
            ["$msg_bedwet"] = "mapicon_bed", ["$msg_bedtooexposed"] = "mapicon_bed",
            ["$msg_bedneedroof"] = "mapicon_bed", ["$msg_bedenemiesnearby"] = "mapicon_bed",
            ["$msg_bednofire"] = "mapicon_bed", ["$msg_cantsleep"] = "mapicon_bed",
            ["$msg_goodmorning"] = "mapicon_bed", ["$msg_spawnpointset"] = "mapicon_bed",
            ["$message_dream"] = "mapicon_bed",

            ["$msg_youdied"] = "mapicon_death", ["$msg_softdeath"] = "mapicon_death",
            ["$msg_skills_lowered"] = "mapicon_death", ["$piece_tombstone_recovered"] = "mapicon_death",

            ["$msg_noteleport"] = "mapicon_portal", ["$msg_noteleportarea"] = "mapicon_portal",
            ["$msg_portal_blocked"] = "mapicon_portal",

            ["$msg_mapsaved"] = "mapicon_pin", ["$msg_mapsynced"] = "mapicon_pin",
            ["$msg_mapnodata"] = "mapicon_pin", ["$msg_alreadysynced"] = "mapicon_pin",
            ["$msg_pin_exist"] = "mapicon_pin", ["$msg_pin_added"] = "mapicon_pin",

            ["$msg_worldsaved"] = "save_icon", ["$msg_worldsavewarning"] = "save_icon",
            ["$msg_worldsavewarningonserver"] = "save_icon",
            ["$msg_worldsaveblockedonserver"] = "save_icon",
            ["$msg_worldsavedcloudstoragefull"] = "save_icon",

            ["$msg_pvpon"] = "pvp_on", ["$msg_pvpoff"] = "pvp_off",
            ["$se_rested_start"] = "se:Rested", ["$se_resting_start"] = "se:Rested",

            ["$msg_needfire"] = "mapicon_fire", ["$msg_firenotburning"] = "mapicon_fire",

            ["$msg_nobuildzone"] = "hammer", ["$msg_privatezone"] = "hammer",
            ["$msg_invalidplacement"] = "hammer", ["$msg_needspace"] = "hammer",
            ["$msg_snapping"] = "hammer", ["$msg_wrongbiome"] = "hammer",
            ["$msg_nosnow"] = "hammer", ["$msg_snowtoodeep"] = "hammer",
            ["$msg_needdirt"] = "hammer", ["$msg_needcultivated"] = "hammer",
            ["$msg_blocked"] = "hammer", ["$msg_stationneedroof"] = "hammer",
            ["$msg_stationtooexposed"] = "hammer", ["$msg_extensionmissingstation"] = "hammer",
            ["$msg_missingstation"] = "hammer", ["$msg_cantremovenow"] = "hammer",

            ["$inventory_full"] = "box", ["$inventory_needspace"] = "box",
            ["$msg_isfull"] = "box", ["$msg_itsfull"] = "box", ["$msg_noroom"] = "box",
            ["$msg_stackall"] = "to-chest", ["$msg_stackall_none"] = "to-chest",
            ["$msg_cantpickup"] = "box", ["$msg_cantdrop"] = "box",

            ["$msg_food_done"] = "food_icon", ["$msg_cantconsume"] = "food_icon",
            ["$msg_nocookitems"] = "food_icon", ["$msg_nocookroom"] = "food_icon",

            ["$piece_fermenter_exposed"] = "piece:fermenter",
            ["$piece_fermenter_needroof"] = "piece:fermenter",
            ["$hud_eitrrequired"] = "item:MeadEitrMinor", ["$msg_noturretammo"] = "item:TurretBolt",
        };

        /// <summary>
        /// Null until the first lookup made while ObjectDB exists; keyed by the shared m_name,
        /// which is the $item_ token itself.
        /// </summary>
        private static Dictionary<string, Sprite> _items;
        /// <summary>
        /// Localized names of items that ModSlots.IsKey accepts, paired with their icons; the first
        /// name found inside the line wins.
        /// </summary>
        private static readonly List<KeyValuePair<string, Sprite>> _keys = new List<KeyValuePair<string, Sprite>>();

        internal static Sprite For(string raw)
        {
            // Both guards come before Items(), which reads ObjectDB.instance.m_items.
            if (string.IsNullOrEmpty(raw) || ObjectDB.instance == null) return null;
            Items();
            // Unknown tokens are skipped rather than ending the search, so a later known item in
            // the same line can still match.
            foreach (Match m in ItemToken.Matches(raw))
                if (_items.TryGetValue(m.Value, out Sprite sprite)) return sprite;
            if (raw.Contains("$ammo_"))
                return Prefab(raw.Contains("$ammo_bolts") ? "BoltBone" : raw.Contains("$ammo_") ? "ArrowWood" : null);
            // StartsWith lets text after the key still match; with no active power this returns
            // null instead of falling through.
            if (raw.StartsWith("$hud_powernotready") && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.GetGuardianPowerHUD(out StatusEffect power, out _);
                return power != null ? power.m_icon : null;
            }
            // "$msg_pin_added Home" gives the head "$msg_pin_added"; a leading space (cut 0) or no
            // space at all uses the whole line.
            int cut = raw.IndexOf(' ');
            string head = cut > 0 ? raw.Substring(0, cut) : raw;
            if (ByMessage.TryGetValue(head, out string spec)) return Resolve(spec);

            // A line that doesn't start with a token is already localized; look for a key item's
            // localized name anywhere in it.
            if (!raw.StartsWith("$"))
                foreach (KeyValuePair<string, Sprite> pair in _keys)
                    if (raw.Contains(pair.Key)) return pair.Value;
            // Null leaves the caller's notice without a derived icon.
            return null;
        }

        private static void Items()
        {
            // Built only once, so later ObjectDB changes are not seen until Forget runs.
            if (_items != null) return;
            _items = new Dictionary<string, Sprite>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                // The bool test on go also treats destroyed Unity objects as missing.
                ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // Items without icons are skipped, so every stored sprite comes from a non-empty
                // icon array.
                if (shared.m_icons == null || shared.m_icons.Length == 0) continue;
                string name = shared.m_name;
                // When several prefabs share a name, the first one keeps the entry.
                if (!_items.ContainsKey(name)) _items[name] = drop.m_itemData.GetIcon();
                if (ModSlots.IsKey(drop.m_itemData))
                    _keys.Add(new KeyValuePair<string, Sprite>(Localization.instance.Localize(name), drop.m_itemData.GetIcon()));
            }
        }

        private static Sprite Prefab(string name)
        {
            // A missing prefab or ItemDrop yields null rather than an icon.
            return name == null ? null : ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
        }

        private static Sprite Resolve(string spec)
        {
            // "item:TurretBolt" becomes the prefab name "TurretBolt".
            if (spec.StartsWith("item:")) return Prefab(spec.Substring(5));
            if (spec.StartsWith("piece:"))
                return ZNetScene.instance?.GetPrefab(spec.Substring(6))?.GetComponent<Piece>()?.m_icon;
            if (spec.StartsWith("se:"))
                return ObjectDB.instance.GetStatusEffect(spec.Substring(3).GetStableHashCode())?.m_icon;
            return Kit.Icon(spec);
        }

        internal static void Forget()
        {
            // Nulling _items makes the next For call rerun Items, which refills _keys as well.
            _items = null;
            _keys.Clear();
        }
    }
}
