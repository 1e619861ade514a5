/*
 * Groups nearby pins on the zoomed-out large map into one badge each and hides the grouped pins.
 * It runs as a Harmony postfix after Minimap.UpdatePins. Apply rebuilds Groups and _grouped from
 * scratch on every pass. It then sets each pin's visibility, scale and name label, fits the pooled
 * badges with Badges, and can thin out overlapping labels. Badge objects are reused across passes
 * and destroyed only in Clear, which also turns every pin back on at unit scale.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Simplify-at-distance: when zoomed out on the large map, nearby pins fuse into one
    // badge (count + most common icon) at their centroid; players, pings, shouts, events and
    // area pins are untouched. Grouped members are only hidden from the map, every
    // <c>PinData</c> stays alive.
    internal static class MapClusters
    {
        /// <summary>
        /// These accessors reach the minimap's private pin list and its pin-update flag by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, System.Collections.Generic.List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, System.Collections.Generic.List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdate =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

        /// <summary>
        /// At is the mean UI anchored position and places the badge; World is the mean world
        /// position. Badges sets Badge to the pooled badge that shows this group.
        /// </summary>
        internal sealed class Group
        {
            internal readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
            internal Vector2 At;
            internal Vector3 World;
            internal RectTransform Badge;
        }

        /// <summary>
        /// Groups[i] is drawn by the pooled badge _badges[i].
        /// </summary>
        internal static readonly List<Group> Groups = new List<Group>();
        /// <summary>
        /// Every pin placed in a group of two or more; Apply hides these unless the pin is
        /// highlighted.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> _grouped = new HashSet<Minimap.PinData>();
        private static readonly List<(RectTransform root, TextMeshProUGUI count, Image icon)> _badges = new List<(RectTransform, TextMeshProUGUI, Image)>();
        private static Minimap.PinData _highlight;

        internal static Group Over;
        /// <summary>
        /// Badges are moved to last sibling in index order, so a higher index draws on top; walking
        /// backwards returns the topmost hit. The null camera means screen-space overlay
        /// coordinates.
        /// </summary>
        internal static MapClusters.Group Under(Vector2 ptr)
        {
            for (int i = Groups.Count - 1; i >= 0; i--)
                if (Groups[i].Badge != null && RectTransformUtility.RectangleContainsScreenPoint(Groups[i].Badge, ptr, null)) return Groups[i];
            return null;
        }
        // The focused tree node gets a larger scale so the map shows the selection.
        internal static Minimap.PinData Highlight
        {
            get => _highlight;
            // A repeated value does nothing. A new one sets the minimap's pin-update flag.
            set { if (_highlight == value) return; _highlight = value; if (Minimap.instance != null) PinUpdate(Minimap.instance) = true; }
        }

        /// <summary>
        /// Area pins, which have a positive world size, are left out along with the listed dynamic
        /// types.
        /// </summary>
        private static bool Groupable(Minimap.PinData p) =>
            p.m_type != Minimap.PinType.Player && p.m_type != Minimap.PinType.EventArea
            && p.m_type != Minimap.PinType.Ping && p.m_type != Minimap.PinType.RandomEvent
            && p.m_type != Minimap.PinType.Shout && p.m_worldSize <= 0f;

        internal static void Apply(Minimap m)
        {
            Groups.Clear();
            _grouped.Clear();
            // Large map with the styled look applied only.
            bool on = m.m_mode == Minimap.MapMode.Large && MapStyle.AppliedTo(m);
            // Grouping needs [Map] GroupPins and the zoom above 1.2x the minimum zoom; at 1.2x or
            // below every pin shows on its own even on the styled large map.
            bool grouping = on && Extras.GroupPins.Value && m.LargeZoom > m.m_minZoom * 1.2f; // only when zoomed out

            List<Minimap.PinData> all = Pins(m);
            if (grouping)
            {
                // The radius is 80% of the large pin size and is compared squared; a pin size of
                // 32 gives px 25.6 and r2 655.36.
                float px = m.m_pinSizeLarge * 0.8f;
                float r2 = px * px;
                var cand = new List<Minimap.PinData>();
                foreach (var p in all)
                    if (p.m_uiElement != null && Groupable(p) && !KindOff(p)) cand.Add(p);
                var seen = new HashSet<Minimap.PinData>();
                // Each unseen candidate seeds a group of the unseen candidates within the radius
                // of the seed, not of the centroid, so list order decides the clusters. The seed
                // itself always qualifies at distance zero.
                foreach (var p in cand)
                {
                    if (seen.Contains(p)) continue;
                    var g = new Group();
                    Vector2 c = p.m_uiElement.anchoredPosition;
                    foreach (var q in cand)
                        if (!seen.Contains(q) && (q.m_uiElement.anchoredPosition - c).sqrMagnitude <= r2) g.Pins.Add(q);
                    // A seed that ends up alone is not marked seen, so a later seed can still take
                    // it.
                    if (g.Pins.Count < 2) continue; // lone pins stay as-is
                    foreach (var q in g.Pins) { seen.Add(q); _grouped.Add(q); g.At += q.m_uiElement.anchoredPosition; g.World += q.m_pos; }
                    // Centroid example: pins at (0,0) and (10,20) give At (5,10).
                    g.At /= g.Pins.Count;
                    g.World /= g.Pins.Count;
                    Groups.Add(g);
                }
            }

            foreach (var p in all)
            {
                if (p.m_uiElement == null) continue;
                // A highlight counts only on the styled large map.
                bool hot = p == _highlight && on;
                // A pin whose kind is switched off stays hidden even when highlighted.
                bool show = !KindOff(p) && (!_grouped.Contains(p) || hot);
                if (p.m_uiElement.gameObject.activeSelf != show) p.m_uiElement.gameObject.SetActive(show);
                // The pin picked on the map keeps the 1.25 MapStyle draws it at.
                p.m_uiElement.localScale = hot ? Vector3.one * 1.5f : p == MapStyle.Picked ? Vector3.one * 1.25f : Vector3.one;
                GameObject nameGo = p.m_NamePinData?.PinNameGameObject;
                // && binds tighter than ||. The label is hidden whenever the pin is hidden. On the
                // hot pin it is switched on only if it is off and the name is non-empty.
                if (nameGo != null && (!show || hot && !nameGo.activeSelf && p.m_name.Length > 0))
                    nameGo.SetActive(show); // hidden pins lose their name; the focused one reveals it
                if (hot) p.m_uiElement.SetAsLastSibling();
            }
            Badges(m);
            // This runs last, so the label checks see the final activeSelf states.
            if (on && Cfg.HideOverlapNames.Value) HideOverlaps(all);
        }

        // Greedily hides labels that overlap ones already placed (the local player's own pins
        // first) so the canvas isn't a wall of overlapping text.
        private static readonly List<Rect> _taken = new List<Rect>();
        private static void HideOverlaps(List<Minimap.PinData> all)
        {
            _taken.Clear();
            // Pass 0 places pins with owner 0 and pass 1 places the rest; a label placed earlier
            // wins every clash.
            for (int pass = 0; pass < 2; pass++)
                foreach (var p in all)
                {
                    if ((p.m_ownerID != 0L) != (pass == 1)) continue; // own labels first, shared ones after
                    GameObject go = p.m_NamePinData?.PinNameGameObject;
                    if (go == null || !go.activeSelf) continue;
                    var txt = p.m_NamePinData.PinNameText;
                    var rt = p.m_NamePinData.PinNameRectTransform;
                    float s = rt.localScale.x;
                    float w = (txt != null ? txt.preferredWidth : 60f) * s;
                    float h = 16f * s;
                    // Example: scale 1 and a 50-wide text anchored at (100,200) give a rect at
                    // (75,170) of size 50×16, just below the anchor. Text width falls back to 60
                    // when there is no text component.
                    var r = new Rect(rt.anchoredPosition.x - w / 2f, rt.anchoredPosition.y - h - 14f * s, w, h);
                    bool clash = false;
                    foreach (var t in _taken) if (t.Overlaps(r)) { clash = true; break; }
                    // Only kept labels reserve space; a hidden label blocks nothing.
                    if (clash) go.SetActive(false); else _taken.Add(r);
                }
        }

        private static bool KindOff(Minimap.PinData p)
        {
            int k = PinKinds.Of(p);
            // A kind of 0 or below never counts as switched off.
            return k > 0 && PinKinds.Hidden.Contains(k);
        }

        private static void Badges(Minimap m)
        {
            ThemeData t = Plugin.Instance.ThemeData;
            for (int i = 0; i < Groups.Count; i++)
            {
                // The pool grows lazily to the largest group count seen so far.
                if (i >= _badges.Count) _badges.Add(MakeBadge(m, t));
                var (root, count, icon) = _badges[i];
                Group g = Groups[i];
                root.gameObject.SetActive(true);
                root.SetAsLastSibling();
                root.anchoredPosition = g.At;
                g.Badge = root;
                count.text = g.Pins.Count.ToString();
                ((RectTransform)count.transform.parent).sizeDelta = new Vector2(g.Pins.Count >= 10 ? 28f : 20f, 18f);
                icon.sprite = CommonIcon(g);
                // The image is disabled when no member has an icon, so no sprite-less image is
                // drawn.
                icon.enabled = icon.sprite != null;
            }
            // Spare badges are hidden, not destroyed, so a later pass can reuse them.
            for (int i = Groups.Count; i < _badges.Count; i++)
                if (_badges[i].root != null) _badges[i].root.gameObject.SetActive(false);
            // Over is kept only while it refers to a group in the current list.
            if (Over != null && !Groups.Contains(Over)) Over = null;
        }

        private static Sprite CommonIcon(Group g)
        {
            // Picks the most frequent non-null icon, and a tie goes to the icon that first reached
            // the count. For icons A,B,B,A: B reaches 2 first, so B wins.
            var votes = new Dictionary<Sprite, int>();
            Sprite best = null;
            int bestN = 0;
            foreach (var p in g.Pins)
            {
                if (p.m_icon == null) continue;
                votes.TryGetValue(p.m_icon, out int v);
                votes[p.m_icon] = ++v;
                if (v > bestN) { bestN = v; best = p.m_icon; }
            }
            return best;
        }

        private static (RectTransform, TextMeshProUGUI, Image) MakeBadge(Minimap m, ThemeData t)
        {
            var root = Kit.Img(m.m_pinRootLarge, "elrivia-group", Kit.Circle(), Theme.C(t.accent), raycast: false);
            // Among the badge parts only the root is a raycast target; the disk, icon and count
            // let hits pass through.
            root.raycastTarget = true;
            var rt = root.rectTransform;
            // Anchored at the parent's bottom-left corner, so g.At is measured from there.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(40f, 40f);
            var disk = Kit.Img(rt, "Disk", Kit.Circle(), new Color(0.06f, 0.06f, 0.07f, 0.92f), raycast: false);
            Kit.Fill(disk.rectTransform, 2f);
            var icon = Kit.Img(rt, "I", null, Color.white, raycast: false);
            Kit.Fill(icon.rectTransform, 8f);
            icon.preserveAspect = true;
            var pill = Kit.Panel(rt, "Pill", Theme.C(t.accent), 9f).rectTransform;
            // The count pill is centred on the badge's top-right corner, pulled 4 units inward.
            pill.anchorMin = pill.anchorMax = Vector2.one;
            pill.pivot = new Vector2(0.5f, 0.5f);
            pill.anchoredPosition = new Vector2(-4f, -4f);
            pill.sizeDelta = new Vector2(22f, 18f);
            var count = Kit.Text(pill, "N", "", Fonts.Bold, 12f, new Color(0.02f, 0.08f, 0.05f));
            count.alignment = TextAlignmentOptions.Center;
            Kit.Fill(count.rectTransform, 0f);
            return (rt, count, icon);
        }

        internal static void Clear()
        {
            // Destroys the pooled badge objects and resets every static collection and reference.
            foreach (var (root, _, _) in _badges) if (root != null) Object.Destroy(root.gameObject);
            _badges.Clear();
            Groups.Clear();
            _grouped.Clear();
            _highlight = null;
            Over = null;
            if (Minimap.instance == null) return;
            // Shows every pin again at unit scale; name labels are left as they are.
            foreach (var p in Pins(Minimap.instance))
                if (p.m_uiElement != null) { p.m_uiElement.gameObject.SetActive(true); p.m_uiElement.localScale = Vector3.one; }
        }
    }

    // Runs after the vanilla pass, which re-shows each pin.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    internal static class MapClustersAfterPins
    {
        /// <summary>
        /// Low priority runs this after postfixes of higher priority, so Apply sees their pin
        /// changes.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Minimap __instance) => MapClusters.Apply(__instance);
    }
}
