/*
 * Reaches the enchantment plugin by reflection: Bind resolves its members once and caches them in
 * static fields that the other methods share. Scrolls asks the plugin's requirements for an item
 * and turns them into normal and blessed scroll prefabs. ScrollTip attaches a tooltip and a
 * ScrollTipSync to the plugin's scroll slot; each frame the sync re-runs Scrolls for the selected
 * item and feeds the tooltip. Count sums a scroll for the local player. A reflection failure
 * clears the cached member, so later calls fall back or return nothing instead of throwing again.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection;
using BepInEx.Bootstrap; using HarmonyLib; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering; using UnityEngine.SceneManagement; using UnityEngine.UI; using TMPro;
using ItemTip = PriteVel.ItemTip;
using UITooltip = UITooltip;

namespace PriteVel
{
    // Valheim Enchantment System (kg.ValheimEnchantmentSystem), reached by reflection: the scrolls
    // that can enchant an item, how many of them the player holds, and a tooltip on its scroll slot.
    internal static class Ves
    {
        internal const string Guid = "kg.ValheimEnchantmentSystem";
        static bool _bound; static MethodInfo _reqs; static MethodInfo _count;
        static FieldInfo _normal, _blessed, _prefab;
        static bool Bind()
        {
            // Once bound, later calls only report whether _reqs survived; before the plugin is
            // loaded _bound stays false, so the lookup is retried.
            if (_bound) return _reqs != null;
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) return false;
            _bound = true;
            var cfg = Types.Find("kg.ValheimEnchantmentSystem.Configs.SyncedData");
            var reqs = Types.Find("kg.ValheimEnchantmentSystem.Configs.SyncedData+EnchantmentReqs");
            var one = Types.Find("kg.ValheimEnchantmentSystem.Configs.SyncedData+SingleReq");
            _reqs = cfg != null ? AccessTools.Method(cfg, "GetReqs", new[] { typeof(string) }) : null;
            _normal = reqs != null ? AccessTools.Field(reqs, "enchant_prefab") : null;
            _blessed = reqs != null ? AccessTools.Field(reqs, "blessed_enchant_prefab") : null;
            _prefab = one != null ? AccessTools.Field(one, "prefab") : null;
            // Optional: when the service type or method is missing, _count stays null and Count
            // sums inventory stacks instead.
            _count = AccessTools.Method(Types.Find("kg.ValheimEnchantmentSystem.EnchantmentMaterialService"), "CountAvailable");
            if (_reqs == null || _normal == null || _blessed == null || _prefab == null)
            {
                // Bind's result is taken from _reqs, so one missing member turns every scroll
                // lookup off.
                _reqs = null;
                Log.Warn("Valheim Enchantment System found but its scroll data isn't where we look: scroll tiles off");
            }
            return _reqs != null;
        }

        // The mod's own localized phrase, cached once its translation resolves.
        internal static string Phrase
        {
            get
            {
                if (_phrase == null && Localization.instance != null)
                {
                    var p = Localization.instance.Localize("$enchantment_canbeenchantedwith");
                    // A result starting with '[' is treated as not yet translated and left
                    // uncached, so the next read tries again.
                    if (!p.StartsWith("[")) _phrase = p;
                }
                return _phrase;
            }
        }
        static string _phrase;

        // The normal and blessed scrolls for this item, normal first. Found by the drop prefab's
        // name, else by the prefab ObjectDB holds for the item's shared data.
        internal static List<GameObject> Scrolls(ItemDrop.ItemData item)
        {
            // The drop prefab's name wins; a null item or no ObjectDB gives a null name, which
            // yields an empty list.
            return Scrolls(item?.m_dropPrefab != null ? item.m_dropPrefab.name
                : item?.m_shared != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item.m_shared)?.name : null);
        }

        internal static List<GameObject> Scrolls(string prefab)
        {
            var list = new List<GameObject>();
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null || !Bind()) return list;
            try
            {
                // GetReqs is static, hence the null target. Any exception below clears _reqs, so
                // later calls return an empty list.
                var r = _reqs.Invoke(null, new object[] { prefab });
                if (r == null) return list;
                // Normal is read before blessed, so with both found index 0 is normal and 1 is
                // blessed; if only blessed resolves it sits at index 0.
                foreach (var field in new[] { _normal, _blessed })
                {
                    var one = field.GetValue(r);
                    var id = one != null ? _prefab.GetValue(one) as string : null;
                    var go = string.IsNullOrEmpty(id) ? null : ObjectDB.instance.GetItemPrefab(id);
                    // Only prefabs that carry an ItemDrop are kept, since callers read its item
                    // data.
                    if (go != null && go.GetComponent<ItemDrop>() != null) list.Add(go);
                }
            }
            catch (Exception e) { Log.Warn("Valheim Enchantment System scrolls: " + (e.InnerException?.Message ?? e.Message)); _reqs = null; }
            return list;
        }

        // A tooltip on the mod's scroll slot showing the scroll for its selected item (the blessed
        // one when chosen); the ledger removes it again.
        internal static void ScrollTip(GameObject tooltipPrefab, Ledger l)
        {
            if (tooltipPrefab == null || !Bind()) return;
            var ts = Types.Find("kg.ValheimEnchantmentSystem.UI.VES_UI");
            var view = AccessTools.Field(ts, "_view")?.GetValue(null) as Component;
            var ctl = AccessTools.Field(ts, "_controller")?.GetValue(null);
            var slot = view != null ? AccessTools.Field(view.GetType(), "ScrollRoot")?.GetValue(view) as Transform : null;
            // An existing UITooltip on the slot means one was already attached, so nothing is
            // added twice.
            if (slot == null || ctl == null || slot.GetComponent<UITooltip>() != null) return;
            var cur = AccessTools.Field(ctl.GetType(), "_currentItem");
            var bless = AccessTools.Field(ctl.GetType(), "_useBless");
            if (cur == null || bless == null) return;
            var tip = slot.gameObject.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = tooltipPrefab;
            var sync = slot.gameObject.AddComponent<ScrollTipSync>();
            sync.Tip = tip;
            sync.Current = () =>
            {
                var l2 = Scrolls(cur.GetValue(ctl) as ItemDrop.ItemData);
                if (l2.Count == 0) return null;
                // The blessed scroll is picked only when _useBless is set and both were found;
                // with one scroll and bless on, index 0 is used.
                var scroll = l2[(bool)bless.GetValue(ctl) && l2.Count > 1 ? 1 : 0];
                // prefer the copy in the player's own inventory
                var p = Player.m_localPlayer;
                // A matching stack from the inventory is returned before the prefab's own item
                // data.
                if (p != null) foreach (var it in p.GetInventory().GetAllItems())
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name == scroll.name) return it;
                return scroll.GetComponent<ItemDrop>().m_itemData;
            };
            // ItemTip reads sync.Item, which ScrollTipSync.Update refreshes each frame.
            ItemTip.For(tip, () => sync.Item);
            // The second action undoes this method: it destroys the sync, the tooltip and any
            // ItemTip.Source on the slot.
            l.Do(() => { }, () =>
            {
                if (sync != null) UnityEngine.Object.Destroy(sync);
                if (tip != null) UnityEngine.Object.Destroy(tip);
                var src = slot != null ? slot.GetComponent<ItemTip.Source>() : null;
                if (src != null) UnityEngine.Object.Destroy(src);
            });
        }

        // How many of one scroll the player has: the mod's own count when it offers one, else the
        // stacks in the player's inventory.
        internal static int Count(GameObject scroll)
        {
            var p = Player.m_localPlayer;
            if (p == null || scroll == null) return 0;
            // A failed invoke nulls _count, so later calls go straight to the inventory sum.
            if (_count != null) { try { return (int)_count.Invoke(null, new object[] { p, scroll.name }); } catch { _count = null; } }
            int n = 0;
            foreach (var it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == scroll.name) n += it.m_stack;
            return n;
        }

        // Keeps the tooltip on the current scroll each frame, disabled while there is none.
        internal sealed class ScrollTipSync : MonoBehaviour
        {
            internal UITooltip Tip;
            internal Func<ItemDrop.ItemData> Current;
            internal ItemDrop.ItemData Item;
            void Update()
            {
                if (Tip == null || Current == null) return;
                Item = Current();
                // Properties are written only when they change; with no current scroll the tooltip
                // is disabled.
                if (Tip.enabled != (Item != null)) Tip.enabled = Item != null;
                if (Item != null) { var t = Item.m_shared.m_name; if (Tip.m_topic != t) Tip.m_topic = t; }
            }
        }
    }
}
