using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Elrivia;

namespace PriteVel
{
    // Valheim Enchantment System: its live scroll data by reflection (PluginInfos holds the loaded
    // mods), nothing when it is not loaded.
    internal static class Ves
    {
        internal const string Guid = "kg.ValheimEnchantmentSystem";

        private static bool _bound;
        private static MethodInfo _reqs, _count;
        private static FieldInfo _normal, _blessed, _prefab;

        // binds once; when a type or field is missing, it logs and the scroll tiles stay off
        // instead of retrying every refresh.
        private static bool Bind()
        {
            // After the first attempt the result is cached; a null _reqs means the scroll tiles
            // are off.
            if (_bound) return _reqs != null;
            // _bound stays unset here, so the plugin table is checked again on the next call.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid)) return false;
            _bound = true;
            // Reflection names nested types with '+'.
            const string sd = "kg.ValheimEnchantmentSystem.Configs.SyncedData";
            Type data = Types.Find(sd);
            Type pair = Types.Find(sd + "+EnchantmentReqs");
            Type single = Types.Find(sd + "+SingleReq");
            _reqs = data != null ? AccessTools.Method(data, "GetReqs", new[] { typeof(string) }) : null;
            _normal = pair != null ? AccessTools.Field(pair, "enchant_prefab") : null;
            _blessed = pair != null ? AccessTools.Field(pair, "blessed_enchant_prefab") : null;
            _prefab = single != null ? AccessTools.Field(single, "prefab") : null;
            // _count is optional: it is not in the check below, and Count falls back to the
            // inventory when it is null.
            _count = AccessTools.Method(Types.Find("kg.ValheimEnchantmentSystem.EnchantmentMaterialService"),
                "CountAvailable");
            // Only _reqs is cleared, because it alone decides what Bind returns.
            if (_reqs == null || _normal == null || _blessed == null || _prefab == null)
            { _reqs = null; Log.Warn("Valheim Enchantment System found but its scroll data isn't where we look: scroll tiles off"); }
            return _reqs != null;
        }

        private static string _phrase;

        // its own line through the game's localisation; an unlocalised key comes back bracketed
        // and counts as a miss.
        internal static string Phrase
        {
            get
            {
                if (_phrase == null && Localization.instance != null)
                {
                    string l = Localization.instance.Localize("$enchantment_canbeenchantedwith");
                    // A miss is not cached, so each read retries until the localisation knows the
                    // key.
                    if (!l.StartsWith("[")) _phrase = l;
                }
                return _phrase;
            }
        }

        // the scroll prefabs that enchant this item, normal first then blessed.
        internal static List<GameObject> Scrolls(ItemDrop.ItemData item)
        {
            // The drop prefab's name is preferred; otherwise the prefab is looked up through the
            // shared item data.
            return Scrolls(item?.m_dropPrefab != null ? item.m_dropPrefab.name
                : item?.m_shared != null && ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(item.m_shared)?.name : null);
        }

        // the same, off the item's prefab name for rows with no ItemData (a forge hover).
        internal static List<GameObject> Scrolls(string prefab)
        {
            List<GameObject> list = new();
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null || !Bind()) return list;
            try
            {
                System.Object req = _reqs.Invoke(null, new object[] { prefab });
                // A null result means the item has no enchant requirements.
                if (req == null) return list;
                foreach (FieldInfo f in new[] { _normal, _blessed })
                {
                    System.Object recipe = f.GetValue(req);
                    string prefabName = recipe != null ? _prefab.GetValue(recipe) as string : null;
                    GameObject scroll = string.IsNullOrEmpty(prefabName) ? null : ObjectDB.instance.GetItemPrefab(prefabName);
                    // Only prefabs with an ItemDrop are kept, since ScrollTip reads m_itemData
                    // from them.
                    if (scroll != null && scroll.GetComponent<ItemDrop>() != null) list.Add(scroll);
                }
            }
            catch (Exception e) { Log.Warn("Valheim Enchantment System scrolls: " + (e.InnerException?.Message ?? e.Message)); _reqs = null; }
            return list;
        }

