using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel.Jewel;

/// The socketed gems of the hovered item, drawn inside our unified card instead of as the game's
/// separate panel with its own border. What is read is the drawn result of that panel: the texts
/// and icons that are showing. A hover that shows the very same gems as the last one rebuilds
/// nothing.
internal static class SocketTooltip
{
    /// <summary>
    /// The section spans 16 to 504 across the card and starts 72 down.
    /// </summary>
    const float Left = 16f, Width = 488f, Top = 72f, After = 8f;
    const float Inner = 8f;
    const float IconSize = 24f;
    const float RowGap = 6f;

    // Lines of the card at or below this point are moved with the section as it grows.
    const float MoveFrom = 70f;
    /// <summary>
    /// Slots 1 through 11, both included.
    /// </summary>
    const int FirstSocketSlot = 1, LastSocketSlot = 11;
    // How often the scratch tooltip is filled again for the same hovered item.
    const float ScratchRefreshSeconds = 0.25f;
    const float SectionRadius = 9f;

    static GameObject scratchHolder;
    static Transform scratchRoot;
    static Transform scratchHoles;
    static ItemDrop.ItemData scratchItem;
    static float scratchRefresh;

    internal static void AfterFill()
    {
        if (!Active) return;
        // A fresh fill lays the card out anew: nothing counts as already added, and the same gems
        // are drawn again.
        applied = 0f;
        lastSignature = null;
        Run();
    }

    internal static void AfterTick()
    {
        if (!Active)
        {
            // Hidden only once, when it is still showing.
            if (section != null && section.gameObject.activeSelf) Hide();
            return;
        }
        Run();
    }

    static bool Active
    {
        get { return JewelSupport.Ready && !failed && Extras.JewelGemsInTooltips.Value; }
    }

    /// Put back or not drawn for an item at all: the section is not destroyed, because the hover
    /// changes all the time.
    static void Hide()
    {
        // Before the section is hidden: its parent is what says the card still holds our part.
        var card = ItemTip.LiveCard;
        section.gameObject.SetActive(false);
        // The empty key equals that of a hover with no gems, so such hovers cost nothing until
        // gems appear.
        lastSignature = "";
        // The growth is undone only if the section still sits in this card.
        if (card != null && section.parent == card) Resize(ItemTip.LiveRoot, card, -applied);
        applied = 0f;
    }

    static void Run()
    {
        try { Update(); }
        catch (Exception e)
        {
            // Nothing shown sets this back, so after one failure the section stays off.
            failed = true;
            if (section != null) section.gameObject.SetActive(false);
            Log.Warn("Showing gems in the tooltip failed and is turned off: " + e);
        }
    }

    static void Update()
    {
        var root = ItemTip.LiveRoot;
        var card = ItemTip.LiveCard;
        if (root == null || card == null || !root.gameObject.activeInHierarchy) return;

        var tip = TooltipStyle.Tip;
        bool any = tip != null && Collect(tip);
        var key = any ? signature.ToString() : "";
        // The same gems, or none again, rebuild nothing.
        if (key == lastSignature) return;
        lastSignature = key;
        // A replaced card gets a new section.
        if (section == null || section.parent != card) Build(card);

        float height = 0f;
        if (any)
        {
            section.gameObject.SetActive(true);
            // After leaves an 8 gap below the section.
            height = FillSection() + After;
        }
        else section.gameObject.SetActive(false);

        float delta = height - applied;
        // Float noise under 0.01 does not move the card.
        if (Mathf.Abs(delta) < 0.01f) return;
        applied = height;
        Resize(root, card, delta);
    }

    /// Grows or shrinks the card with the section, moving the lines below it down with it.
    static void Resize(RectTransform root, RectTransform card, float delta)
    {
        foreach (Transform child in card)
        {
            if (child == section) continue;
            // Only lines anchored to the top, whose positions count down from it.
            if (!(child is RectTransform line) || line.anchorMax.y < 0.99f) continue;
            // Positions run negative downward: at y = -90 a line is 90 down, so it moves.
            if (-line.anchoredPosition.y >= MoveFrom) line.anchoredPosition -= new Vector2(0f, delta);
        }
        card.sizeDelta += new Vector2(0f, delta);

        // The shadow grows with the card.
        var shadow = ItemTip.LiveShadow;
        if (shadow != null) shadow.sizeDelta += new Vector2(0f, delta);

        if (root != null) KeepOnScreen(root, card);
    }

