using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>Unlock notices as toasts — icon · topic · the name.
/// Stacks (newest bottom), fades after a few seconds, hidden while the inventory is open, capped.</summary>
internal static class UnlockCards
{
    /// <summary>
    /// Times are in seconds of unscaled time, so toasts keep running while the game is paused. H is
    /// the card height and Gap the space between stacked cards, both in canvas units.
    /// </summary>
    const float Life = 4.5f, In = 0.25f, Out = 0.6f, H = 58f, Gap = 8f;
    const int MaxShown = 4;

    /// <summary>
    /// Entries with a null Topic are plain lines from ShowLine. At most 30 entries are held, and
    /// further ones are dropped.
    /// </summary>
    static readonly System.Collections.Generic.Queue<(Sprite Icon, string Topic, string Name)> _queue = new();

    sealed class Card
    {
        public RectTransform Rt;
        public CanvasGroup Cg;
        /// <summary>
        /// A Born of -1 is always replaced when a card is built. A NaN Y means the card has not
        /// been placed yet, so its first Tick snaps it to its slot instead of sliding in from zero.
        /// </summary>
        public float Born = -1, H, Y = float.NaN;
    }
    static readonly System.Collections.Generic.List<Card> _live = new();

    static float _next;

    /// <summary>Height taken by the card stack, so other notices can sit below it
    /// (0 while nothing is shown).</summary>
    internal static float Height
    {
        get
        {
            // The stack reports no height while the inventory is open, because every card is drawn
            // at alpha 0 then.
            if (_live.Count == 0 || InventoryGui.IsVisible()) return 0f;
            // Two full cards give (58 + 8) × 2 = 132, plus 22 when the achievement HUD has no
            // bottom edge, for a total of 154.
            float y = 0; foreach (var c in _live) y += c.H + Gap;
            return y + (Deeds.AchHud.Bottom > 0 ? 0f : 22f);  // the HUD already carries its own top gap
        }
    }

    /// <summary>The unlock cards: each unlock waits out a short window so everything earned at the
    /// same moment is flushed as one burst. In the "few" mode a burst of more than three shows two
    /// cards and folds the rest into one "more" card.</summary>
    const string MoreTopic = "elrivia-more";
    /// <summary>
    /// Collects unlocks until a quiet spell ends the burst, holding at most 200 entries.
    /// </summary>
    static readonly System.Collections.Generic.List<(Sprite Icon, string Topic, string Name)> _burst = new();
    /// <summary>The overflow icons of each collapsed burst (up to 9), taken in order by its "+N more" card.</summary>
    static readonly System.Collections.Generic.Queue<System.Collections.Generic.List<Sprite>> _more = new();
    /// <summary>
    /// The time of the most recent Show. Each new unlock pushes the flush back again.
    /// </summary>
    static float _burstAt;

    /// <summary>A plain line above the cards — the auto-equip notice. Never collapses into a card.</summary>
    internal static void ShowLine(Sprite icon, string text, int amount)
    {
        // An amount of 1 or less shows the bare text. Larger amounts get an accent-coloured "×N"
        // tail.
        if (_queue.Count < 30)
            _queue.Enqueue((icon, null, amount > 1
                ? $"{text}  <color=#{ColorUtility.ToHtmlStringRGB(Theme.C(Plugin.Instance.ThemeData.accent))}>×{amount}</color>" : text));
    }

    internal static void Show(Sprite icon, string topic, string name)
    {
        if (_burst.Count < 200) _burst.Add((icon, topic, name));
        // Each call restarts the quiet window, so a steady stream of unlocks stays in the burst
        // until it pauses.
        _burstAt = Time.unscaledTime;
    }

    static void Flush()
    {
        // A burst is flushed only after Out (0.6 s) has passed with no new unlock.
        if (_burst.Count == 0 || Time.unscaledTime - _burstAt < Out) return;
        // For example, five unlocks in Grouped mode queue two cards and a "+3 more" card. With three
        // or fewer unlocks, or in any other mode, every unlock gets its own card.
        bool many = Cfg.UnlockNotices.Value == Cfg.Unlock.Grouped && _burst.Count > 3;
        for (int i = 0, n = many ? 2 : _burst.Count; i < n && _queue.Count < 30; i++)
            _queue.Enqueue(_burst[i]);
        if (many)  // more than three at once — show two, fold the rest into one card
        {
            var overflow = new System.Collections.Generic.List<Sprite>();
            // The overflow starts at index 2 and keeps at most 9 icons. The "+N more" count still
            // covers the whole overflow.
            for (int i = 2; i < _burst.Count && overflow.Count < 9; i++) overflow.Add(_burst[i].Icon);
            // Each MoreTopic entry in the queue takes the oldest list from _more when its card is
            // built, so both queues must advance in the same order.
            _more.Enqueue(overflow);
            _queue.Enqueue((null, MoreTopic, $"+{_burst.Count - 2} more"));
        }
        _burst.Clear();
    }