        // the enchant window's scroll slot gets the game's item tooltip for the scroll the
        // current item needs; everything added here is removed again when the ledger undoes.
        internal static void ScrollTip(GameObject tooltipPrefab, Ledger l)
        {
            if (tooltipPrefab == null || !Bind()) return;
            Type ui = Types.Find("kg.ValheimEnchantmentSystem.UI.VES_UI");
            Component view = AccessTools.Field(ui, "_view")?.GetValue(null) as Component;
            System.Object ctl = AccessTools.Field(ui, "_controller")?.GetValue(null);
            FieldInfo slotField = view != null ? AccessTools.Field(view.GetType(), "ScrollRoot") : null;
            Transform slot = view != null ? slotField?.GetValue(view) as Transform : null;
            // An existing UITooltip means this slot is already set up, so a second one is not
            // added.
            if (slot == null || ctl == null || slot.GetComponent<UITooltip>() != null) return;
            FieldInfo cur = AccessTools.Field(ctl.GetType(), "_currentItem");
            FieldInfo bless = AccessTools.Field(ctl.GetType(), "_useBless");
            if (cur == null || bless == null) return;
            // the item is picked every frame: the player's own copy when they carry one
            // (rolls and enchants included), else the prefab's.
            UITooltip tip = slot.gameObject.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = tooltipPrefab;
            ScrollTipSync sync = slot.gameObject.AddComponent<ScrollTipSync>();
            sync.Tip = tip;
            sync.Current = () =>
            {
                List<GameObject> scrolls = Scrolls(cur.GetValue(ctl) as ItemDrop.ItemData);
                if (scrolls.Count == 0) return null;
                // Blessed is index 1 only when both scrolls were found; with a single entry,
                // whichever kind it is, index 0 is used.
                GameObject scroll = scrolls[(bool)bless.GetValue(ctl) && scrolls.Count > 1 ? 1 : 0];
                Player p = Player.m_localPlayer;
                if (p != null)
                    foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                        if (it.m_dropPrefab != null && it.m_dropPrefab.name == scroll.name) return it;
                return scroll.GetComponent<ItemDrop>().m_itemData;
            };
            ItemTip.For(tip, () => sync.Item, -1);
            // Nothing to do on Do. The undo null-checks because Unity may already have destroyed
            // the slot or components with the window, and it also removes any ItemTip.Source on
            // the slot.
            l.Do(() => { }, () =>
            {
                if (sync != null) UnityEngine.Object.Destroy(sync);
                if (tip != null) UnityEngine.Object.Destroy(tip);
                ItemTip.Source source = slot != null ? slot.GetComponent<ItemTip.Source>() : null;
                if (source != null) UnityEngine.Object.Destroy(source);
            });
        }

        // keeps the tooltip on the current scroll, off when there is none.
        internal sealed class ScrollTipSync : MonoBehaviour
        {
            internal UITooltip Tip;
            internal Func<ItemDrop.ItemData> Current;
            internal ItemDrop.ItemData Item;
            private void Update()
            {
                if (Tip == null || Current == null) return;
                Item = Current();
                // Properties are written only on a change.
                if (Tip.enabled != (Item != null)) Tip.enabled = Item != null;
                if (Item != null)
                {
                    string name = Item.m_shared.m_name;
                    if (Tip.m_topic != name) Tip.m_topic = name;
                }
            }
        }

        // the player's own copies of a scroll: the mod's own count when it has one, else the inventory's.
        internal static int Count(GameObject scroll)
        {
            Player p = Player.m_localPlayer;
            if (p == null || scroll == null) return 0;
            if (_count != null)
            {
                // Any exception from the mod's count disables it for the session, and the
                // inventory sum is used from then on.
                try { return (int)_count.Invoke(null, new object[] { p, scroll.name }); }
                catch { _count = null; }
            }
            int n = 0;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == scroll.name) n += it.m_stack;
            return n;
        }
    }
}
