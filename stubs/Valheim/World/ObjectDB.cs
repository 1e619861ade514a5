// Stands in for Valheim's ObjectDB, Recipe, Piece, PieceTable and CraftingStation: the item and recipe tables, build pieces and the stations they need.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Rebuilds the by-name table from m_items (call again after adding items).</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var go in m_items)
            if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var go) && go != null) return go;
        foreach (var it in m_items)
            if (it != null && it.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = it;
                return it;
            }
        return null;
    }

    /// <summary>The item prefab whose item data is (or is named as) this shared data.</summary>
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData sharedData)
    {
        if (sharedData == null) return null;
        foreach (var go in m_items)
        {
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d != null && d.m_itemData.m_shared == sharedData) return go;
        }
        foreach (var go in m_items)
        {
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d != null && d.m_itemData.m_shared.m_name == sharedData.m_name) return go;
        }
        return null;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var list = new List<ItemDrop>();
        foreach (var go in m_items)
        {
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d != null && d.m_itemData.m_shared.m_itemType == type && go.name.StartsWith(startWith ?? "", StringComparison.Ordinal))
                list.Add(d);
        }
        return list;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        foreach (var r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        foreach (var r in m_resources)
            if (r.m_resItem != null) need += r.GetAmount(quality) * craftMultiplier;
        return m_amount;
    }

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation != null ? m_craftingStation : m_repairStation;

    /// <summary>A higher quality needs the station that many levels up from the recipe's own minimum.</summary>
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

public class Piece : MonoBehaviour, Hoverable
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100,
    }


    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        /// <summary>The first level costs m_amount; each higher quality costs m_amountPerLevel per level above the first.</summary>
        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1) return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    internal static readonly List<Piece> s_allPieces = new List<Piece>();

    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public List<PieceCategory> m_extraPlacementCategories = new List<PieceCategory>();
    public int m_comfort;
    public string m_dlc = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    private ZNetView m_nview;
    private long m_creator;

    public virtual void Awake()
    {
        if (!s_allPieces.Contains(this)) s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public virtual void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public long GetCreator() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : m_creator;

    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => Localization.instance.Localize(m_name);

}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public Piece.PieceCategory m_selectedCategory;
    public Vector2Int[] m_selectedPiece = new Vector2Int[(int)Piece.PieceCategory.All + 1];

    /// <summary>The pieces the player may build now, in table order.</summary>
    [NonSerialized] public List<Piece> m_availablePieces = new List<Piece>();

    /// <summary>
    /// The player and hideUnavailable arguments are ignored in this stub, so every enabled piece
    /// that passes the known-recipe check is listed even when none of its materials are at hand;
    /// Valheim's PieceTable uses them to hide the pieces the player cannot almost build.
    /// </summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (var go in m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p == null || !p.m_enabled) continue;
            if (!noPlacementCost && knownRecipies != null && !knownRecipies.Contains(p.m_name)) continue;
            m_availablePieces.Add(p);
        }
    }

    private static bool InCategory(Piece p, Piece.PieceCategory cat)
        => cat == Piece.PieceCategory.All || p.m_category == cat || p.m_category == Piece.PieceCategory.All
           || p.m_extraPlacementCategories.Contains(cat);

    public List<Piece> GetPiecesInSelectedCategory()
    {
        if (m_availablePieces.Count == 0) UpdateAvailable(null, Player.m_localPlayer, false, true);
        return m_availablePieces.Where(p => p != null && InCategory(p, m_selectedCategory)).ToList();
    }

    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;

    public void SetCategory(int index) => SetCategory((Piece.PieceCategory)index);

    public void SetCategory(Piece.PieceCategory category)
    {
        if (m_selectedCategory == category) return;
        m_selectedCategory = category;
    }

    public Vector2Int GetSelectedIndex() => m_selectedPiece[Mathf.Clamp((int)m_selectedCategory, 0, m_selectedPiece.Length - 1)];

    public void SetSelected(Vector2Int p)
    {
        m_selectedPiece[Mathf.Clamp((int)m_selectedCategory, 0, m_selectedPiece.Length - 1)] = p;
    }

    /// <summary>The selected piece: the one at the selected cell of a 13-wide grid over the category's pieces.</summary>
    public Piece GetSelectedPiece()
    {
        List<Piece> list = GetPiecesInSelectedCategory();
        Vector2Int sel = GetSelectedIndex();
        int i = sel.y * 13 + sel.x;
        return i >= 0 && i < list.Count ? list[i] : null;
    }

    public bool GetPieceIndex(Piece p, out Vector2Int index, out int category)
    {
        if (m_availablePieces.Count == 0) UpdateAvailable(null, Player.m_localPlayer, false, true);
        if (p != null)
        {
            var cats = new List<Piece.PieceCategory> { p.m_category };
            cats.AddRange(p.m_extraPlacementCategories);
            foreach (var cat in cats)
            {
                List<Piece> list = m_availablePieces.Where(x => x != null && InCategory(x, cat)).ToList();
                int i = list.FindIndex(x => x == p || x.m_name == p.m_name);
                if (i < 0) continue;
                index = new Vector2Int(i % 13, i / 13);
                category = (int)cat;
                return true;
            }
        }
        index = Vector2Int.zero;
        category = 0;
        return false;
    }

}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    internal static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    public bool m_showBasicRecipies;
    public bool m_upgrader;
    public float m_useDistance = 2f;
    public List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_allStations.Contains(this)) s_allStations.Add(this);
    }

    private void OnDestroy() => s_allStations.Remove(this);

    /// <summary>The nearest station of that name whose build range covers the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        float bestD = float.MaxValue;
        foreach (var s in s_allStations)
        {
            if (s == null || s.m_name != name) continue;
            float d = Vector3.Distance(s.transform.position, point);
            if (d <= s.GetStationBuildRange() && d < bestD)
            {
                best = s;
                bestD = d;
            }
        }
        return best;
    }

    public float GetStationBuildRange() => m_rangeBuild + (GetLevel() - 1) * m_extraRangePerLevel;

    /// <summary>The station's level: one, plus each extension placed for it.</summary>
    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? m_attachedExtensions.Count(e => e != null) : 0);

    public bool InUseDistance(Humanoid human)
        => human != null && Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    /// <summary>Whether the player can craft here; the roof and fire checks have no world to look at, so they pass.</summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (player == null) return false;
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player p)) return false;
        if (!InUseDistance(p) || !CheckUsable(p, true)) return false;
        p.SetCraftingStation(this);
        InventoryGui.instance?.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public ZNetView GetNView() => m_nview;
}

/// <summary>Stands in for Valheim's StationExtension: a piece that raises a nearby station's level.</summary>
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public bool m_stack;
}