    /// Once grown, the card may run past the bottom of the screen; it is moved up by what runs
    /// past, capped at the top.
    static void KeepOnScreen(RectTransform root, RectTransform card)
    {
        var bounds = root.parent as RectTransform;
        if (bounds == null) return;
        // Root at -600, card 400, margin 8 and bounds 900 run 108 past, so the root moves up to
        // -492.
        float below = -root.anchoredPosition.y + card.sizeDelta.y + After - bounds.rect.height;
        if (below <= 0f) return;
        var position = root.anchoredPosition;
        // Never higher than 8 below the top.
        position.y = Mathf.Min(-After, position.y + below);
        root.anchoredPosition = position;
    }

    // --------------------------------------------------------- what is drawn

    // Each row owns its own frame, icon and text, reused from hover to hover.
    static readonly List<(RectTransform row, Image frame, Image icon, TextMeshProUGUI text)> rows
        = new List<(RectTransform, Image, Image, TextMeshProUGUI)>();

    static readonly List<(string text, Sprite icon)> found = new List<(string, Sprite)>();
    static readonly StringBuilder signature = new StringBuilder();

    static RectTransform section;
    static string lastSignature;
    static float applied;
    static GameObject cachedTip;
    static Transform cachedHoles;
    static Transform cachedInteract;
    static bool failed;

    static bool Collect(GameObject tip)
    {
        // The children are looked up again only when the tooltip object changes.
        if (tip != cachedTip)
        {
            cachedTip = tip;
            cachedHoles = Utils.FindChild(tip.transform, "TrannyHoles");
            cachedInteract = Utils.FindChild(tip.transform, "Transmute_Press_Interact");
        }

        var holes = cachedHoles;
        bool borrowed = false;
        if (holes == null)
        {
            // The tooltip has no socket panel of its own, so one is filled on the side from the
            // item that is hovered.
            holes = ScratchHoles();
            borrowed = true;
        }
        if (holes == null) return false;

        found.Clear();
        signature.Length = 0;
        for (int i = FirstSocketSlot; i <= LastSocketSlot; i++)
        {
            var slot = holes.Find("Transmute_Text_" + i);
            // Unused sockets are inactive and skipped.
            if (slot == null || !slot.gameObject.activeSelf) continue;

            var label = slot.GetComponent<TMP_Text>();
            var border = slot.Find("Border/Transmute_1");
            var icon = border != null && border.gameObject.activeSelf ? border.GetComponent<Image>() : null;
            string text = label != null ? label.text : "";
            Sprite sprite = icon != null ? icon.sprite : null;
            found.Add((text, sprite));
            // The text and the sprite's instance id, 0 for none, make the key that a rebuild is
            // judged by.
            signature.Append(text).Append('|')
                .Append(sprite != null ? sprite.GetInstanceID() : 0).Append('\n');
        }

        // The notes are only read from the live tooltip, never from the scratch one.
        string notes = borrowed ? "" : InteractText();
        if (notes.Length > 0)
        {
            found.Add((notes, null));
            signature.Append(notes);
        }

        // A note alone is still something to show.
        return found.Count > 0;
    }

    /// <summary>
    /// Not inlined: Jewelcrafting is only needed when this runs, so its absence fails inside Run's
    /// catch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static GameObject SocketTooltipPrefab()
    {
        return Jewelcrafting.GemStoneSetup.SocketTooltip;
    }

