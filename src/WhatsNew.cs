/*
 * Shows the mod's release notes as a scrollable overlay built in code on the plugin canvas, and
 * makes sure each set of notes is seen after a world load. Tick is called repeatedly. While
 * nothing is open, it decides once per world load whether to call Show, by comparing the saved
 * config value with a hash of the note text. While the notes are open, it drives the fade and
 * unlocks Close once the player has scrolled to the end. Show parses the note text into text,
 * mod-icon rows and pictures, and Close, Finish, Dismiss and Destroy tear the overlay down. All of
 * this state is held in static fields that these methods share.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PriteVel
{
    // Notes shown after a world load when an update lands, and again after every later world load
    // until the player ticks "Don't show again". Only the key of the notes is saved.
    // Text format: a blank line separates paragraphs; [name] shows a picture; {mod id} draws
    // that mod's icon beside the line; rich text tags such as <b> work.
    internal static class WhatsNew
    {
        /// <summary>
        /// Show reads this text line by line. A line that starts with "{" and has a "}" after index
        /// 1 is an icon row, a line wrapped in brackets is a picture, an empty line is a line break
        /// and any other line is text. Its hash is the saved key, so any edit to the text shows the
        /// notes again even to players who ticked the box.
        /// </summary>
        private const string Notes =
@"<b>Arrange it yourself</b>
- Press Esc, then PriteVel, then the orange Layout mode button. Every part of the HUD and every window is a piece: drag it, resize it, hide it or reset it.
[layout]
- Click a piece for its options: bar length and thickness, slot size and columns, the minimap, compass, buffs and nameplates.
- Minimal and Classic are now two ready-made layouts of the same UI. Start from either, copy one from another character, or copy and paste one as text.
- Each character keeps its own layout.

<b>Settings</b>
- Esc, then PriteVel opens one settings window: General, each kind of piece, Keys, Colours and Server.
[settings]
- Changing a key works again.

<b>Inventory</b>
- Three windows: Bag, Character and Crafting. Tab opens the Bag and Crafting, K the Character window.
[bag]
- The hotbar's eight slots are the Bag's first row.
- Compact or Roomy sets the size of all three windows.
- The key pouch, the trash and other mods' slots are tabs on the Bag's edge.

<b>HUD</b>
- Health, stamina and eitr as thick bars with the name and number inside. A switch gives slim bars.
- Food buffs can show the time left as a number.

<b>Other mods</b>
{treextr.pathofvalheiman}Path of Valheiman: its slots, skill gems, character sheet, Salvage and Enchant sit inside our windows, and its food, potions, arrows and tools in our HUD bars.
{FateWoven}Fate Woven: its tab is on the Bag's edge. It works together with Path of Valheiman.
{shudnal.ExtraSlots}ExtraSlots: its quick and food rows sit inside the Bag window, with the key above each slot.
{Azumatt.AzuExtendedPlayerInventory}AzuExtendedPlayerInventory: its quick slots are a row in the Bag window like the other mods'.
- Mod authors can add their own action bars: see For mod authors in the README.

These notes are always there: press Esc, What's new! on the world card.

Thanks for the reports and ideas!";

        // The saved key is a hash of the text: new notes are shown again.
        internal static ConfigEntry<string> Seen;
        // Fades the notes in and out.
        private static CanvasGroup _fade;
        /// <summary>
        /// The unscaled time at which Show ran, which is the start of the 0.3 s fade-in in
        /// TickOpen. Unscaled time keeps the fade running when the game's time scale is zero.
        /// </summary>
        private static float _born;
        // Start of the closing fade; -1 while open.
        private static float _closing = -1f;
        /// <summary>
        /// The dialog's outline rect. TickOpen slides it up from 24 px below and scales it from
        /// 0.96 to 1 as the fade eases in.
        /// </summary>
        private static RectTransform _box;
        // Sprites loaded for the notes; freed when they close.
        private static readonly List<Sprite> _pictures = new List<Sprite>();
        /// <summary>
        /// The full-screen overlay node. Open and Tick use it being non-null as "notes exist", and
        /// only Finish and Destroy clear it.
        /// </summary>
        private static RectTransform _root;
        /// <summary>
        /// The scrolled column. Show sets its height from the running layout offset, and TickOpen
        /// compares that height with the viewport.
        /// </summary>
        private static RectTransform _content;
        /// <summary>
        /// Its normalized position reaching the bottom unlocks Close.
        /// </summary>
        private static ScrollRect _scroll;
        /// <summary>
        /// Unlock recolours this and the label below once the notes have been read.
        /// </summary>
        private static Image _closeBg;
        private static TextMeshProUGUI _closeText;
        /// <summary>
        /// Set only by Unlock and reset by Show; the Close button ignores clicks until it is true.
        /// </summary>
        private static bool _read;
        /// <summary>
        /// Cleared when the local player goes away and by Destroy, so the next world load checks
        /// again.
        /// </summary>
        private static bool _checked;     // has decided for this world load
        // False by default; it only becomes true if the player ticks it before
        // closing -- so closing never hides the notes silently.
        private static bool _dontShow;
        // Shown after a world load: they must be scrolled to the end before Close works.
        private static bool _mustRead;
        // True while shown notes have not yet been read to the end.
        internal static bool MustRead { get { return Open && _mustRead && !_read; } }
        // True while the notes are shown.
        internal static bool Open { get { return _root != null; } }
        /// <summary>
        /// Destroys the texture and the sprite of each non-null sprite gathered in Show, then
        /// empties the list so the next Show starts with no leftovers.
        /// </summary>
        private static void FreePictures()
        {
            foreach (Sprite s in _pictures)
                if (s != null)
                {
                    Object.Destroy(s.texture);
                    Object.Destroy(s);
                }
            _pictures.Clear();
        }
        /// <summary>
        /// Tick does nothing while Seen is null, so this must run before the notes can appear.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            Seen = c.Bind("Panels", "WhatsNewSeen", "",
                "Which What's new notes you chose not to see again (set by the game; clear it to see them at each world load again).");
        }
        // Hash of the notes: when they change, the key does too and the
        // player sees the notes once more.
        private static string Key { get { return Notes.GetStableHashCode().ToString(); } }
        /// <summary>
        /// While the notes are open, only the animation runs. Losing the local player resets the
        /// check for the next world load. _checked is set only after the config, the canvas and a
        /// visible HUD are all there, so a hidden HUD delays the decision rather than skipping it.
        /// </summary>
        internal static void Tick()
        {
            if (_root != null) { TickOpen(); return; }
            if (Player.m_localPlayer == null) { _checked = false; return; }
            if (_checked || Seen == null || Root.Canvas == null) return;
            if (Hud.instance != null && Hud.IsUserHidden()) return;   // don't pop in over the hidden HUD
            _checked = true;
            // A matching saved key ends the decision for this world load, and _checked stays true
            // so the hash is not recomputed every frame.
            if (Seen.Value == Key) return;
            Show();
        }
        /// <summary>
        /// Builds the whole dialog, a fixed 620x640 box holding a 564-wide view with a 548-wide
        /// content column. With mustRead false, Close works at once and the subtitle changes.
        /// </summary>
        internal static void Show(bool mustRead = true)
        {
            _mustRead = mustRead;
            _born = Time.unscaledTime;
            _closing = -1f;
            ThemeData t = Plugin.Instance.ThemeData;
            _root = Kit.Fill(Kit.Node(Root.Canvas.transform, "elrivia-whatsnew"), 0f);
            Canvas ov = _root.gameObject.AddComponent<Canvas>();
            ov.overrideSorting = true; ov.sortingOrder = 32002;   // over the inventory windows
            _root.gameObject.AddComponent<GraphicRaycaster>();
            _root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);   // dim veil
            _fade = _root.gameObject.AddComponent<CanvasGroup>();
            // The overlay starts invisible, and TickOpen fades it in.
            _fade.alpha = 0f;
            var box = Kit.Box(_root, "Box", Theme.C(t.glass), Theme.C(t.line2), 14f);
            Image ol = box.Item1;
            Image bg = box.Item2;
            // Keeps the outline at least 96% opaque: a theme alpha of 0.8 becomes 0.96, and a
            // higher alpha stays as it is.
            ol.color = new Color(ol.color.r, ol.color.g, ol.color.b, Mathf.Max(ol.color.a, 0.96f));
            RectTransform rt = _box = ol.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(620f, 640f);
            Knots.DialogTop(rt, 16f, Theme.C(t.accent));
            TMP_Text title = Kit.Text(rt, "Title", "What's new in PriteVel", Fonts.Norse, 24f, Color.white);
            title.alignment = TextAlignmentOptions.Center;
            Kit.At(title.rectTransform, 0f, 38f, 620f, 34f);
            TMP_Text sub = Kit.Text(rt, "Sub", mustRead ? "Scroll to the end to close" : "The changes in this version", Fonts.Medium, 13f, Theme.C(t.dim));
            sub.alignment = TextAlignmentOptions.Center;
            Kit.At(sub.rectTransform, 0f, 72f, 620f, 20f);
            // The viewport is 564x454 and RectMask2D clips the content to it. The transparent
            // Image gives the empty parts of the view a graphic to hit, so the wheel and drags
            // still reach the scroll.
            RectTransform view = Kit.At(Kit.Node(rt, "View"), 28f, 104f, 564f, 454f);
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            _content = Kit.Node(view, "Content");
            // The content spans the top of the view with its pivot at the top, so setting its
            // height later grows it downward.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            // The running offset of the next block in the content. Text blocks add their height
            // plus 10, and pictures add their height plus 12.
            float y = 0f;
            StringBuilder text = new StringBuilder();
            // Turns the buffered lines into one label measured at 548 wide. Flush runs only before
            // an icon row, before a picture and at the end, so paragraphs split by blank lines
            // share one label with an empty line inside it. An empty buffer adds nothing, so
            // repeated calls are harmless.
            void Flush()
            {
                string para = text.ToString().Trim('\n');
                text.Clear();
                if (para.Length == 0) return;
                TMP_Text label = Kit.Text(_content, "Notes", para, Fonts.Medium, 15f, Theme.C(t.text));
                label.richText = true;
                label.textWrappingMode = TextWrappingModes.Normal;
                label.alignment = TextAlignmentOptions.TopLeft;
                label.lineSpacing = 6f;
                float th = label.GetPreferredValues(para, 548f, 0f).y;
                Kit.At(label.rectTransform, 0f, y, 548f, th);
                y += th + 10f;
            }
            // Stripping '\r' lets the verbatim string parse the same when the source uses CRLF
            // line endings.
            foreach (string raw in Notes.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                // "{mod id} text" -> the mod's icon left of the paragraph's first line
                if (line.StartsWith("{") && line.IndexOf('}') > 1)
                {
                    int cl = line.IndexOf('}');
                    string rest = line.Substring(cl + 1);
                    Sprite s = Kit.ModIcon(line.Substring(1, cl - 1));
                    // The "- " prefix makes the fallback match the bullet lines, and the line
                    // stays in the buffer until the next Flush.
                    if (s == null) { text.Append("- ").Append(rest).Append('\n'); continue; }   // mod not installed: the plain line
                    // Pending text is written first so that it lands above the icon row.
                    Flush();
                    _pictures.Add(s);
                    Graphic tile = Kit.Box(_content, "ModIcon", new Color(0f, 0f, 0f, 0.3f), Theme.C(t.line2), 6f).Item1;
                    // A 30x30 tile sits at the left. The label beside it starts at 40 and is 508
                    // wide, which is 548 minus 40.
                    Kit.At(tile.rectTransform, 0f, y + 1f, 30f, 30f);
                    Image picture = Kit.Img(tile.rectTransform, "I", s);
                    Kit.Fill(picture.rectTransform, 2f);
                    picture.preserveAspect = true;
                    TMPro.TextMeshProUGUI label = Kit.Text(_content, "Notes", rest, Fonts.Medium, 15f, Theme.C(t.text));
                    label.richText = true;
                    label.textWrappingMode = TextWrappingModes.Normal;
                    label.alignment = TextAlignmentOptions.TopLeft;
                    label.lineSpacing = 6f;
                    // The height is at least 32 so that the next block clears the tile: a one-line
                    // label measuring 22 still advances y by 42.
                    float th = Mathf.Max(32f, label.GetPreferredValues(rest, 508f, 0f).y);
                    Kit.At(label.rectTransform, 40f, y, 508f, th);
                    y += th + 10f;
                }
                else if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    Flush();
                    // The name between the brackets, so "[layout]" asks for "layout". A picture
                    // that is not found is skipped without leaving a gap.
                    Sprite s = Kit.Picture(line.Substring(1, line.Length - 2));
                    if (s == null) continue;                   // picture not found
                    _pictures.Add(s);
                    // Wide pictures shrink to 548 and keep their aspect: a 1096x600 sprite becomes
                    // 548x300. Narrower pictures keep their size and are centred by the (548 - w)
                    // / 2 offset.
                    float w = Mathf.Min(548f, s.rect.width);
                    float h = w * s.rect.height / s.rect.width;
                    Graphic frame = Kit.Box(_content, "Picture", new Color(0f, 0f, 0f, 0.3f), Theme.C(t.line2), 8f).Item1;
                    Kit.At(frame.rectTransform, (548f - w) / 2f, y, w, h);
                    Image picture = Kit.Img(frame.rectTransform, "Image", s);
                    Kit.Fill(picture.rectTransform, 1f);
                    picture.preserveAspect = true;
                    y += h + 12f;
                }
                else if (line.Length == 0) text.Append('\n');
                else text.Append(line).Append('\n');
            }
            // Writes out the text left after the last icon or picture.
            Flush();
            // The link row is placed 6 px below the last block, and the next line reserves 58 px
            // for it.
            Links.Row(_content, 32f, y + 6f, t);
            y += 58f;
            // Fixes the content height to the stacked total, and the clamped ScrollRect below
            // scrolls within it.
            _content.sizeDelta = new Vector2(0f, y + 4f);
            _scroll = view.gameObject.AddComponent<ScrollRect>();
            _scroll.content = _content;
            _scroll.horizontal = false;
            // The high sensitivity makes each wheel step cover a large distance.
            _scroll.scrollSensitivity = 1500f;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            // A 4 px bar just right of the view, with the same top and height.
            RectTransform bar = Kit.At(Kit.Node(rt, "Bar"), 598f, 104f, 4f, 454f);
            Image handle = Kit.Panel(bar, "Handle", Theme.C(t.line2), 2f);
            Kit.Fill(handle.rectTransform, 0f);
            Scrollbar sb = bar.gameObject.AddComponent<Scrollbar>();
            // BottomToTop matches the ScrollRect, where a vertical position of 0 is the bottom.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.handleRect = handle.rectTransform;
            sb.targetGraphic = handle;
            _scroll.verticalScrollbar = sb;
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            _closeBg = Kit.Panel(rt, "Close", Theme.C(t.raised2), 9f);
            Kit.At(_closeBg.rectTransform, 210f, 578f, 200f, 42f);
            _closeBg.raycastTarget = true;   // grey until the notes are read to the end
            _closeText = Kit.Text(_closeBg.rectTransform, "T", "Close", Fonts.Bold, 15f, Theme.C(t.mute));
            _closeText.alignment = TextAlignmentOptions.Center;
            Kit.Fill(_closeText.rectTransform, 0f);
            // Clicks before the notes are read do nothing, because Close runs only when _read is
            // true.
            Kit.Lit(_closeBg.gameObject.AddComponent<Button>(), null).onClick.AddListener(delegate
            {
                if (_read) Close();
            });
            // "Don't show again" -- hidden once these notes are marked as seen.
            _dontShow = false;
            // The checkbox appears only while these notes are not yet marked as seen. When it is
            // absent, _dontShow stays false.
            if (Seen == null || Seen.Value != Key)
            {
                Image tick = null;
                // Toggle captures tick, which is assigned below before any click can reach it.
                void Toggle()
                {
                    _dontShow = !_dontShow;
                    tick.enabled = _dontShow;
                }
                Graphic box2 = Kit.Box(rt, "DontShow", Theme.C(t.raised), Theme.C(t.line2), 5f).Item1;
                Kit.At(box2.rectTransform, 32f, 590f, 18f, 18f);
                box2.raycastTarget = true;
                tick = Kit.IconImg(box2.rectTransform, "check", Theme.C(t.accent), 14f);
                Kit.At(tick.rectTransform, 2f, 2f, 14f, 14f);   // a 14px tick inside the 18px box
                tick.enabled = false;
                // label beside it, also clickable (same handler).
                TMP_Text label = Kit.Text(rt, "DontShowLabel", "Don't show again", Fonts.Medium, 13f, Theme.C(t.dim));
                label.alignment = TextAlignmentOptions.MidlineLeft;
                Kit.At(label.rectTransform, 58f, 586f, 140f, 26f);
                label.raycastTarget = true;   // so the label receives the click
                // The box and the label both call Toggle, so a click on either flips the same
                // flag.
                Kit.Lit(box2.gameObject.AddComponent<Button>(), null).onClick.AddListener((UnityAction)Toggle);
                label.gameObject.AddComponent<Button>().onClick.AddListener((UnityAction)Toggle);
                TextLift dl = label.gameObject.AddComponent<TextLift>();
                dl.Label = label.rectTransform;
                dl.Tint = label;
                dl.Over = Color.white;
            }
            // Resets the read state so that a reopened dialog starts locked when mustRead is true.
            _read = false;
            if (!mustRead) Unlock();   // opened from the menu: closable right away
            Log.Info("what's new: shown");
        }
        /// <summary>
        /// The progress runs from 0 to 1 over 0.3 s after _born, or from 1 to 0 over 0.18 s after
        /// _closing.
        /// </summary>
        private static void TickOpen()
        {
            float opening = _closing >= 0f ? 1f - Mathf.Clamp01((Time.unscaledTime - _closing) / 0.18f)
                                           : Mathf.Clamp01((Time.unscaledTime - _born) / 0.3f);
            // A cubic ease-out, where e = 1 - (1 - p)^3; p = 0.5 gives 0.875, so most of the
            // motion happens early.
            float e = 1f - (1f - opening) * (1f - opening) * (1f - opening);
            if (_fade != null) _fade.alpha = e;
            if (_box != null) { _box.anchoredPosition = new Vector2(0f, -24f * (1f - e)); _box.localScale = Vector3.one * (0.96f + 0.04f * e); }
            // Once fully faded out, Finish tears the dialog down. While closing, the read check is
            // skipped.
            if (_closing >= 0f) { if (opening <= 0f) Finish(); return; }
            if (_read || _scroll == null) return;
            // Unlocks when the content fits in the view (with 1 px slack) or the scroll is within
            // 1% of the bottom.
            if (_content.rect.height <= ((RectTransform)_scroll.transform).rect.height + 1f || _scroll.verticalNormalizedPosition <= 0.01f)
                Unlock();
        }
        /// <summary>
        /// Marks the notes as read and turns Close to the accent colour with dark text. After this,
        /// TickOpen stops checking the scroll.
        /// </summary>
        private static void Unlock()
        {
            _read = true;
            ThemeData t = Plugin.Instance.ThemeData;
            _closeBg.color = Theme.C(t.accent);
            _closeText.color = new Color(0.03f, 0.1f, 0.06f);
        }
        internal static void Dismiss()
        {
            // marks these notes as seen, and closes them if they are shown
            if (Seen != null) Seen.Value = Key;
            if (Open) { _dontShow = true; Close(); }    // closing through the menu counts as "don't show again"
        }
        /// <summary>
        /// Close only starts the fade, and TickOpen must keep running for Finish to remove the
        /// dialog.
        /// </summary>
        internal static void Close()
        {
            if (Seen != null && _dontShow) Seen.Value = Key;   // only if the player chose it: not silent
            // A second call does not restart the fade, because _closing is set only while
            // negative. Turning off blocksRaycasts lets clicks pass through the fading overlay.
            if (_closing < 0f) { _closing = Time.unscaledTime; if (_fade != null) _fade.blocksRaycasts = false; }
            Log.Info("what's new: read and closed");
        }
        /// <summary>
        /// Clears the UI references and _closing so that Open turns false and the next Show starts
        /// fresh. _checked stays true, so Tick does not show the notes again in the same world
        /// load.
        /// </summary>
        private static void Finish()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
            FreePictures();
            _root = null; _content = null; _scroll = null; _closeBg = null; _closeText = null; _fade = null; _box = null; _closing = -1f;
        }
        /// <summary>
        /// Tears the dialog down at once without a fade, and resets _checked so that the next world
        /// load decides again.
        /// </summary>
        internal static void Destroy()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
            FreePictures();
            _root = null; _checked = false;
        }
    }
}
