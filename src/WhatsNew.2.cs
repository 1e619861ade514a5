/*
 * Shows a one-time "what's new" card over the game's UI and remembers, through a BepInEx config
 * entry, which notes the player chose not to see again. Tick runs the card: with none open it
 * checks once per world load whether the stored key matches the key of the current Notes, and
 * calls Show if it does not; with one open it animates it and watches the scroll. Show builds the
 * canvas, the scrolling notes with inline pictures, and the Close button and checkbox. Close
 * starts a short fade, and Finish tears the card down when the fade ends. Destroy removes it at
 * once and re-arms the check for the next world load.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel;

// A card that says what changed since the last version, asked once after the player
// loads into a world. Dismissing it, or closing it with "Don't show again" ticked,
// remembers it.
internal static class WhatsNew
{
    /// <summary>
    /// Root of the card's hierarchy. Open tests it for null, and Tick uses it to choose between
    /// animating and checking.
    /// </summary>
    static RectTransform _root, _content;
    static ScrollRect _scroll;
    static Image _closeBg;
    static TextMeshProUGUI _closeText;
    /// <summary>
    /// _read unlocks Close. _checked stops Tick from re-testing within one world load. _dontShow
    /// mirrors the checkbox and decides whether Close records the key.
    /// </summary>
    static bool _read, _checked, _dontShow;
    /// <summary>
    /// Time the closing fade began, or -1 while the card is opening or open.
    /// </summary>
    static float _closing = -1f;

    // Everything that changed in this version, written for the player rather than the
    // commit log.
    const string Notes =
        "<b>Look</b>\n" +
        "- Orange is the new default colour. Colours you picked yourself in theme.json stay as they are.\n\n" +
        "<b>Inventory</b>\n[inventory]\n" +
        "- Tools, Food and Meads sit in one strip along the bottom of the panel.\n" +
        "- Food and Meads now have 3 slots each. Anything that was in slots 4 to 6 moved into your bag, or was dropped at your feet if the bag was full.\n" +
        "- Tabs on the panel's edges: the helmet shows or hides the character column, the crossed axe and sword folds the Tools, Food and Meads rows away, and the key pouch, the trash and each worn bag have tabs of their own.\n" +
        "- With a short bag, Tools, Food and Meads sit under it beside the character column, and the panel is shorter.\n" +
        "- The character column no longer has hand slots: what you hold is on the action bar and on the figure.\n" +
        "- A new Stats tab, beside Character and Skills, holds your stats, resistances and effects.\n" +
        "- PvP moved to the top panel, next to the settings button.\n" +
        "- The trash works: drop an item on it, or click it while holding one. Click it again within 15 seconds to bring the item back.\n\n" +
        "<b>HUD</b>\n[dock]\n" +
        "- Food and Meads have their own bar, right of the action bar.\n" +
        "- The guardian power sits right of the health bars, and it's bigger.\n" +
        "[buffs]\n" +
        "- Buffs are Valheim's plain icons, a little bigger. Ailments move under the buffs when there are many.\n" +
        "- The minimap has no panel behind it, and its text has a dark edge so it reads over snow.\n" +
        "- The compass is one faint line with the letters (Compass minimal, now on by default).\n" +
        "- Nameplates and the boss bar are finer: the name with a small red knot each side, and a slim bar in the health bar's red.\n" +
        "- Nameplates no longer show through the inventory, menus or text boxes.\n" +
        "- Seasonality's time left shows under the season.\n\n" +
        "<b>Crafting and building</b>\n" +
        "- Weapons and Armour show a second row of kinds (Swords, Axes, Helmets...).\n" +
        "- Recipes you can't craft yet are as readable as the rest, and the list has a scroll bar.\n" +
        "- The search box starts empty at each station.\n" +
        "- Long stat lines wrap, and the item details scroll when they run long.\n" +
        "- The build menu has an Everything category, shows the piece's name by the cursor, and no longer stalls with every piece unlocked.\n" +
        "- The cultivator and hoe sort their pieces into Crops, Saplings and Terrain.\n\n" +
        "<b>Other mods</b>\n" +
        "- ExtraSlots: its slots sit in Elrivia's panel and bars in place of ours: armour and utilities on the doll, quick slots and food under Tools and Food, ammo in its own bar bottom left. Slots other mods add (backpacks, jewellery, tomes, lanterns) get a Mod slots tab on the left edge. Our three mead slots stay.\n" +
        "- Bags from Backpacks, AdventureBackpacks and RustyBags: a tab for each one you wear, on the panel's right edge, opens it.\n" +
        "- Quick Stack Store: To chests, Restock, Sort and the trash use its actions, its own buttons are hidden, and its sort and quick stack leave your locked slots, worn gear and slot rows alone.\n" +
        "- Valheim Enchantment System: the Enchant button can be clicked again.\n" +
        "- A mod made for an older Valheim that fails, or one that's known to be broken (Sleepover), now gets a warning. So does a screen size that makes clicks miss the cursor.\n\n" +
        "<b>Elsewhere</b>\n" +
        "- Map pins: the name box is easy to see.\n" +
        "- Find servers opens the community server list in Elrivia's look.\n[servers]\n" +
        "- Deleting a cloud character or world works.\n" +
        "- The Mods settings list scrolls.\n" +
        "- With ExtraSlots installed, Elrivia leaves its slots alone.\n\n" +
        "<b>Where to change them</b>\n" +
        "Press Esc, then PriteVel. The HUD section has the new switches: Food timers as buffs, Buff frames, Minimap panel, Compass minimal, Power panel and Key hints. Action bar panels now covers every bar. Nameplate ornaments, Nameplate numbers and Boss icon set the nameplates and boss bar (numbers and icon are off at first).\n[settings-hud]\n" +
        "The Inventory section remembers whether the character column and the Tools, Food and Meads rows are folded away (the tabs on the panel's edges do the same).\n[settings-inv]\n" +
        "These notes are always there: press Esc, What's new! on the world card.\n\n" +
        "Thanks for the reports and ideas!";

    /// <summary>
    /// Holds the Key of the notes the player dismissed. It starts empty, so any non-empty Key makes
    /// the card show.
    /// </summary>
    internal static ConfigEntry<string> Seen;
    internal static bool Open => _root != null;

    static CanvasGroup _fade;
    static RectTransform _box;
    /// <summary>
    /// Time.unscaledTime when Show ran, the start of the 0.30 s opening ease.
    /// </summary>
    static float _born;
    static bool _mustRead;
    /// <summary>
    /// Sprites loaded for the notes' [name] lines. FreePictures destroys them and their textures
    /// when the card goes away.
    /// </summary>
    static readonly List<Sprite> _pictures = new();

    static void FreePictures()
    {
        foreach (var p in _pictures)
        {
            if (p != null) { Object.Destroy(p.texture); Object.Destroy(p); }
        }
        _pictures.Clear();
    }

    internal static void Bind(ConfigFile c)
    {
        Seen = c.Bind("Panels", "WhatsNewSeen", "",
            "Which What's new notes you chose not to see again (set by the game; clear it to see them at each world load again).");
    }

    /// <summary>
    /// Derived from the Notes text, so the stored value matches only while Seen holds the key for
    /// these same notes.
    /// </summary>
    static string Key => Notes.GetStableHashCode().ToString();

    /// <summary>
    /// A card already open takes priority: while it exists, Tick only animates it.
    /// </summary>
    internal static void Tick()
    {
        if (_root != null) { TickOpen(); return; }
        // With no local player (menu or loading), the check is re-armed so the next world load
        // asks again.
        if (Player.m_localPlayer == null) { _checked = false; return; }
        if (_checked || Seen == null || Root.Canvas == null) return;
        // No _checked here, so the check is retried on later ticks once the HUD is visible again.
        if (Hud.instance != null && Hud.IsUserHidden()) return; // hud toggle: wait
        // Set before the comparison: even when the notes were already seen, this world load does
        // not test again.
        _checked = true;
        if (Seen.Value == Key) return;
        Show();
    }

    // mustRead: first run of a new version, so the whole thing has to be scrolled
    // through before Close works. False when the player opened it: Close works at once.
    internal static void Show(bool mustRead = true)
    {
        // All animation and read state is reset here, so a card reopened after a previous close
        // starts fresh.
        _mustRead = mustRead;
        _born = Time.unscaledTime;
        _closing = -1f;
        var t = Plugin.Instance.ThemeData;
        _root = Kit.Node(Root.Canvas.transform, "elrivia-whatsnew");
        Kit.Fill(_root, 0f);
        var cv = _root.gameObject.AddComponent<Canvas>();
        // Its own sorting canvas with a high order draws the card above the other UI under
        // Root.Canvas. The GraphicRaycaster lets its buttons take clicks.
        cv.overrideSorting = true; cv.sortingOrder = 32002;
        _root.gameObject.AddComponent<GraphicRaycaster>();

        // A tint behind the card, and a card that fades in, rises and grows as it appears.
        _root.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.55f);
        _fade = _root.gameObject.AddComponent<CanvasGroup>();
        // Starts invisible; TickOpen raises alpha along the ease.
        _fade.alpha = 0f;

        var b = Kit.Box(_root, "Box", Theme.C(t.glass), Theme.C(t.line2), 14f);
        // Keeps the theme's glass colour but raises its alpha to at least 0.96, so the card stays
        // nearly opaque.
        b.Item2.color = new Color(b.Item2.color.r, b.Item2.color.g, b.Item2.color.b, Mathf.Max(b.Item2.color.a, 0.96f));
        var box = _box = b.Item1.rectTransform;
        box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0.5f);
        box.sizeDelta = new Vector2(620f, 640f);
        Knots.DialogTop(box, 16f, Theme.C(t.accent));

        var title = Kit.Text(box, "Title", "What's new in PriteVel", Fonts.Norse, 24f, Color.white);
        title.alignment = TextAlignmentOptions.Center;
        Kit.At(title.rectTransform, 0f, 38f, 620f, 34f);
        var sub = Kit.Text(box, "Sub", mustRead ? "Scroll to the end to close" : "The changes in this version",
            Fonts.Medium, 13f, Theme.C(t.dim));
        sub.alignment = TextAlignmentOptions.Center;
        Kit.At(sub.rectTransform, 0f, 72f, 620f, 20f);

        // Scrolling notes.
        var view = Kit.At(Kit.Node(box, "View"), 28f, 104f, 564f, 454f);
        view.gameObject.AddComponent<RectMask2D>();
        view.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0f); // transparent graphic to mask
        _content = Kit.Node(view, "Content");
        _content.anchorMin = new Vector2(0f, 1f); _content.anchorMax = new Vector2(1f, 1f);
        _content.pivot = new Vector2(0.5f, 1f);

        // Running top offset inside _content. Each text block and picture is placed at y and
        // pushes it down.
        float y = 0f;
        var buf = new StringBuilder();
        // Turns the lines gathered since the last picture into one wrapped text block. Blocks are
        // split this way so pictures can sit between them.
        void Flush()
        {
            // Trimming drops the blank lines left around section breaks and tags. A buffer holding
            // only newlines yields nothing, and no empty block is added.
            var txt = buf.ToString().Trim('\n');
            buf.Clear();
            if (txt.Length == 0) return;
            var n = Kit.Text(_content, "Notes", txt, Fonts.Medium, 15f, Theme.C(t.text));
            n.richText = true;
            n.textWrappingMode = TextWrappingModes.Normal;
            n.alignment = TextAlignmentOptions.TopLeft;
            n.lineSpacing = 6f;
            // Preferred height at the fixed 548 width, with wrapping. For a 200-high block, the
            // next item starts at y + 210.
            float h = n.GetPreferredValues(txt, 548f, 0).y;
            Kit.At(n.rectTransform, 0f, y, 548f, h);
            y += h + 10f;
        }
        foreach (var line in Notes.Split('\n'))
        {
            // A [name] line puts a picture in the notes at that place.
            string raw = line.TrimEnd('\r');
            // Only a whole line in brackets, like "[dock]", is a tag. Every other line goes to the
            // text buffer with its newline restored.
            if (!(raw.StartsWith("[") && raw.EndsWith("]"))) { buf.Append(raw).Append('\n'); continue; }
            Flush();
            var pic = Kit.Picture(raw.Substring(1, raw.Length - 2));
            // A name with no picture is dropped. The text before it was already flushed, so the
            // notes only split into two blocks.
            if (pic == null) continue;
            _pictures.Add(pic);
            float pw = Mathf.Min(548f, pic.rect.width);
            // Scaled to fit 548 wide and keep its ratio. A 1096×400 picture becomes 548×200, while
            // a 300×150 one stays as it is and is centred at x = 124.
            float ph = pw * pic.rect.height / pic.rect.width;
            var frame = Kit.Box(_content, "Picture", new Color(0, 0, 0, 0.3f), Theme.C(t.line2), 8f).Item1;
            Kit.At(frame.rectTransform, (548f - pw) / 2f, y, pw, ph);
            var img = Kit.Img(frame.rectTransform, "Image", pic, Color.white);
            Kit.Fill(img.rectTransform, 1f);
            img.preserveAspect = true;
            y += ph + 12f;
        }
        Flush();
        // The links row sits 6 below the last item, and 58 is reserved for it. The content height
        // then gets 4 extra so the scroll can reach past it.
        Links.Row(_content, 32f, y + 6f, t);
        y += 58f;
        _content.sizeDelta = new Vector2(0f, y + 4f);

        _scroll = view.gameObject.AddComponent<ScrollRect>();
        _scroll.content = _content;
        _scroll.horizontal = false;
        // A very high sensitivity makes each wheel step move far. Clamped stops the notes from
        // overscrolling, so the bottom position is reachable and stable.
        _scroll.scrollSensitivity = 1500f;
        _scroll.movementType = ScrollRect.MovementType.Clamped;

        // A scrollbar at the notes' right edge.
        var barHost = Kit.At(Kit.Node(box, "Bar"), 598f, 104f, 4f, 454f);
        var handle = Kit.Panel(barHost, "Handle", Theme.C(t.line2), 2f);
        Kit.Fill(handle.rectTransform, 0f);
        var bar = barHost.gameObject.AddComponent<Scrollbar>();
        // Bottom-to-top matches verticalNormalizedPosition, where 0 is the bottom that TickOpen
        // tests for.
        bar.direction = Scrollbar.Direction.BottomToTop;
        bar.handleRect = handle.rectTransform;
        bar.targetGraphic = handle;
        _scroll.verticalScrollbar = bar;
        // AutoHide hides the bar when the notes fit in the view.
        _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

        // Close stays greyed out until the player has scrolled to the bottom, then it
        // takes the accent colour.
        _closeBg = Kit.Panel(box, "Close", Theme.C(t.raised2), 9f);
        Kit.At(_closeBg.rectTransform, 210f, 578f, 200f, 42f);
        _closeBg.raycastTarget = true;
        _closeText = Kit.Text(_closeBg.rectTransform, "T", "Close", Fonts.Bold, 15f, Theme.C(t.mute));
        _closeText.alignment = TextAlignmentOptions.Center;
        Kit.Fill(_closeText.rectTransform, 0f);
        // The button exists from the start, but clicks do nothing until Unlock sets _read.
        _closeBg.gameObject.AddComponent<Button>().onClick.AddListener(
            () => { if (_read) Close(); });

        _dontShow = false;
        // The checkbox appears only when these notes are not yet recorded as seen. Reopening notes
        // the player already dismissed shows no checkbox.
        if (Seen == null || Seen.Value != Key)
        {
            var check = Kit.Box(box, "DontShow", Theme.C(t.raised), Theme.C(t.line2), 5f);
            Kit.At(check.Item1.rectTransform, 32f, 590f, 18f, 18f);
            check.Item1.raycastTarget = true;
            var tick = Kit.IconImg(check.Item1.rectTransform, "check", Theme.C(t.accent), 14f);
            Kit.At(tick.rectTransform, 2f, 2f, 14f, 14f);
            tick.enabled = false;
            var label = Kit.Text(box, "DontShowLabel", "Don't show again", Fonts.Medium, 13f, Theme.C(t.dim));
            label.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(label.rectTransform, 58f, 586f, 140f, 26f);
            label.raycastTarget = true;
            // Box and label share one toggle, so clicking either flips the state and the tick mark
            // together.
            void tog() { _dontShow = !_dontShow; tick.enabled = _dontShow; }
            check.Item1.gameObject.AddComponent<Button>().onClick.AddListener(tog);
            label.gameObject.AddComponent<Button>().onClick.AddListener(tog);
        }
        // Reset before the optional Unlock, so a forced read always starts locked.
        _read = false;
        if (!mustRead) Unlock(); // nothing to force on a note that was chosen to be read
        Log.Info("what's new: shown");
    }

    // True while a note shown on its own still has to be read through.
    internal static bool MustRead => Open && _mustRead && !_read;

    // Eased opening (and closing), then the read-through tracking.
    static void TickOpen()
    {
        // p runs 0→1 over 0.30 s while opening, and from 1 back to 0 over 0.18 s once _closing is
        // set.
        float p = _closing < 0f ? Mathf.Clamp01((Time.unscaledTime - _born) / 0.30f)
                                : 1f - Mathf.Clamp01((Time.unscaledTime - _closing) / 0.18f);
        // Cubic ease-out. At p = 0.5, e = 1 − 0.125 = 0.875, giving alpha 0.875, the card 3 units
        // low and scale 0.995. At p = 1 it sits still at full size.
        float e = 1f - (1f - p) * (1f - p) * (1f - p);
        if (_fade != null) _fade.alpha = e;
        if (_box != null)
        {
            _box.anchoredPosition = new Vector2(0f, -24f * (1f - e));
            _box.localScale = Vector3.one * (0.96f + 0.04f * e);
        }
        // While closing, the read check is skipped. When the fade reaches 0, Finish removes the
        // card.
        if (_closing >= 0f) { if (p <= 0f) Finish(); return; } // closing passes
        if (_read || _scroll == null) return;
        // Either the notes fit in the view (with 1 unit of slack) or the scroll is within 1% of
        // the bottom. Short notes therefore unlock on the first tick.
        bool atBottom = _content.rect.height <= ((RectTransform)_scroll.transform).rect.height + 1f
                        || _scroll.verticalNormalizedPosition <= 0.01f;
        if (atBottom) Unlock();
    }

    static void Unlock()
    {
        // Sets _read and recolours the Close button to the accent colour, so it reads as enabled.
        _read = true;
        var t = Plugin.Instance.ThemeData;
        _closeBg.color = Theme.C(t.accent);
        _closeText.color = new Color(0.03f, 0.10f, 0.06f);
    }

    internal static void Dismiss()
    {
        // Records the key even when no card is open. Forcing _dontShow makes the following Close
        // record it as well.
        if (Seen != null) Seen.Value = Key;
        if (Open) { _dontShow = true; Close(); }
    }

    internal static void Close()
    {
        // Only a ticked checkbox, or Dismiss, records the key. A plain Close shows the card again
        // at the next world load.
        if (Seen != null && _dontShow) Seen.Value = Key;
        // A second call during the fade keeps the first start time, so the fade does not restart.
        if (_closing < 0f)
        {
            _closing = Time.unscaledTime;
            // Stops the card from taking clicks while it fades, so input reaches what lies
            // beneath.
            if (_fade != null) _fade.blocksRaycasts = false;
        }
        Log.Info("what's new: read and closed");
    }

    // Removes the card once it has faded out.
    static void Finish()
    {
        if (_root != null) Object.Destroy(_root.gameObject);
        FreePictures();
        // Clearing _root makes Open false and sends Tick back to its check. _checked stays set, so
        // the card does not reappear in this world.
        _root = null; _content = null; _scroll = null; _closeBg = null; _closeText = null;
        _fade = null; _box = null; _closing = -1f;
    }

    internal static void Destroy()
    {
        // Removes the card at once with no fade. Unlike Finish, it leaves the other references and
        // the animation state for the next Show to reset.
        if (_root != null) Object.Destroy(_root.gameObject);
        FreePictures();
        _root = null;
        _checked = false; // back to the login screen: ask again at the next world load
    }
}
