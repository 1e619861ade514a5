using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // A sample nameplate over a greyling, shown while arranging, so the nameplate
    // settings have something to show on. You reach it by picking the nameplates
    // on the list.
    static class NameplatePreview
    {
        internal const string Id = "nameplates";
        static RectTransform _root;

        internal static void Show(bool on)
        {
            // Hiding keeps the built objects for the next Show.
            if (!on) { if (_root != null) _root.gameObject.SetActive(false); return; }
            if (_root == null) Build();
            // Build can return without building, so this checks again. A later Show retries.
            if (_root != null) _root.gameObject.SetActive(true);
        }

        static void Build()
        {
            var hud = EnemyHud.instance;
            // Needs the game's nameplate template and the root canvas. Without them nothing is
            // built.
            if (hud == null || hud.m_baseHud == null || Root.Canvas == null) return;
            var t = Plugin.Instance.ThemeData;
            _root = Kit.At(Kit.Node(Root.Canvas.transform, "elrivia-nameplate-preview"), 300f, 300f, 200f, 190f);
            var c = _root.gameObject.AddComponent<Canvas>();
            // Sorted below the layout panels at 30610, so they draw over the preview.
            c.overrideSorting = true; c.sortingOrder = 30590;
            var card = Kit.Box(_root, "Card", Theme.C(t.glass), Theme.C(t.glassLine), 12f).Item1;
            Kit.Fill(card.rectTransform, 0f);
            // Without this the card took the mouse the instant it showed up.
            card.raycastTarget = false;
            var cap = Kit.Text(_root, "Caption", "NAMEPLATES", Fonts.Mono, 10f, Theme.C(t.mute));
            cap.characterSpacing = 8; cap.alignment = TMPro.TextAlignmentOptions.Center;
            Kit.At(cap.rectTransform, 0f, 168f, 200f, 14f);
            var img = Kit.Node(_root, "Creature").gameObject.AddComponent<RawImage>();
            img.raycastTarget = false;
            Kit.At(img.rectTransform, 40f, 52f, 120f, 120f);
            img.enabled = false;
            _root.gameObject.AddComponent<CreatureShot>().Into = img;
            var plate = Object.Instantiate(hud.m_baseHud, _root);
            plate.name = "Plate";
            // The clone is switched on, because the template may be inactive.
            plate.SetActive(true);
            // Only the scripts on the clone's root are removed, not those on its children.
            foreach (var mb in plate.GetComponents<MonoBehaviour>()) Object.Destroy(mb);
            var rt = (RectTransform)plate.transform;
            var top = new Vector2(0.5f, 1f);
            rt.anchorMax = top;
            rt.anchorMin = top;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Top centre of the card, 44 down.
            rt.anchoredPosition = new Vector2(0f, -44f);
            rt.localScale = Vector3.one;
            var nm = plate.transform.Find("Name")?.GetComponent<TMPro.TMP_Text>();
            if (nm != null) nm.text = "Greyling";
            // Not the point here and they cover the bar besides.
            foreach (var n in new[] { "Alerted", "Aware", "level_2", "level_3" })
            {
                var x = plate.transform.Find(n);
                if (x != null) x.gameObject.SetActive(false);
            }
            // A bar that takes the mouse while you are dragging one thing somewhere
            // else is a nameplate being in your way.
            foreach (var g in _root.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            Layout.Apply(Id, _root, 1f, true, false, null, false);
        }

        internal static void Destroy()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
            // Cleared at once because Destroy completes later. The next Show builds anew.
            _root = null;
        }
    }
}
