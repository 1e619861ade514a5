/*
 * Restricts a container to one item kind by storing a prefab name in the container's networked ZDO
 * under Key, where an empty string means no restriction. A Harmony prefix on
 * InventoryGui.OnSelectedItem refuses clicks that would put a disallowed item into the open chest.
 * BuildTile makes a UI tile that sets the rule from the item being dragged or clears it on a right
 * press, and TickTile redraws that tile only when the stored value changes. TickWorld rescans
 * nearby pieces at most once a second and keeps one floating icon per restricted container in
 * _marks, which Clear and Destroy tear down.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

// chests that take ONE kind of item - set by dropping an item onto the control tile
[HarmonyPatch]
static class ChestAssign
{
    internal const string Key = "elrivia.chestonly";
    /// <summary>
    /// Delegates that read the game's private fields by reference, so the prefix and the tile can
    /// see the drag state without reflection on each call.
    /// </summary>
    static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInv = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");

    internal static string Of(Container c)
    {
        // A null container or an invalid view gives "", so callers treat length 0 as unrestricted.
        var nv = c != null ? View(c) : null;
        return nv != null && nv.IsValid() ? nv.GetZDO().GetString(Key, "") : "";
    }

    // any client can set it: claim ownership first - a zdo write belonging to someone else is refused
    internal static void Set(Container c, string prefab)
    {
        var nv = c != null ? View(c) : null;
        // Does nothing when the view is not valid, so the rule is not written.
        if (nv == null || !nv.IsValid()) return;
        if (!nv.IsOwner()) nv.ClaimOwnership();
        // A null prefab is stored as "", which clears the rule.
        nv.GetZDO().Set(Key, prefab ?? "");
    }

    /// <summary>
    /// True when no rule is set, when there is no item, or when the item's drop prefab name matches
    /// exactly. With "Wood" stored, an item whose drop prefab is named "Wood" passes, and an item
    /// with no drop prefab is refused.
    /// </summary>
    internal static bool Allows(Container c, ItemDrop.ItemData it) =>
        Of(c) is not string want || want.Length == 0 || it == null || it.m_dropPrefab != null && it.m_dropPrefab.name == want;

    // the displayed name, the same string translations key on
    internal static string SharedName(Container c)
    {
        var want = Of(c);
        // Null when no rule is set, when ObjectDB is not ready, or when the prefab is not found.
        // Otherwise it is the untranslated shared name.
        return want.Length > 0 && ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(want)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null;
    }

    /// <summary>
    /// Falls back to the raw prefab name when the lookup fails.
    /// </summary>
    internal static string Name(string prefab) =>
        ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() is { } d
            ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : prefab;

    internal static Sprite Icon(string prefab) =>
        ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;

    // refuse a put the container does not allow
    [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    static bool Guard(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
    {
        var c = ChestPanel.Open;
        // Returning true lets the original method run unchanged while no restricted chest is open.
        if (c == null || Of(c).Length == 0 || grid == null) return true;
        var inv = c.GetInventory();
        var drag = DragItem(__instance);
        var dragInv = DragInv(__instance);
        ItemDrop.ItemData moving = null;
        // In each case, moving is the item that would land in the chest. It is the dragged item
        // dropped into the chest, the item swapped back when an item dragged out of the chest is
        // dropped on an occupied slot elsewhere, or the item moved into the chest by a Move click
        // from another grid.
        if (drag != null && grid.GetInventory() == inv && dragInv != inv) moving = drag;                    // putting
        else if (drag != null && dragInv == inv && grid.GetInventory() != inv && item != null) moving = item; // grabbing
        else if (drag == null && mod == InventoryGrid.Modifier.Move && grid.GetInventory() != inv && item != null) moving = item; // ctrl+click in
        // Returning false skips the original OnSelectedItem, so the refused click does nothing.
        if (moving == null || Allows(c, moving)) return true;

        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"This chest only takes {Name(Of(c))}");
        return false;
    }

    // ---- the control tile: drop an item here and this chest takes only that item
    internal static RectTransform BuildTile(RectTransform frame, ThemeData t)
    {
        var tile = Kit.Box(frame, "Only", Theme.C(t.raised), Theme.C(t.glassLine), 8f).Item1;
        _tile = tile.rectTransform;
        // Needed so the tile receives pointer presses.
        tile.raycastTarget = true;
        _tileIcon = Kit.Img(_tile, "I", null, Color.white, false);
        Kit.At(_tileIcon.rectTransform, 6, 4, 22, 22);
        _tileIcon.preserveAspect = true;
        _tileText = Kit.Text(_tile, "T", "", PriteVel.Fonts.Medium, 12, Theme.C(t.dim));
        _tileText.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
        _tileText.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        // A left press reads the item held in the drag slot and ignores the press when nothing is
        // dragged or the item has no drop prefab. A right press only clears a rule that exists.
        Press.On(tile.gameObject,
            () =>
            {
                var c = ChestPanel.Open;
                var gui = InventoryGui.instance;
                if (c == null || gui == null) return;
                var item = DragItem(gui);
                if (item == null || item.m_dropPrefab == null) return;
                Set(c, item.m_dropPrefab.name);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"This chest now only takes {Name(item.m_dropPrefab.name)}");
            },
            null,
            null).Right = () =>
            {
                var c = ChestPanel.Open;
                if (c == null || Of(c).Length == 0) return;
                Set(c, "");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "This chest takes anything again");
            };
        // Resetting the cache forces the next TickTile to redraw.
        _shown = null;
        return _tile;
    }

    static RectTransform _tile;
    static Image _tileIcon;
    static TextMeshProUGUI _tileText;
    static string _shown;

    internal static void TickTile(Container c, ThemeData t)
    {
        if (_tile == null) return;
        var want = c != null ? Of(c) : "";
        // The first call always draws, because _shown starts null and want is never null.
        if (want == _shown) return;
        _shown = want;
        var set = want.Length > 0;
        _tileIcon.sprite = set ? Icon(want) : null;
        // The icon is hidden when the sprite lookup fails, and the text still shows.
        _tileIcon.enabled = set && _tileIcon.sprite != null;
        _tileText.text = set ? $"Only {Name(want)}" : "Any item · drop one here";
        _tileText.color = set ? Color.white : Theme.C(t.mute);
        // The text is inset 32 with the icon and 10 without. For a 200-wide tile with a rule set,
        // the text starts at x 32 and is 162 wide.
        Kit.At(_tileText.rectTransform, set ? 32 : 10, 0, _tile.rect.width - (set ? 38 : 16), Reach);
    }

    // ---- the icon floats on the outside of the chest's front, facing outwards
    static float _scanAt;

    static void Front(Container c, out Vector3 pos, out Vector3 normal)
    {
        System.Func<Vector3, Vector3> inv = c.transform.InverseTransformPoint;
        // The front defaults to +z. The first child whose name contains "open" flips it to -z when
        // it sits more than 0.05 behind the origin.
        float out0 = 1f;
        foreach (var t in c.GetComponentsInChildren<Transform>(true))
            if (t.name.ToLowerInvariant().Contains("open")) { out0 = inv(t.position).z < -0.05f ? -1f : 1f; break; }

        // extents of everything in the chest's own frame - so the icon clears whatever was added in
        // front of the model. Lid and hinge parts are excluded
        var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = -min;
        // Only active mesh filters count, and lid or hinge parts named "open" are skipped.
        foreach (var mf in c.GetComponentsInChildren<MeshFilter>(false))
        {
            if (mf.sharedMesh == null || mf.name.ToLowerInvariant().Contains("open")) continue;
            var b = mf.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // The bits of i pick each corner's signs. For i=5, x is +, y is -, z is +.
                var corner = b.center + Vector3.Scale(b.extents, new Vector3(i % 2 < 1 ? -1 : 1, i % 4 < 2 ? -1 : 1, i < 4 ? -1 : 1));
                var p = inv(mf.transform.TransformPoint(corner));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }
        // When no mesh contributed, min is still above max, so a default box is used.
        if (min.x > max.x) { min = new Vector3(-0.5f, 0f, -0.5f); max = new Vector3(0.5f, 0.8f, 0.5f); }

        // hang it off the FRONT. sit it a little proud so it reads as a tag rather than an engraving
        var lp = new Vector3((min.x + max.x) / 2, min.y + (max.y - min.y) * 0.5f, (out0 < 0 ? min.z : max.z) + out0 * 0.06f);
        pos = c.transform.TransformPoint(lp);
        normal = c.transform.TransformDirection(new Vector3(0, 0, out0));
    }

    static readonly List<Piece> _near = new();
    /// <summary>
    /// The item string lets a changed rule be detected so the mark is rebuilt.
    /// </summary>
    static readonly Dictionary<Container, (Transform mark, SpriteRenderer sr, string item)> _marks = new();
    static Material _mat;

    const float Reach = 30f;

    internal static string Debug()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var kv in _marks)
            if (kv.Key != null && kv.Value.mark != null)
                sb.Append($"{kv.Key.name} at {kv.Key.transform.position} mark {kv.Value.mark.position} fwd {kv.Value.mark.forward} sprite {(kv.Value.sr.sprite != null ? kv.Value.sr.sprite.name : "none")} mat {(kv.Value.sr.sharedMaterial != null ? kv.Value.sr.sharedMaterial.shader.name : "none")} layer {kv.Value.mark.gameObject.layer} visible {kv.Value.sr.isVisible} enabled {kv.Value.sr.enabled} size {kv.Value.sr.bounds.size} cam {GameCamera.instance?.transform.position}; ");
        return sb.Length > 0 ? sb.ToString() : "no marks";
    }

    internal static void TickWorld()
    {
        var p = Player.m_localPlayer;
        var cam = GameCamera.instance;
        // Without a player or camera, every mark is removed.
        if (p == null || cam == null) { Clear(); return; }

        // Between scans the existing marks stay as they are.
        if (Time.time >= _scanAt)
        {
            _scanAt = Time.time + 1f;
            var live = new HashSet<Container>();
            _near.Clear();
            Piece.GetAllPiecesInRadius(p.transform.position, Reach, _near);
            foreach (var piece in _near)
            {
                var c = piece != null ? piece.GetComponentInChildren<Container>() : null;
                // A piece inside the radius can still own a container whose own position is beyond
                // Reach. Tombstones are excluded.
                if (c == null || c.GetComponent<TombStone>() != null || (c.transform.position - p.transform.position).sqrMagnitude > Reach * Reach) continue;
                var want = Of(c);
                if (want.Length == 0) continue;
                live.Add(c);

                // A missing key leaves cur at its default with a null mark, so a new mark is
                // built. A changed item or a destroyed mark also triggers a rebuild.
                if (!_marks.TryGetValue(c, out var cur) || cur.item != want || cur.mark == null)
                {
                    if (cur.mark != null) UnityEngine.Object.Destroy(cur.mark.gameObject);
                    var m = new GameObject("elrivia-chestmark");
                    var sr = m.AddComponent<SpriteRenderer>();
                    sr.sprite = Icon(want);
                    // One material is created lazily and shared by all marks.
                    _mat = _mat != null ? _mat : new Material(Shader.Find("Sprites/Default"));
                    sr.sharedMaterial = _mat;
                    var s = sr.sprite != null ? Mathf.Max(sr.sprite.bounds.size.x, sr.sprite.bounds.size.y) : 1f;
                    // Scales the sprite so its larger side is 0.4 world units. A 1.28-unit sprite
                    // gets scale 0.3125, and the 0.01 floor avoids dividing by zero.
                    m.transform.localScale = Vector3.one * (0.4f / Mathf.Max(0.01f, s));
                    Front(c, out var fp, out var fn);
                    m.transform.position = fp;
                    m.transform.rotation = Quaternion.LookRotation(-fn);
                    _marks[c] = (m.transform, sr, want);
                }
            }
            // The keys are copied first because removing entries while enumerating the dictionary
            // throws.
            foreach (var k in new List<Container>(_marks.Keys))
                if (k == null || !live.Contains(k))
                {
                    if (_marks[k].mark != null) UnityEngine.Object.Destroy(_marks[k].mark.gameObject);
                    _marks.Remove(k);
                }
        }
    }

    internal static void Clear()
    {
        foreach (var m in _marks.Values) if (m.mark != null) UnityEngine.Object.Destroy(m.mark.gameObject);
        _marks.Clear();
    }

    internal static void Destroy()
    {
        Clear();
        // Also drops the shared material and the tile reference, so TickTile does nothing until
        // BuildTile runs again.
        if (_mat != null) UnityEngine.Object.Destroy(_mat);
        _mat = null;
        _tile = null;
    }
}
