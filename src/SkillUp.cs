/*
 * Intercepts MessageHud.ShowMessage and reroutes messages to custom widgets. World-saved lines are
 * passed to SaveBadge, and an exact power-not-ready message becomes an ActionToast. Other
 * non-skill-up messages, when the Messages setting is on, are localized, optionally logged through
 * the reflected AddLog, and sent to UnlockCards (top-left) or CenterPill, with an icon from
 * NoticeIcons when the caller gave none. Skill-ups are parsed into a skill name and level and
 * queued in SkillBanner. SkillBanner shows one banner at a time: Tick animates the current banner
 * and, once it is destroyed, builds the next queued one on a later frame. SkillBanner also owns a
 * fade sprite that other code can reuse.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Skill-up messages become a banner at the top with a ring icon; other messages go to the
    // unlock-card column or the center pill.
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    internal static class SkillUpMessagePatch
    {
        // The localized name of the active guardian power, or "Power" when there is none.
        internal static string PowerName()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "Power";
            p.GetGuardianPowerHUD(out StatusEffect power, out _);
            return power != null ? Localization.instance.Localize(power.m_name) : "Power";
        }

        /// <summary>
        /// Looked up by name because AddLog is not public; if the lookup finds nothing, ?.Invoke
        /// skips logging.
        /// </summary>
        private static readonly MethodInfo AddLog = AccessTools.Method(typeof(MessageHud), "AddLog");

        private static bool Prefix(MessageHud __instance, MessageHud.MessageType type, string text, int amount, Sprite icon,
            bool showDespiteHiddenHUD, bool log)
        {
            if (text == null || Root.Canvas == null) return true;
            // Covers "$msg_worldsaved…" lines except the cloud-storage ones; the stock message
            // runs only when SaveBadge.Saved() returns false.
            if (text.StartsWith("$msg_worldsaved") && !text.StartsWith("$msg_worldsavedcloud")) return !SaveBadge.Saved();

            if (text == "$hud_powernotready" && Player.m_localPlayer != null)
            {
                ActionToast.Show(PowerName() + " is recharging", false);
                return false;
            }

            if (!text.StartsWith("$msg_skillup") || !Cfg.SkillBanner.Value)
            {
                if (!Cfg.Messages.Value) return true;
                // With the HUD hidden by the user, the message is swallowed unless the caller
                // forces it to show.
                if (Hud.IsUserHidden() && !showDespiteHiddenHUD) return false;
                if (icon == null) icon = NoticeIcons.For(text);
                string msg = Localization.instance.Localize(text);
                // The log gets the localized string, so it matches what is displayed.
                if (log) AddLog?.Invoke(__instance, new object[] { msg });
                if (type == MessageHud.MessageType.TopLeft) UnlockCards.ShowLine(icon, msg, amount);
                else CenterPill.Show(icon, msg);
                return false;
            }

            // For a line like "$msg_skillup $skill_swords: 21", the skill token is "$skill_swords"
            // (between the first space and the last colon) and the level is "21".
            int colon = text.LastIndexOf(':');
            int space = text.IndexOf(' ');
            // Without both a space and a colon, the stock handler shows the line.
            if (colon < 0 || space < 0) return true;
            string skill = Localization.instance.Localize(text.Substring(space + 1, colon - space - 1).Trim());
            SkillBanner.Show(icon, skill, text.Substring(colon + 1).Trim());
            return false;
        }
    }

    // One banner at a time — skill-ups queue behind whatever is on screen rather than overlapping.
    internal static class SkillBanner
    {
        /// <summary>
        /// Seconds spent fading in, holding at full alpha and fading out.
        /// </summary>
        private const float In = 0.30f, Hold = 3.0f, Out = 0.7f;

        private static readonly Queue<(Sprite icon, string skill, string level)> _queue =
            new Queue<(Sprite, string, string)>();
        private static RectTransform _root, _ring;
        private static CanvasGroup _cg;
        private static float _born = -1f;

        internal static void Show(Sprite icon, string skill, string level)
        {
            // At most six skill-ups wait; any beyond that are dropped.
            if (_queue.Count >= 6) return;
            _queue.Enqueue((icon, skill, level));
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (_root != null)
            {
                // Checked every frame, so a skill-up that arrives while a banner is showing
                // shortens that banner's hold to 1.4 s.
                float hold = _queue.Count > 0 ? 1.4f : Hold;
                float t = now - _born;
                // With nothing queued, at t=3.65 the fade-out has run 0.35 of 0.7 s, so alpha is
                // 0.5.
                _cg.alpha = t < In ? t / In : t < In + hold ? 1f : 1f - (t - In - hold) / Out;
                // The ring shrinks from 1.25 to 1 during the fade-in.
                float s = t < In ? Mathf.Lerp(1.25f, 1f, t / In) : 1f;
                _ring.localScale = new Vector3(s, s, 1f);
                // The banner is removed after 4.0 s alone or 2.4 s when others wait; the early
                // return means the next banner is built on a later Tick.
                if (t > In + hold + Out) { Object.Destroy(_root.gameObject); _root = null; }
                return;
            }
            // A banner is built only when none is on screen.
            if (_queue.Count > 0)
            {
                (Sprite icon, string skill, string level) next = _queue.Dequeue();
                Build(next.icon, next.skill, next.level);
                // Alpha stays 0 from Build until the next Tick computes it from _born.
                _born = now;
            }
        }

        private static Texture2D _fadeTex;
        private static Sprite _fade;

        /// <summary>
        /// Calls Fade first so the texture exists before it is returned.
        /// </summary>
        internal static Texture2D FadeTex { get { Fade(); return _fadeTex; } }

        internal static Sprite Fade()
        {
            // Built lazily once and reused until Destroy releases it.
            if (_fade != null) return _fade;
            var t = new Texture2D(256, 1, TextureFormat.RGBA32, false) { name = "elrivia-fade" };
            t.wrapMode = TextureWrapMode.Clamp;
            _fadeTex = t;
            for (int i = 0; i < 256; i++)
            {
                // d runs from 0 at the centre to 1 at either end; alpha is 1 up to d=0.25 and then
                // eases smoothly to 0 at the edges.
                float d = Mathf.Abs(i - 127.5f) / 127.5f;
                float a = 1f - Mathf.SmoothStep(0.25f, 1f, d);
                t.SetPixel(i, 0, new Color(1f, 1f, 1f, a));
            }
            t.Apply();
            // Covers the whole 256×1 texture with a centred pivot.
            _fade = Sprite.Create(t, new Rect(0f, 0f, 256f, 1f), new Vector2(0.5f, 0.5f), 100f);
            return _fade;
        }

        private static void Build(Sprite icon, string skill, string level)
        {
            ThemeData t = Plugin.Instance.ThemeData;
            _root = Kit.Node(Root.Canvas.transform, "elrivia-skillbanner");
            Notices.OnTop(_root);
            // Anchored at the top centre and hung 140 px below the top edge.
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 1f);
            _root.anchoredPosition = new Vector2(0f, -140f);
            _root.sizeDelta = new Vector2(760f, 174f);
            _cg = _root.gameObject.AddComponent<CanvasGroup>();
            _cg.blocksRaycasts = false;
            _cg.alpha = 0f;

            // Faded at both ends — the lines taper out instead of stopping at hard edges.
            Sprite fade = Fade();
            Kit.At(Kit.Img(_root, "Band", fade, new Color(0.06f, 0.065f, 0.07f, 0.92f)).rectTransform, 0f, 90f, 760f, 84f);
            // The two 1 px lines sit at 90 and 173, framing the band's top and bottom rows.
            Kit.At(Kit.Img(_root, "Top", fade, new Color(0.13f, 0.84f, 0.49f, Out)).rectTransform, 0f, 90f, 760f, 1f);
            Kit.At(Kit.Img(_root, "Bottom", fade, new Color(0.13f, 0.84f, 0.49f, 0.35f)).rectTransform, 0f, 90f + 84f - 1f, 760f, 1f);

            // The ring's x of 342 equals 380 minus half its 76 px width.
            _ring = Kit.At(Kit.Box(_root, "Ring", new Color(0.06f, 0.065f, 0.07f, 0.96f), Theme.C(t.accent), 38f).Item1.rectTransform,
                342f, 6f, 76f, 76f);
            _ring.pivot = new Vector2(0.5f, 0.5f);
            // Centred where Kit.At put it: 380 is half the 760 width and 44 down leaves the 76-high
            // ring above the band's 90–174 strip.
            _ring.anchoredPosition = new Vector2(380f, -44f);
            if (icon != null)
            {
                Image ic = Kit.Img(_ring, "Icon", icon);
                Kit.Fill(ic.rectTransform, 16f);
                ic.preserveAspect = true;
            }

            TMPro.TMP_Text label = Kit.Text(_root, "Label", "SKILL IMPROVED", Fonts.Mono, 10.5f, Theme.C(t.accent));
            label.characterSpacing = 10f;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            Kit.At(label.rectTransform, 0f, 100f, 760f, 14f);

            TMPro.TMP_Text name = Kit.Text(_root, "Name", skill, Fonts.Bold, 24f, Color.white);
            name.alignment = TMPro.TextAlignmentOptions.Center;
            Kit.At(name.rectTransform, 0f, 114f, 760f, 30f);

            TMPro.TMP_Text lvl = Kit.Text(_root, "Level", "Level " + level, Fonts.Mono, 12.5f, Theme.C(t.dim));
            lvl.alignment = TMPro.TextAlignmentOptions.Center;
            Kit.At(lvl.rectTransform, 0f, 146f, 760f, 16f);
        }

        internal static void Destroy()
        {
            // Clears the queue too, so no pending banner appears after teardown.
            if (_root != null) Object.Destroy(_root.gameObject);
            _root = null;
            _queue.Clear();
            // The sprite and its texture are separate objects and are destroyed separately; the
            // next Fade() call rebuilds both.
            if (_fade != null) Object.Destroy(_fade);
            if (_fadeTex != null) Object.Destroy(_fadeTex);
            _fade = null; _fadeTex = null;
        }
    }
}
