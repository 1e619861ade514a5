// Stands in for Jewelcrafting's gem tables (GemStoneSetup, MergedGemStoneSetup): the gems, uncut gems, shards and merged gems it adds, as item prefabs, and its socket tooltip prefab.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jewelcrafting
{
    public enum GemType { Red, Blue, Green, Yellow, Purple, Orange, Black }

    /// <summary>A cut gem: its prefab, colour and tier (1 simple, 2 advanced, 3 perfect).</summary>
    public class GemInfo
    {
        public string Prefab;
        public GemType Type;
        public int Tier;
    }

    public static class GemStoneSetup
    {
        /// <summary>Cut gems by their item name (m_shared.m_name).</summary>
        public static readonly Dictionary<string, GemInfo> GemInfos = new Dictionary<string, GemInfo>();
        /// <summary>The uncut gem prefab of each colour.</summary>
        public static readonly Dictionary<GemType, GameObject> uncutGems = new Dictionary<GemType, GameObject>();
        /// <summary>The shard prefab of each colour.</summary>
        public static readonly Dictionary<GemType, GameObject> shardColors = new Dictionary<GemType, GameObject>();
        /// <summary>The panel that lists an item's sockets: "Bkg (1)/TrannyHoles/Transmute_Text_1..11", each with "Border/Transmute_1".</summary>
        public static GameObject SocketTooltip;

        internal const int MostSockets = 11;

        internal static readonly Dictionary<GemType, Color> Colours = new Dictionary<GemType, Color>
        {
            [GemType.Red] = new Color(0.85f, 0.15f, 0.15f, 1f),
            [GemType.Blue] = new Color(0.2f, 0.35f, 0.9f, 1f),
            [GemType.Green] = new Color(0.2f, 0.75f, 0.3f, 1f),
            [GemType.Yellow] = new Color(0.95f, 0.85f, 0.2f, 1f),
            [GemType.Purple] = new Color(0.6f, 0.25f, 0.8f, 1f),
            [GemType.Orange] = new Color(0.95f, 0.55f, 0.15f, 1f),
            [GemType.Black] = new Color(0.15f, 0.15f, 0.15f, 1f),
        };

        internal static readonly string[] TierNames = { "", "Simple", "Advanced", "Perfect" };

        /// <summary>Every item prefab Jewelcrafting adds (gems, uncut gems, shards, merged gems, jewellery).</summary>
        internal static readonly List<GameObject> Items = new List<GameObject>();
        /// <summary>The gemcutter's recipes (gems of each tier, shards, necklaces and rings), made once ObjectDB is there.</summary>
        internal static readonly List<(string result, string from, int amount)> Cuts = new List<(string, string, int)>();

        private static Transform _holder;

        /// <summary>Makes the item prefabs and the tooltip panel, once.</summary>
        internal static void Setup(Transform holder)
        {
            if (_holder != null) return;
            // After a fresh engine the old prefabs are gone: the tables are made again.
            _holder = holder;
            GemInfos.Clear();
            uncutGems.Clear();
            shardColors.Clear();
            MergedGemStoneSetup.mergedGemContents.Clear();
            Items.Clear();
            Cuts.Clear();
            foreach (GemType type in Enum.GetValues(typeof(GemType)))
            {
                uncutGems[type] = MakeItem("JC_Uncut_" + type, "Uncut " + type.ToString().ToLower() + " gem", type, ItemDrop.ItemData.ItemType.Material);
                shardColors[type] = MakeItem("JC_Shard_" + type, type + " shard", type, ItemDrop.ItemData.ItemType.Material);
                for (int tier = 1; tier <= 3; tier++)
                {
                    string prefab = "JC_Gem_" + type + "_" + tier;
                    GameObject go = MakeItem(prefab, TierNames[tier] + " " + type.ToString().ToLower() + " gem", type, ItemDrop.ItemData.ItemType.Material);
                    GemInfos[go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name] = new GemInfo { Prefab = prefab, Type = type, Tier = tier };
                    // A simple gem is cut from an uncut one; each next tier from two of the tier below.
                    Cuts.Add(tier == 1 ? (prefab, "JC_Uncut_" + type, 1) : (prefab, "JC_Gem_" + type + "_" + (tier - 1), 2));
                }
                // Shards are broken from an uncut gem; necklaces and rings are set with a simple gem.
                Cuts.Add(("JC_Shard_" + type, "JC_Uncut_" + type, 1));
                MakeItem("JC_Necklace_" + type, type + " necklace", type, ItemDrop.ItemData.ItemType.Utility);
                MakeItem("JC_Ring_" + type, type + " ring", type, ItemDrop.ItemData.ItemType.Utility);
                Cuts.Add(("JC_Necklace_" + type, "JC_Gem_" + type + "_1", 1));
                Cuts.Add(("JC_Ring_" + type, "JC_Gem_" + type + "_1", 1));
            }
            // Merged gems hold two colours at once.
            GemType[] all = (GemType[])Enum.GetValues(typeof(GemType));
            for (int a = 0; a < all.Length; a++)
                for (int b = a + 1; b < all.Length; b++)
                {
                    string prefab = "JC_Merged_" + all[a] + "_" + all[b];
                    MakeItem(prefab, "Merged " + all[a].ToString().ToLower() + " and " + all[b].ToString().ToLower() + " gem", all[a], ItemDrop.ItemData.ItemType.Material);
                    MergedGemStoneSetup.mergedGemContents[prefab] = new List<GemType> { all[a], all[b] };
                }
            SocketTooltip = MakeTooltip(holder);
        }

        private static GameObject MakeItem(string prefab, string name, GemType type, ItemDrop.ItemData.ItemType itemType)
        {
            var go = new GameObject(prefab);
            go.transform.SetParent(_holder, false);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = name;
            s.m_itemType = itemType;
            s.m_maxStackSize = itemType == ItemDrop.ItemData.ItemType.Utility ? 1 : 50;
            s.m_weight = 0.1f;
            s.m_icons = new[] { Icon(Colours[type]) };
            drop.m_itemData.m_dropPrefab = go;
            Items.Add(go);
            return go;
        }

        /// <summary>A plain square of the gem's colour.</summary>
        private static Sprite Icon(Color c)
        {
            var tex = new Texture2D(8, 8);
            var pixels = new Color[64];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        }

        private static GameObject MakeTooltip(Transform holder)
        {
            var root = new GameObject("JC_ItemTooltip", typeof(RectTransform));
            root.transform.SetParent(holder, false);
            var bkg = new GameObject("Bkg (1)", typeof(RectTransform), typeof(Image));
            bkg.transform.SetParent(root.transform, false);
            var holes = new GameObject("TrannyHoles", typeof(RectTransform));
            holes.transform.SetParent(bkg.transform, false);
            for (int i = 1; i <= MostSockets; i++)
            {
                var slot = new GameObject("Transmute_Text_" + i, typeof(RectTransform), typeof(TextMeshProUGUI));
                slot.transform.SetParent(holes.transform, false);
                ((RectTransform)slot.transform).anchoredPosition = new Vector2(0f, -30f * (i - 1));
                var border = new GameObject("Border", typeof(RectTransform), typeof(Image));
                border.transform.SetParent(slot.transform, false);
                var icon = new GameObject("Transmute_1", typeof(RectTransform), typeof(Image));
                icon.transform.SetParent(border.transform, false);
                slot.SetActive(false);
            }
            var note = new GameObject("Transmute_Press_Interact", typeof(RectTransform), typeof(TextMeshProUGUI));
            note.transform.SetParent(bkg.transform, false);
            note.SetActive(false);
            return root;
        }
    }

    public static class MergedGemStoneSetup
    {
        /// <summary>Merged gems by prefab name: the colours each holds.</summary>
        public static readonly Dictionary<string, List<GemType>> mergedGemContents = new Dictionary<string, List<GemType>>();
    }
}