    internal static void Tick(float top)
    {
        float now = Time.unscaledTime;
        Flush();
        bool panel = InventoryGui.IsVisible();
        // A new card appears only when the inventory is closed, fewer than 4 cards are live, and
        // the stagger gap has passed.
        if (!panel && _queue.Count > 0 && _live.Count < MaxShown && now >= _next)
        {
            var (icon, topic, name) = _queue.Dequeue();
            _live.Add(Build(icon, topic, name, now));
            // Stagger so simultaneous unlocks appear one at a time.
            _next = now + 0.35f;
        }

        float y = top;
        for (int i = 0; i < _live.Count; i++)
        {
            var c = _live[i];
            // Moving Born forward by the frame time freezes the card's age, so its lifetime does
            // not run out while the panel is open.
            if (panel) c.Born += Time.unscaledDeltaTime; // hold while a crafting panel is open
            float age = now - c.Born;
            // With more waiting in the queue, the cards on screen leave sooner to make room.
            float life = _queue.Count > 0 ? 2.7f : Life;
            // A card is also dropped if its object was destroyed elsewhere. The i-- keeps the loop
            // from skipping the card after it.
            if (age > life + Out || c.Rt == null)
            {
                if (c.Rt != null) Object.Destroy(c.Rt.gameObject);
                _live.RemoveAt(i--);
                continue;
            }
            // This easing does not depend on frame rate. At 60 fps about 18% of the remaining
            // distance is covered each frame.
            c.Y = float.IsNaN(c.Y) ? y : Mathf.Lerp(c.Y, y, 1 - Mathf.Exp(-12f * Time.unscaledDeltaTime)); // slide down as older ones fade
            // A new card starts 40 units left of its resting x of 24 and slides right over In
            // (0.25 s).
            float slide = age < In ? (1 - age / In) * -40f : 0;
            c.Rt.anchoredPosition = new Vector2(24 + slide, -c.Y);
            // Alpha rises over 0.25 s, holds at 1, then falls to 0 over 0.6 s after life. A card
            // is removed once it has been fully faded.
            c.Cg.alpha = age < In ? age / In : age > life ? 1 - (age - life) / Out : 1f;
            if (panel) c.Cg.alpha = 0f;  // still ticking, so they come straight back on close
            y += c.H + Gap;
        }
    }

