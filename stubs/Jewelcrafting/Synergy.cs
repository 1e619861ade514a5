// Stands in for Jewelcrafting's Synergy: the count of gem synergies of what the player wears, and the circle that lists them.
using System.Collections.Generic;
using System.Linq;
using ItemDataManager;
using TMPro;
using UnityEngine;

namespace Jewelcrafting
{
    public static class Synergy
    {
        /// <summary>A colour is a synergy once at least this many gems of it sit in what the player wears.</summary>
        internal const int GemsForSynergy = 2;

        /// <summary>The synergy display of the inventory window, once it is there.</summary>
        public static DisplaySynergyView activeSynergyDisplay;

        /// <summary>The gems of each colour in the sockets of what the player wears (merged gems count for both colours).</summary>
        internal static Dictionary<GemType, int> WornGems(Player player)
        {
            var count = new Dictionary<GemType, int>();
            if (player == null) return count;
            var worn = player.GetInventory().GetEquippedItems().ToList();
            Visual v = Visual.Of(player);
            if (v?.equippedNeckItem != null && !worn.Contains(v.equippedNeckItem)) worn.Add(v.equippedNeckItem);
            if (v?.equippedFingerItem != null && !worn.Contains(v.equippedFingerItem)) worn.Add(v.equippedFingerItem);
            foreach (ItemDrop.ItemData item in worn)
            {
                Socketable s = item.Data().Get<Socketable>();
                if (s == null || s is ItemBag) continue;
                foreach (SocketItem gem in s.socketedGems)
                    foreach (GemType t in ColoursOf(gem.Name))
                        count[t] = count.TryGetValue(t, out int n) ? n + 1 : 1;
            }
            return count;
        }

        private static IEnumerable<GemType> ColoursOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) yield break;
            if (MergedGemStoneSetup.mergedGemContents.TryGetValue(prefab, out List<GemType> merged))
            {
                foreach (GemType t in merged) yield return t;
                yield break;
            }
            GemInfo info = GemStoneSetup.GemInfos.Values.FirstOrDefault(g => g.Prefab == prefab);
            if (info != null) yield return info.Type;
        }

        public class DisplaySynergyView : MonoBehaviour
        {
            /// <summary>The circle listing the active synergies (hidden until opened).</summary>
            public GameObject synergyView;
            /// <summary>How many synergies are active.</summary>
            public TMP_Text text;

            /// <summary>Counts the synergies again and rebuilds the circle's rows, one per colour.</summary>
            public void RedrawSynergyCircle()
            {
                Dictionary<GemType, int> gems = WornGems(Player.m_localPlayer);
                List<KeyValuePair<GemType, int>> active = gems.Where(kv => kv.Value >= GemsForSynergy).OrderBy(kv => kv.Key).ToList();
                if (text != null) text.text = active.Count.ToString();
                if (synergyView == null) return;
                foreach (Transform row in synergyView.transform.Cast<Transform>().ToList()) Destroy(row.gameObject);
                foreach (KeyValuePair<GemType, int> kv in active)
                {
                    var row = new GameObject(kv.Key.ToString(), typeof(RectTransform), typeof(TextMeshProUGUI));
                    row.transform.SetParent(synergyView.transform, false);
                    row.GetComponent<TMP_Text>().text = kv.Key + " x" + kv.Value;
                }
            }

            private void Update()
            {
                // The count follows what is worn.
                if (text != null && Time.frameCount % 30 == 0) RedrawSynergyCircle();
            }

            internal static void Tick(InventoryGui gui)
            {
                if (activeSynergyDisplay != null || gui.m_player == null) return;
                var go = new GameObject("JC_SynergyDisplay", typeof(RectTransform));
                go.transform.SetParent(gui.m_player, false);
                var view = go.AddComponent<DisplaySynergyView>();
                var count = new GameObject("Count", typeof(RectTransform), typeof(TextMeshProUGUI));
                count.transform.SetParent(go.transform, false);
                view.text = count.GetComponent<TMP_Text>();
                view.synergyView = new GameObject("SynergyCircle", typeof(RectTransform));
                view.synergyView.transform.SetParent(go.transform, false);
                view.synergyView.SetActive(false);
                activeSynergyDisplay = view;
                view.RedrawSynergyCircle();
            }
        }
    }
}
