/*
 * Builds and refreshes the Book's texts page: a scrolling list of the player's known texts on the
 * left and the chosen text on the right. Tick rebuilds the page only when the count of known texts
 * or the selection changes. Entries from another mod's texts panel get their own rows. Clicking
 * one opens the game's TextsDialog, hides its frame pieces and lets FollowEmbed rescale and place
 * it over the page each tick until the back button, a closed frame or a hidden page calls Unembed.
 * Embed, Hide and Unembed share the hidden-object list and _embedIn, which also makes Tick skip
 * its own rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using static TextsDialog;

namespace PriteVel;

internal sealed class TextsPage
{
    internal readonly RectTransform Root;
    private readonly ThemeData _t;
    private readonly RectTransform _list, _body;
    /// <summary>
    /// _sel is the selected text's key; _key is the count-and-selection signature of the last
    /// build, and setting it to null forces the next Tick to rebuild.
    /// </summary>
    private string _sel, _key;

    // Plumbing for showing another mod's own texts panel inside the Book.
    private static readonly MethodInfo UpdateList = AccessTools.Method(typeof(TextsDialog), "UpdateTextsList");
    /// <summary>
    /// Looked up once by name through reflection; both methods are called with ?. so a missing one
    /// is skipped rather than throwing. Texts reads the dialog's private m_texts list.
    /// </summary>
    private static readonly MethodInfo ShowText = AccessTools.Method(typeof(TextsDialog), "ShowText", new[] { typeof(TextInfo) });
    private static readonly AccessTools.FieldRef<TextsDialog, List<TextInfo>> Texts = AccessTools.FieldRefAccess<TextsDialog, List<TextInfo>>("m_texts");

    internal TextsPage(RectTransform parent, ThemeData t)
    {
        _t = t;
        Root = Kit.Fill(Kit.Node(parent, "Texts"));

        var title = Kit.Text(Root, "Title", "Texts", Fonts.Norse, 24f, Theme.C(t.text));
        title.alignment = TextAlignmentOptions.Center;
        Kit.At(title.rectTransform, 0, 0, 642f, 38f);
        Kit.Heading(title, 6f, Theme.C(t.accent));
        var line = Kit.Img(Root, "Line", color: Theme.C(t.glassLine));
        Kit.At(line.rectTransform, -14f, 44f, 670f, 1f);
        Knots.Divider(line, false, Theme.C(t.accent));

        _list = Pages.Scroll(Root, 0, 54f, 220f, 732f);
        var vline = Kit.Img(Root, "VLine", color: Theme.C(t.glassLine));
        Kit.At(vline.rectTransform, 228, 45f, 1f, 745f);
        _body = Pages.Scroll(Root, 246, 62f, 392f, 724f);
        // Kept so Embed and Unembed can hide and restore the divider together with the two scroll
        // areas.
        _vline = vline.rectTransform;

        var (back, _) = Kit.Box(Root, "Back", Theme.C(t.raised), Theme.C(t.line2), 8f);
        Kit.At(back.rectTransform, 0, 6f, 86f, 28f);
        back.raycastTarget = true;
        var backText = Kit.Text(back.rectTransform, "T", "‹ Texts", Fonts.Medium, 13f, Theme.C(t.text));
        backText.alignment = TextAlignmentOptions.Center;
        Kit.Fill(backText.rectTransform);
        // Leaves the embedded panel and also deactivates the dialog.
        back.gameObject.AddComponent<Button>().onClick.AddListener(() => Unembed(close: true));
        _back = back.rectTransform;
        Notices.OnTop(_back);
        // GraphicRaycaster requires a Canvas, so the button gets one if it has none; FollowEmbed
        // later turns on override sorting for that canvas so the button draws and takes clicks
        // above the embedded panel.
        _back.gameObject.AddComponent<GraphicRaycaster>();
        // Hidden until a panel is embedded.
        _back.gameObject.SetActive(false);
    }

    internal void Tick()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        // Runs before the embed check so that when the panel was closed elsewhere, Unembed clears
        // _embedIn and the list rebuilds in this same tick.
        FollowEmbed();
        if (_embedIn != null) return;                 // the real panel is up; it owns the page
        var texts = p.GetKnownTexts();
        // The page rebuilds only when the number of known texts or the selection differs from the
        // last build.
        var key = $"{texts.Count}|{_sel}";
        if (key == _key) return;
        _key = key;
        // With nothing chosen yet, the first known text is selected; with no texts known the
        // selection stays null.
        _sel ??= texts.Count > 0 ? texts[0].Key : null;

        // Destroy is deferred to the end of the frame, so old rows linger until then beside the
        // new ones.
        foreach (Transform c in _list) UnityEngine.Object.Destroy(c.gameObject);

        // Texts registered by other mods (Epic Loot) keep their own implementation;
        // they just need a row here so this page still shows everything.
        float y = ModPages(0f);
        if (y > 0f)
        {
            var h = Kit.Text(_list, "TextsHead", "RUNESTONES", Fonts.Mono, 10.5f, Theme.C(_t.mute));
            h.characterSpacing = 8f;
            Kit.At(h.rectTransform, 8, y + 10, 200, 14f);
            y += 30f;
        }

        foreach (var kv in texts)
        {
            string label = kv.Key;
            bool chosen = label == _sel;
            var (b, fill) = Kit.Box(_list, "Text", chosen ? Theme.C(_t.accentSoft) : new Color(0,0,0,0),
                                  chosen ? Theme.C(_t.accent) : new Color(0,0,0,0), 8f);
            Kit.At(b.rectTransform, 0, y, 212, 38f);
            var ic = Kit.Img(b.rectTransform, "I", Kit.Icon("texts_icon"), Color.white, false);
            Kit.At(ic.rectTransform, 8, 9, 20, 20); ic.preserveAspect = true;
            var tx = Kit.Text(b.rectTransform, "T", Localization.instance.Localize(label), Fonts.Medium, 13f, chosen ? Color.white : Theme.C(_t.dim));
            Kit.At(tx.rectTransform, 36, 0, 170, 38); tx.alignment = TextAlignmentOptions.MidlineLeft;
            tx.overflowMode = TextOverflowModes.Ellipsis;
            b.raycastTarget = true;
            // The click only changes the selection and clears _key; the next Tick rebuilds both
            // columns.
            b.gameObject.AddComponent<Button>().onClick.AddListener(() => { _sel = label; _key = null; });
            y += 40f;
        }
        if (texts.Count == 0)
        {
            var hint = Kit.Text(_list, "Empty", "No texts found yet. Read runestones to collect them.", Fonts.Medium, 12.5f, Theme.C(_t.mute));
            hint.textWrappingMode = TextWrappingModes.Normal;
            Kit.At(hint.rectTransform, 8, y + 8, 200, 60);
            y += 70f;
        }
        // List content height equals the final y, so the scroll area covers every row and the
        // empty hint.
        _list.sizeDelta = new Vector2(0f, y);

        foreach (Transform c in _body) UnityEngine.Object.Destroy(c.gameObject);
        // With no match FirstOrDefault yields the default pair, whose Key is null, and the body
        // stays empty.
        var selected = texts.FirstOrDefault(kv => kv.Key == _sel);
        if (selected.Key == null) return;
        var tt = Kit.Text(_body, "Title", Localization.instance.Localize(selected.Key), Fonts.Norse, 24f, Color.white);
        tt.textWrappingMode = TextWrappingModes.Normal;
        Kit.At(tt.rectTransform, 0, 0, 392, 26f);
        // Literal backslash-n sequences in the localized text become real line breaks.
        string text = Localization.instance.Localize(selected.Value).Replace("\\n", "\n");
        var body = Kit.Text(_body, "Body", text, Fonts.Lore, 15f, Theme.C(_t.dim));
        body.fontStyle = FontStyles.Italic; body.textWrappingMode = TextWrappingModes.Normal;
        body.lineSpacing = 12f; body.paragraphSpacing = 12f;
        // Height comes from TextMeshPro's preferred size at the 392-unit column width, with 400 as
        // the fallback.
        float bh = Kit.W(body) > 0 ? body.GetPreferredValues(text, 392, 0).y : 400f;
        Kit.At(body.rectTransform, 0, 38, 392, bh + 10);
        // Body content height adds the 38-unit title offset and 20 units of padding below the
        // text.
        _body.sizeDelta = new Vector2(0f, 38 + bh + 20);
    }

    // ---------------- embedding ----------------
    // A mod's text pages are shown in the game's own texts panel, stripped of its frame and
    // fitted over this page's body; a back button returns to the list.
    private static readonly Vector3[] _wc = new Vector3[4];
    /// <summary>
    /// The dialog currently embedded; while non-null, Tick skips its own rebuild and FollowEmbed
    /// keeps placing it.
    /// </summary>
    private TextsDialog _embedIn;
    private readonly List<GameObject> _embedHidden = new();
    private RectTransform _back, _vline;
    /// <summary>
    /// Appends one row per mod entry in the dialog's texts list under a single heading, starting at
    /// y and returning the y below the last row. It returns y unchanged when Epic.On is false or
    /// the dialog or player is missing.
    /// </summary>
    private float ModPages(float y)
    {
        var gui = InventoryGui.instance;
        var d = gui != null ? gui.m_textsDialog : null;
        var p = Player.m_localPlayer;
        if (!Epic.On || d == null || p == null) return y;

        // The panel builds its foldouts in Awake, which only runs on its first activation. Until
        // then a mod's rows simply are not there, so it is activated once and closed again.
        bool fromMod(TextInfo i) => i != null && i.GetType() != typeof(TextInfo) && (i.GetType().Namespace ?? "").StartsWith("EpicLoot");
        // _woke is static, so this one-time activation happens once across all page instances.
        if (!d.gameObject.activeSelf && !_woke)
        {
            _woke = true;
            d.gameObject.SetActive(true);
            d.gameObject.SetActive(false);
        }
        // An entry counts as a mod's when its type is a TextInfo subclass whose namespace has that
        // mod's prefix. The private UpdateTextsList is invoked only when no such entry exists yet;
        // a failure is logged as a warning and no mod rows appear.
        if (!Texts(d).Any(fromMod))
            try { UpdateList?.Invoke(d, null); } catch (Exception e) { Log.Warn("texts: mod pages: " + e.Message); }

        bool header = false;
        foreach (var info in Texts(d))
        {
            if (!fromMod(info)) continue;
            if (!header)
            {
                header = true;
                var h = Kit.Text(_list, "ModHead", "EPIC LOOT", Fonts.Mono, 10.5f, Theme.C(_t.mute));
                h.characterSpacing = 8f;
                Kit.At(h.rectTransform, 8, y + 2, 200, 14f);
                y += 22f;
            }
            // Row boxes are transparent and never marked selected, since their text opens in the
            // embedded dialog rather than the body column.
            var (b, _) = Kit.Box(_list, "ModText", new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 8f);
            Kit.At(b.rectTransform, 0, y, 212, 38f);
            var ic = Kit.Img(b.rectTransform, "I", Kit.Icon("texts_icon"), Theme.C(_t.accent), false);
            Kit.At(ic.rectTransform, 8, 9, 20, 20); ic.preserveAspect = true;
            var tx = Kit.Text(b.rectTransform, "T", Localization.instance.Localize(info.m_topic), Fonts.Medium, 13f, Theme.C(_t.dim));
            Kit.At(tx.rectTransform, 36, 0, 170, 38); tx.alignment = TextAlignmentOptions.MidlineLeft;
            tx.overflowMode = TextOverflowModes.Ellipsis;
            b.raycastTarget = true;
            b.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                d.Setup(p);                           // the panel reads the local player it opens out of
                ShowText?.Invoke(d, new object[] { info });
                // Embed runs after ShowText, so the dialog already shows the chosen entry when its
                // frame is stripped.
                Embed(d);
            });
            y += 40f;
        }
        return y;
    }

    /// <summary>
    /// Swaps the page's list, body and divider for the back button, then hides the dialog's blur,
    /// darkening and close buttons and the frame's background, topic and list, leaving its text
    /// area for FollowEmbed to place.
    /// </summary>
    private void Embed(TextsDialog d)
    {
        _embedIn = d;
        _list.gameObject.SetActive(false); _body.gameObject.SetActive(false);
        _vline.gameObject.SetActive(false); _back.gameObject.SetActive(true);
        // Cleared before hiding so Unembed restores only what this embed hid.
        _embedHidden.Clear();
        var panel = d.transform.Find("Texts_frame");
        foreach (var n in new[] { "blur", "darken", "Closebutton" })
            Hide(d.transform.Find(n));
        if (panel != null)
            foreach (var n in new[] { "bkg", "topic", "TextList", "Closebutton" })
                Hide(panel.Find(n));
    }
    // Hides an active object and remembers it, so that Unembed shows exactly what was hidden.
    private void Hide(Transform t)
    {
        if (t == null || !t.gameObject.activeSelf) return;
        t.gameObject.SetActive(false);
        _embedHidden.Add(t.gameObject);
    }
    /// <summary>
    /// Restores every object Hide recorded, resets the frame to unit scale and zero position, and
    /// shows the page again; close also deactivates the dialog. Clearing _key makes the next Tick
    /// rebuild the list.
    /// </summary>
    internal void Unembed(bool close)
    {
        var d = _embedIn;
        // Cleared first so Tick and FollowEmbed stop treating the dialog as embedded.
        _embedIn = null;
        // Null checks skip objects destroyed in the meantime.
        foreach (var o in _embedHidden) if (o != null) o.SetActive(true);
        _embedHidden.Clear();
        if (d != null && d.transform.Find("Texts_frame") is RectTransform panel)
        { panel.localScale = Vector3.one; panel.anchoredPosition = Vector2.zero; }
        if (close && d != null) d.gameObject.SetActive(false);
        _list.gameObject.SetActive(true); _body.gameObject.SetActive(true);
        _vline.gameObject.SetActive(true); _back.gameObject.SetActive(false);
        _key = null;
    }

    // Keeps the embedded panel scaled and placed so that its text area, search field and
    // collapse toggle fill the page below the back button, frame after frame.
    private void FollowEmbed()
    {
        var d = _embedIn;
        if (d == null) return;
        // When the dialog or this page is no longer active in the hierarchy, the embed is released
        // without deactivating the dialog.
        if (!d.gameObject.activeInHierarchy || !Root.gameObject.activeInHierarchy)
        {
            Unembed(close: false);            // something else closed its frame (pause menu, etc.)
            return;
        }
        // Override sorting with its own order keeps the back button drawn and clickable above the
        // dialog's canvas; it is set once per canvas.
        if (_back.GetComponent<Canvas>() is Canvas bar && !bar.overrideSorting) { bar.overrideSorting = true; bar.sortingOrder = 30500; }
        if (d.transform.Find("Texts_frame") is not RectTransform panel) return;
        // Bounding box, in the frame's local space, of whichever listed elements exist and are
        // active. Corners 0 and 2 of GetWorldCorners are bottom-left and top-right, which bound an
        // unrotated rectangle.
        float l = float.MaxValue, b = float.MaxValue, r = float.MinValue, top = float.MinValue;
        foreach (var name in new[] { "EpicLootMagicTextArea", "TextArea", "collapseAll", "searchField" })
        {
            if (panel.Find(name) is not RectTransform el || el.gameObject.activeSelf == false) continue;
            el.GetWorldCorners(_wc);
            for (int i = 0; i < 4; i += 2)
            {
                var c = panel.InverseTransformPoint(_wc[i]);
                l = Mathf.Min(l, c.x); r = Mathf.Max(r, c.x);
                b = Mathf.Min(b, c.y); top = Mathf.Max(top, c.y);
            }
        }
        // r <= l means no listed element was found active, so nothing is moved.
        if (r <= l) return;
        Root.GetWorldCorners(_wc);
        float s = Root.lossyScale.x;
        float px = _wc[1].x;
        // The target top-left is the page's top-left corner moved down 54 units in page scale,
        // matching the list column's offset, which leaves the back button clear.
        float py = _wc[1].y - 54f * s;
        float availW = _wc[2].x - _wc[1].x;
        float availH = _wc[1].y - _wc[0].y - 54f * s;
        // This is the largest uniform scale that fits the bounds in both directions. Example: 640
        // by 700 available and bounds of 800 by 500 give min(0.8, 1.4) = 0.8.
        float target = Mathf.Min(availW / (r - l), availH / (top - b));
        float parent = panel.parent.lossyScale.x;
        // Dividing by the parent's world scale turns this into a local scale; with a parent scale
        // of 2, the 0.8 becomes 0.4.
        float local = target / parent;
        if (Mathf.Abs(panel.localScale.x - local) > 0.0001f)
            panel.localScale = new Vector3(local, local, 1f);
        // Places the frame so its local point (l, top) lands on the target corner.
        Vector3 pos = new(px - l * target, py - top * target, panel.position.z);
        // Scale and position are written only past small thresholds (0.0001 in scale, 0.5 units of
        // distance), so an unchanged layout is not rewritten every frame.
        if ((panel.position - pos).sqrMagnitude > 0.25f) panel.position = pos;
    }

    // Whether the texts panel has been activated once so that its Awake has run.
    private static bool _woke;
}

// Closing the inventory also closes an embedded texts panel.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class TextsEmbedClose
{
    /// <summary>
    /// Runs after InventoryGui.Hide.
    /// </summary>
    private static void Postfix() => Pages.CloseEmbedded();
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
internal static class StationOpensCrafting
{
    private static void Postfix()
    {
        if (Pages.Open != null) Pages.Show(null);
    }
}