    static Card Build(Sprite icon, string topic, string name, float now)
    {
        var th = Plugin.Instance.ThemeData;
        if (topic == null)  // a plain inline line (the auto-equip notice) above the cards
        {
            // No panel behind it: a glyph and one readable line.
            var msg = Kit.Node(Root.Canvas.transform, "elrivia-msg");
            msg.pivot = msg.anchorMin = msg.anchorMax = new Vector2(0, 1);
            var cg = msg.gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false; cg.alpha = 0;
            float pad = 14f;
            if (icon != null)
            {
                var ic = Kit.Img(msg, "I", icon);
                Kit.At(ic.rectTransform, 12f, 3f, 26f, 26f);
                ic.preserveAspect = true;
                pad = 46f;
            }
            var label = Kit.Text(msg, "T", name, Fonts.Medium, 14f, Color.white);
            label.richText = true;
            label.overflowMode = TextOverflowModes.Ellipsis;
            // Use the font's own material so the outline draws on this text alone.
            label.fontSharedMaterial = label.font.material;
            label.outlineWidth = 0.10f;
            label.outlineColor = new Color32(0, 0, 0, 120);
            // For a label 200 wide with an icon, the band is 200 + 46 + 120 = 366 wide. It is
            // never wider than 520.
            float mw = Mathf.Min(Kit.W(label) + pad + 120f, 520f);  // the amount tail still fits
            // The label is clipped to leave 20 units at the right of the band. An over-long line
            // therefore ellipsizes instead of running past it.
            Kit.At(label.rectTransform, pad, 0f, Mathf.Min(Kit.W(label) + 4f, mw - pad - 20f), 32f);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            // A faintly dark band behind the line, fading out to the right, painted under the content.
            var band = Kit.Node(msg, "Band").gameObject.AddComponent<RawImage>();
            band.texture = SkillBanner.FadeTex;
            band.uvRect = new Rect(0.5f, 0f, 0.5f, 1f);  // light from the left
            band.color = new Color(0.04f, 0.045f, 0.05f, 0.78f);
            band.raycastTarget = false;
            Kit.At(band.rectTransform, 0f, 0f, mw, 32f);
            // Moving the band to first sibling makes it draw beneath the glyph, tick and text.
            band.transform.SetAsFirstSibling();
            // A thin accent tick left of the text.
            var tick = Kit.Panel(msg, "Tick", Theme.C(th.accent), 1f);
            Kit.At(tick.rectTransform, 0f, 7f, 2f, 18f);
            msg.sizeDelta = new Vector2(mw, 32f);
            return new Card { Rt = msg, Cg = cg, Born = now, H = 32f };
        }
        if (topic == MoreTopic)  // one shared card for the rest of a collapsed burst
        {
            const float mh = H;  // = card height
            var (mb, _) = Kit.Box(Root.Canvas.transform, "elrivia-unlock", Theme.C(th.glass), Theme.C(th.glassLine), 12f);
            var rt = mb.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(300, mh);
            var cg = rt.gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false; cg.alpha = 0;
            var topicLbl = Kit.Text(rt, "Topic", "ALSO UNLOCKED", Fonts.Mono, 10f, Theme.C(th.accent));
            topicLbl.characterSpacing = 8f;
            Kit.At(topicLbl.rectTransform, 14f, 9f, 180f, 14f);
            var nameLbl = Kit.Text(rt, "Name", name, Fonts.Bold, 15f, Color.white);
            nameLbl.alignment = TextAlignmentOptions.TopRight;
            Kit.At(nameLbl.rectTransform, 200f, 6f, 86f, 20f);
            // The burst's overflow icons in order, up to 9; the count on the right is the whole
            // overflow, so it can exceed the icons shown.
            var extra = _more.Count > 0 ? _more.Dequeue() : new System.Collections.Generic.List<Sprite>();
            for (int ii = 0; ii < extra.Count; ii++)
            {
                // A null icon leaves its 30-unit slot empty, so the other icons stay in their
                // positions.
                if (extra[ii] == null) continue;
                var img = Kit.Img(rt, "I", extra[ii]);
                Kit.At(img.rectTransform, 14 + ii * 30, 27f, 24f, 24f);
                img.preserveAspect = true;
            }
            return new Card { Rt = rt, Cg = cg, Born = now, H = mh };
        }
        const float w = 300f, h = H;
        var (box, _) = Kit.Box(Root.Canvas.transform, "elrivia-unlock", Theme.C(th.glass), Theme.C(th.glassLine), 12f);
        var r = box.rectTransform;
        r.pivot = r.anchorMin = r.anchorMax = new Vector2(0, 1);
        r.sizeDelta = new Vector2(w, h);
        var group = r.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false; group.alpha = 0;
        var tile = Kit.Box(r, "Tile", Theme.C(th.raised), Theme.C(th.glassLine), 9f).Item1;
        Kit.At(tile.rectTransform, 8f, 8f, 42f, 42f);
        if (icon != null)
        {
            var iimg = Kit.Img(tile.rectTransform, "I", icon);
            Kit.Fill(iimg.rectTransform, 5f);
            iimg.preserveAspect = true;
        }
        var topicTxt = Kit.Text(r, "Topic", topic.ToUpperInvariant(), Fonts.Mono, 10f, Theme.C(th.accent));
        topicTxt.characterSpacing = 8f;
        Kit.At(topicTxt.rectTransform, 60f, 11f, 230f, 14f);
        topicTxt.overflowMode = TextOverflowModes.Ellipsis;
        var nm = Kit.Text(r, "Name", name, Fonts.Bold, 15f, Color.white);
        Kit.At(nm.rectTransform, 60f, 27f, 230f, 22f);
        nm.overflowMode = TextOverflowModes.Ellipsis;
        return new Card { Rt = r, Cg = group, Born = now, H = h };
    }

    internal static void Destroy()
    {
        foreach (var c in _live) if (c.Rt != null) Object.Destroy(c.Rt.gameObject);
        _live.Clear();
        _queue.Clear();
        _burst.Clear();
        _more.Clear();
    }
}

/// <summary>Biome discovery banner: replaces the vanilla message with a centred banner,
/// playing the stinger when the game asks for it.</summary>
[HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowBiomeFoundMsg))]
static class BiomeMessagePatch
{
    static bool Prefix(MessageHud __instance, string text, bool playStinger)
    {
        // Returning true lets the game's own biome message run when there is no canvas or the
        // banner is switched off.
        if (Root.Canvas == null || !Cfg.SkillBanner.Value) return true;  // no custom UI — vanilla MessageHud
        BiomeBanner.Show(Localization.instance.Localize(text ?? ""), playStinger ? __instance.m_biomeFoundStinger : null);
        // Returning false stops the game's own message from showing as well.
        return false;
    }
}

internal static class BiomeBanner
{
    const float In = 0.9f, Hold = 3.6f, Out = 1.2f;

    static readonly System.Collections.Generic.Queue<(string Biome, GameObject Stinger)> _queue = new();
    static RectTransform _root;
    static CanvasGroup _cg;
    static TextMeshProUGUI _name;
    static float _born;

