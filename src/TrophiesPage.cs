/*
 * Builds the Book's trophies page: a nine-column grid of every trophy item with an icon, owned
 * ones lit and missing ones darkened. A collected count sits above the grid and a detail strip for
 * the selected trophy sits below it. Tick compares the owned-trophy count and selection with the
 * last build, and it rebuilds the count, grid and detail only when they differ. Clicking a tile
 * changes the selection and clears the signature to force that rebuild.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace PriteVel;

internal sealed class TrophiesPage
{
    internal readonly RectTransform Root;
    private readonly ThemeData _t;
    private readonly RectTransform _grid, _detail;
    private readonly TextMeshProUGUI _count;
    private string _sel;          // trophy prefab name

    /// <summary>
    /// Signature of the owned-trophy count and selection from the last build; null forces a
    /// rebuild.
    /// </summary>
    private string _key;

    /// <summary>
    /// Every trophy item that has an icon, sorted by its trophy position
    /// (row, then column), then by prefab name.
    /// </summary>
    private static List<ItemDrop> All()
    {
        var list = new List<ItemDrop>();
        foreach (var go in ObjectDB.instance.m_items)
        {
            // Unity's overloaded bool check skips destroyed or missing prefabs.
            var id = go ? go.GetComponent<ItemDrop>() : null;
            // Only items of trophy type with at least one icon are kept.
            if (id != null && id.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                && id.m_itemData.m_shared.m_icons.Length > 0) list.Add(id);
        }
        // Ordering by trophy position puts the grid in the game's own trophy layout; the name
        // tie-break keeps trophies with the same position in a stable order between rebuilds.
        // Trophies nothing in the world can give are left out when the setting asks.
        return Unobtainable.Trophies(list.OrderBy(d => d.m_itemData.m_shared.m_trophyPos.y)
                   .ThenBy(d => d.m_itemData.m_shared.m_trophyPos.x)
                   .ThenBy(d => d.name).ToList());
    }

    internal TrophiesPage(RectTransform parent, ThemeData t)
    {
        _t = t;
        Root = Kit.Fill(Kit.Node(parent, "Trophies"));

        var title = Kit.Text(Root, "Title", "Trophies", Fonts.Norse, 24f, Theme.C(t.text));
        title.alignment = TextAlignmentOptions.Center;
        Kit.At(title.rectTransform, 0, 0, 642f, 38f);
        Kit.Heading(title, 6f, Theme.C(t.accent));
        var line = Kit.Img(Root, "Line", color: Theme.C(t.glassLine));
        Kit.At(line.rectTransform, -14f, 44f, 670f, 1f);
        Knots.Divider(line, false, Theme.C(t.accent));

        _count = Kit.Text(Root, "Count", "", Fonts.Mono, 11f, Theme.C(t.mute));
        _count.characterSpacing = 8f; _count.richText = true;
        Kit.At(_count.rectTransform, 18, 60, 606, 14f);

        _grid = Pages.Scroll(Root, 18, 84f, 606, 618f);
        var line2 = Kit.Img(Root, "Line2", color: Theme.C(t.glassLine));
        Kit.At(line2.rectTransform, -14f, 710f, 670f, 1f);
        _detail = Kit.At(Kit.Node(Root, "Detail"), 18, 720f, 606, 66f);
    }

    internal void Tick()
    {
        var p = Player.m_localPlayer;
        if (p == null || ObjectDB.instance == null) return;

        // Owned trophies as a set of names, matched against each item's GameObject name.
        var have = new HashSet<string>(p.GetTrophies());
        var key = $"{have.Count}|{_sel}";
        if (key == _key) return;
        _key = key;

        var all = All();
        // The initial selection is the first owned trophy in grid order, else the first trophy,
        // else null on an empty list.
        _sel ??= all.FirstOrDefault(d => have.Contains(d.name))?.name ?? all.FirstOrDefault()?.name;
        int got = all.Count(d => have.Contains(d.name));
        // Example: 12 owned of 40 reads "12 OF 40 COLLECTED"; the tail is tinted with the mute
        // colour through a rich-text tag.
        _count.text = $"{got} OF {all.Count} COLLECTED   <color=#{ColorUtility.ToHtmlStringRGB(Theme.C(_t.mute))}>· MISSING ONES ARE DARK</color>";

        foreach (Transform c in _grid) Object.Destroy(c.gameObject);
        for (int i = 0; i < all.Count; i++)
        {
            var d = all[i];
            bool owned = have.Contains(d.name), chosen = d.name == _sel;
            var (b, fill) = Kit.Box(_grid, d.name, Theme.C(_t.raised), Theme.C(chosen ? _t.accent : _t.glassLine), 9f);
            // Nine tiles per row on a 68-unit pitch: index 10 goes to column 1, row 1, at (68,
            // 68).
            Kit.At(b.rectTransform, (i % 9) * 68f, (i / 9) * 68f, 62f, 62f);
            // Missing trophies draw their icon in translucent black, as a silhouette.
            var ic = Kit.Img(b.rectTransform, "I", d.m_itemData.GetIcon(), owned ? Color.white : new Color(0, 0, 0, 0.55f), false);
            Kit.At(ic.rectTransform, 6, 6, 50, 50); ic.preserveAspect = true;
            b.raycastTarget = true;
            string name = d.name;
            b.gameObject.AddComponent<Button>().onClick.AddListener(() => { _sel = name; _key = null; });
        }
        // The row count is rounded up: 19 trophies give (19 + 8) / 9 = 3 rows, 204 units tall.
        _grid.sizeDelta = new Vector2(0f, ((all.Count + 8) / 9) * 68f);

        foreach (Transform c in _detail) Object.Destroy(c.gameObject);
        var sel = all.FirstOrDefault(d => d.name == _sel);
        // A selection that is not in the current list leaves the detail strip empty.
        if (sel == null) return;
        bool owned2 = have.Contains(sel.name);
        var ic2 = Kit.Img(_detail, "I", sel.m_itemData.GetIcon(), owned2 ? Color.white : new Color(0, 0, 0, 0.55f), false);
        Kit.At(ic2.rectTransform, 0, 5, 56, 56); ic2.preserveAspect = true;
        string nm = Localization.instance.Localize(sel.m_itemData.m_shared.m_name);
        // Unowned trophies hide their name and show a hint instead.
        Kit.At(Kit.Text(_detail, "N", owned2 ? nm : "Not found yet", Fonts.Bold, 15f, Color.white).rectTransform, 68, 12, 520, 22);
        Kit.At(Kit.Text(_detail, "S", owned2 ? "Hang it on an item stand to show it off."
                                            : "Kill this creature and carry its trophy to add it.",
                        Fonts.Medium, 12.5f, Theme.C(_t.mute)).rectTransform, 68, 36, 520, 18);
    }
}