    /// A hidden clone of the socket tooltip prefab, parked away from the game's canvas and filled
    /// for the hovered item.
    static Transform ScratchHoles()
    {
        var item = ItemTip.HoveredItem;
        if (item == null) return null;

        if (scratchRoot == null)
        {
            var prefab = SocketTooltipPrefab();
            if (prefab == null) return null;
            if (scratchHolder == null)
            {
                scratchHolder = new GameObject("JCT_SocketScratch");
                // The holder is inactive, so the clone never draws.
                scratchHolder.SetActive(false);
                // Kept across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(scratchHolder);
            }
            var copy = UnityEngine.Object.Instantiate(prefab, scratchHolder.transform, false);
            scratchRoot = Utils.FindChild(copy.transform, "Bkg (1)");
            scratchHoles = scratchRoot != null ? Utils.FindChild(scratchRoot, "TrannyHoles") : null;
            // A clone without the background or its holes is of no use and is not kept.
            if (scratchHoles == null) { UnityEngine.Object.Destroy(copy); scratchRoot = null; return null; }
            // Forces a fill on first use.
            scratchItem = null;
        }

        // Filled when the item changes and again when the refresh is due.
        if (item != scratchItem || Time.unscaledTime >= scratchRefresh)
        {
            scratchItem = item;
            // Unscaled time, so the refresh keeps running while the game is paused.
            scratchRefresh = Time.unscaledTime + ScratchRefreshSeconds;
            FillScratch(item, scratchRoot);
        }
        return scratchHoles;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void FillScratch(ItemDrop.ItemData item, Transform root)
    {
        // Before the fill rather than after it: a fill that touches no slot must not read the
        // last item's gems as this one's.
        for (int i = FirstSocketSlot; i <= LastSocketSlot; i++)
        {
            var slot = scratchHoles.Find("Transmute_Text_" + i);
            if (slot != null) slot.gameObject.SetActive(false);
        }
        Jewelcrafting.GemStones.FillItemTooltip(item, root, false);
    }

    static string InteractText()
    {
        if (cachedInteract == null || !cachedInteract.gameObject.activeSelf) return "";
        var text = cachedInteract.GetComponent<TMP_Text>();
        return text != null && !string.IsNullOrEmpty(text.text) ? text.text : "";
    }

    static void Build(RectTransform card)
    {
        // The rows were children of the old section and go with it.
        if (section != null) UnityEngine.Object.Destroy(section.gameObject);
        rows.Clear();

        section = JewelSupport.Box(card, "JCT_Sockets", Palette.SocketBackdrop, Theme.C(JewelSupport.Colours.line2), SectionRadius, out _).rectTransform;
        Kit.At(section, Left, Top, Width, StartHeight);
    }

    const float StartHeight = 40f;
    const float LabelGap = 10f;
    const float NoteHeight = 16f;
    const float FrameRadius = 6f;
    const float IconInset = 3f;

    static float FillSection()
    {
        var bright = Theme.C(JewelSupport.Colours.text);
        var dim = Theme.C(JewelSupport.Colours.dim);
        float y = Inner;
        // A gem's text runs beside its icon, so it wraps narrower than a note does.
        float width = Width - Inner - Inner - IconSize - LabelGap;
        for (int i = 0; i < found.Count; i++)
        {
            if (i >= rows.Count) rows.Add(MakeRow(i));
            var row = rows[i];

            bool filled = found[i].icon != null;
            // A note is the last entry, has no icon and matches the live interact text.
            bool note = !filled && i == found.Count - 1 && InteractText() == found[i].text;
            row.row.gameObject.SetActive(true);
            row.frame.gameObject.SetActive(!note);
            row.icon.sprite = found[i].icon;
            row.icon.enabled = filled;
            row.text.text = found[i].text;
            row.text.color = note ? dim : bright;

            float textIndent = note ? 0f : IconSize + LabelGap;
            // A note takes the full inner width, 488 - 16 = 472.
            float rowWidth = note ? Width - Inner - Inner : width;
            // At least 16 for a note and 24 for a gem, more when the text wraps.
            float rowHeight = Mathf.Max(note ? NoteHeight : IconSize, row.text.GetPreferredValues(found[i].text, rowWidth, 0f).y);
            Kit.At(row.row, Inner, y, Width - Inner - Inner, rowHeight);

            var textRect = row.text.rectTransform;
            Kit.At(textRect, textIndent, 0f, rowWidth, rowHeight);

            // The frame is centred on the row's height.
            var frame = row.frame.rectTransform;
            // A row of 40 puts the frame 8 down.
            Kit.At(frame, 0f, (rowHeight - IconSize) / 2f, IconSize, IconSize);

            y += rowHeight + RowGap;
        }
        // Rows left over are hidden and kept for later hovers.
        for (int i = found.Count; i < rows.Count; i++)
            rows[i].row.gameObject.SetActive(false);

        // The last gap is dropped: two rows of 24 give 8 + 24 + 6 + 24 + 8 = 70.
        float height = y - RowGap + Inner;
        section.sizeDelta = new Vector2(Width, height);
        return height;
    }

    static (RectTransform, Image, Image, TextMeshProUGUI) MakeRow(int index)
    {
        var row = new GameObject("Socket_" + index, typeof(RectTransform)).GetComponent<RectTransform>();
        row.SetParent(section, false);

        // Our own panel, over whatever the game drew the slot's border with.
        var frame = JewelSupport.Box(row, "Frame", Palette.Tile, Palette.TileLine, FrameRadius, out _);
        Kit.At(frame.rectTransform, 0f, 0f, IconSize, IconSize);

        var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        icon.transform.SetParent(frame.transform, false);
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        // An 18 icon, inset 3 on each side of the 24 frame.
        Kit.At(icon.rectTransform, IconInset, IconInset, IconSize - IconInset - IconInset, IconSize - IconInset - IconInset);

        var text = Kit.Text(row, "Text", "", Fonts.Medium, 12.5f, Color.white);
        text.richText = true;
        // Wrapping makes GetPreferredValues report the wrapped height.
        text.textWrappingMode = TextWrappingModes.Normal;
        text.alignment = TextAlignmentOptions.TopLeft;

        return (row, frame, icon, text);
    }
}