    /// <summary>Discoveries are queued and shown in sequence, capped at 3 pending so a burst of
    /// discoveries doesn't leave a stale backlog.</summary>
    internal static void Show(string biome, GameObject stinger)
    {
        // The fourth and later pending discoveries are dropped rather than queued.
        if (_queue.Count < 3) _queue.Enqueue((biome, stinger));
    }

    internal static void Tick()
    {
        float now = Time.unscaledTime;
        // Only one banner shows at a time. The next one is built only after the current one is
        // destroyed.
        if (_root != null)
        {
            float age = now - _born;
            // With discoveries queued the current name yields early so the next one follows.
            float hold = _queue.Count > 0 ? 1.5f : Hold;
            float ease = age < In ? Mathf.SmoothStep(0, 1, age / In) : 1f;  // eased, not linear
            _cg.alpha = age < In ? ease : age < In + hold ? 1f : 1f - (age - In - hold) / Out;
            _name.characterSpacing = Mathf.Lerp(40f, 12f, ease);  // the letters pull together as it settles
            if (age > In + hold + Out) { Object.Destroy(_root.gameObject); _root = null; }
            return;
        }
        if (_queue.Count == 0) return;
        var (biome, stinger) = _queue.Dequeue();
        // The stinger is spawned when the banner starts rather than when it is queued, so the
        // sound lines up with its banner.
        if (stinger != null) Object.Instantiate(stinger);
        Build(biome);
        _born = now;
    }

    static void Build(string biome)
    {
        var th = Plugin.Instance.ThemeData;
        _root = Kit.Node(Root.Canvas.transform, "elrivia-biome");
        Notices.OnTop(_root);
        _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1);
        _root.anchoredPosition = new Vector2(0, -210);
        _root.sizeDelta = new Vector2(900, 130);
        _cg = _root.gameObject.AddComponent<CanvasGroup>();
        _cg.blocksRaycasts = false;
        _cg.alpha = 0f;  // Tick ramps it in

        // A faint horizontal veil behind the words.
        var veil = Kit.Img(_root, "Glow", SkillBanner.Fade(), new Color(0.03f, 0.035f, 0.04f, 0.55f));
        Kit.At(veil.rectTransform, 0f, 10f, 900f, 110f);

        // The caption, with a fading line on each side of it.
        var top = Kit.Text(_root, "Label", "BIOME DISCOVERED", Fonts.Mono, 11f, Theme.C(th.accent));
        top.characterSpacing = 16f;
        top.alignment = TextAlignmentOptions.Center;
        Kit.At(top.rectTransform, 0f, 18f, 900f, 16f);
        // Each fading line stands 18 units clear of the caption text on either side, around the
        // centre at x = 450.
        float halfW = Kit.W(top) / 2f + 18f;
        // The two lines use opposite UV halves so both fade outward.
        foreach (var (x, uv) in new[] {
            (450 - halfW - 200f, new Rect(0, 0, 0.5f, 1)), (450 + halfW, new Rect(0.5f, 0, 0.5f, 1))})
        {
            var beam = Kit.Node(_root, "Line").gameObject.AddComponent<RawImage>();
            beam.texture = SkillBanner.FadeTex;
            beam.uvRect = uv;
            beam.color = new Color(0.13f, 0.84f, 0.49f, 0.80f);
            beam.raycastTarget = false;
            Kit.At(beam.rectTransform, x, 25.5f, 200f, 1f);
        }

        _name = Kit.Text(_root, "Name", biome.ToUpperInvariant(), Fonts.Bold, 46f, Color.white);
        _name.alignment = TextAlignmentOptions.Center;
        Kit.At(_name.rectTransform, 0f, 36f, 900f, 60f);
        _name.fontSharedMaterial = _name.font.material;
        _name.outlineWidth = 0.12f;
        _name.outlineColor = new Color32(0, 0, 0, 140);
        // The in-game day and clock under the name.
        var time = "";
        var env = EnvMan.instance;
        if (env != null)
            time = $"Day {env.GetDay()} · {(int)(env.GetDayFraction() * 24f):00}:{(int)(env.GetDayFraction() * 1440f) % 60:00}";
        var sub = Kit.Text(_root, "Day", time, Fonts.Mono, 12f, Theme.C(th.dim));
        sub.alignment = TextAlignmentOptions.Center;
        Kit.At(sub.rectTransform, 0f, 100f, 900f, 16f);
    }

    internal static void Destroy()
    {
        if (_root != null) Object.Destroy(_root.gameObject);
        _root = null;
        // Clearing the queue drops pending discoveries, not only the banner on screen.
        _queue.Clear();  // don't replay a stale discovery after a teleport
    }
}
