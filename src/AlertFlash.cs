/*
 * Tints the HUD canvas red from a white vignette sprite, built on the first Tick that has a live
 * local player and reused after that. Each Tick sets the alpha to the larger of the low-health
 * pulse and a decaying eitr flash. Hide only zeroes the alpha. Destroy drops the image, so the
 * next Tick builds it again, while the cached vignette sprite is kept.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

// Low-health red vignette and a flash when eitr runs out.
namespace PriteVel
{
    // Red screen-edge warning, drawn from a generated vignette sprite. Below a quarter
    // health it pulses, stronger and faster the lower health goes.
    // The eitr piece (flash, at most 0.35 alpha) fires on the rising edge,
    // the first frame eitr reads empty.
    internal static class AlertFlash
    {
        /// <summary>
        /// Tick reads On.Value before anything else, so Bind must have run first.
        /// </summary>
        internal static ConfigEntry<bool> On;
        private static Image _img;
        private static Sprite _vignette;
        /// <summary>
        /// Eitr flash strength, from 1 down to 0. It falls by 3 per second, so a flash fades out in
        /// about a third of a second.
        /// </summary>
        private static float _flash;
        /// <summary>
        /// Last frame's eitr state, kept so that a flash fires once per emptying and not on every
        /// frame that eitr stays low.
        /// </summary>
        private static bool _eiWasOut;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("HUD", "AlertFlash", true, "Red vignette pulse at low health; a flash when eitr runs out.");
        }

        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (!On.Value || p == null || Root.Canvas == null || p.IsDead())
            {
                Hide();
                return;
            }
            if (_img == null)
            {
                // The image starts fully transparent, and only its alpha is changed afterwards.
                _img = Kit.Img(Root.Canvas.transform, "elrivia-alert", Vignette(), new Color(0.85f, 0.08f, 0.06f, 0f));
                Kit.Fill(_img.rectTransform);
                _img.raycastTarget = false;
                // As the first sibling it draws behind every other element on the canvas.
                _img.transform.SetAsFirstSibling();
            }
            // Players with no eitr pool (max 0) never trigger the flash.
            bool ei = p.GetMaxEitr() > 0f && p.GetEitr() < 1f;
            if (ei && !_eiWasOut) _flash = 1f;
            _eiWasOut = ei;
            float hp = p.GetHealthPercentage();
            float a = 0f;
            if (hp < 0.25f)
            {
                // t goes from 0 at 25% health to 1 at 0%. At 12.5% health, t is 0.5, the peak is
                // 0.29 and the pulse runs at 5 rad/s, so alpha swings between 0.058 and 0.29.
                float t = 1f - hp / 0.25f;
                a = (0.18f + 0.22f * t) * (0.6f + 0.4f * Mathf.Sin(Time.time * (3f + 4f * t)));
            }
            _flash = Mathf.MoveTowards(_flash, 0f, Time.deltaTime * 3f);
            // The flash and the pulse are combined with a max, not summed, so alpha never exceeds
            // 0.4.
            a = Mathf.Max(a, 0.35f * _flash);
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) a = 0f;
            var c = _img.color;
            // Assigning the colour only on a visible change avoids touching the Graphic every
            // frame.
            if (Mathf.Abs(c.a - a) > 0.002f) { c.a = a; _img.color = c; }
        }

        private static void Hide()
        {
            if (_img != null && _img.color.a > 0f) { var c = _img.color; c.a = 0f; _img.color = c; }
        }

        // White radial vignette, clear middle to saturated corners.
        private static Sprite Vignette()
        {
            if (_vignette != null) return _vignette;
            const int n = 128;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "elrivia-vignette" };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    // The x and y weights make the falloff elliptical. At the centre alpha is 0.
                    // At the middle of a side the value is (0.949 - 0.55) / 0.6 = 0.665, which
                    // squares to about 0.44 (alpha 112). At the corners it clamps to 1.
                    float r = Mathf.Clamp01((Mathf.Sqrt(u * u * 0.9f + v * v * 1.1f) - 0.55f) / 0.6f);
                    r *= r;
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(r * 255));
                }
            t.SetPixels32(px);
            // The texture is uploaded without mipmaps, and its CPU-side copy is released.
            t.Apply(false, true);
            return _vignette = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
        }

        internal static void Destroy()
        {
            // The vignette sprite is left alive, so a rebuild after Destroy does not regenerate
            // the texture.
            if (_img != null) Object.Destroy(_img.gameObject);
            _img = null;
        }
    }
}
