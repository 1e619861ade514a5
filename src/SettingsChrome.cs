/*
 * Holds a switch visual and a set of Harmony patches that adjust the game's UI. SwitchLook
 * repaints a toggle's track and knob only when the toggle's state changes. The patches keep the
 * pause menu's canvas group live while the settings or players page is open, and stop the pause
 * menu from opening a second settings page. They also raise an opened dropdown list above other
 * canvases and build a standalone logo sprite when the title screen starts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel
{
    // The glassy switch.
    internal class SwitchLook : MonoBehaviour
    {
        /// <summary>
        /// Set by Init, which must run before the first LateUpdate because LateUpdate reads the
        /// toggle without a null check.
        /// </summary>
        Toggle _tg;
        Image _track;
        RectTransform _knob;
        Color _on, _off;

        internal void Init(Toggle tg, Image track, RectTransform knob, Color on, Color off)
        {
            _tg = tg; _track = track; _knob = knob;
            _on = on; _off = off;
        }

        /// <summary>
        /// Starts at -1, which matches neither state, so the first LateUpdate always paints.
        /// </summary>
        int _last = -1;
        void LateUpdate()
        {
            int now = _tg.isOn ? 1 : 0;
            if (now == _last)
                return;
            _last = now;
            _track.color = now == 1 ? _on : _off;
            // Only the first position argument differs between the states, 25 when on and 3 when
            // off.
            Kit.At(_knob, now == 1 ? 25f : 3f, 3f, 18f, 18f);
        }
    }

    // While the settings page or the players page is open, the pause menu's
    // group stays interactive and keeps catching raycasts.
    [HarmonyPatch]
    internal static class MenuStaysLive
    {
        /// <summary>
        /// The handler type is looked up by name, and its Update is the method patched.
        /// </summary>
        static MethodBase TargetMethod() => AccessTools.Method(Types.Find("UIGroupHandler"), "Update");

        static readonly AccessTools.FieldRef<object, CanvasGroup> Group =
            AccessTools.FieldRefAccess<CanvasGroup>(Types.Find("UIGroupHandler"), "m_canvasGroup");

        /// <summary>
        /// The postfix runs after each Update, so it overrides whatever that Update set on the
        /// group, but only for the handler on the pause menu's root.
        /// </summary>
        static void Postfix(MonoBehaviour __instance)
        {
            bool open = Settings.instance != null || PlayersPage.Open;
            if (!open || Menu.instance == null || __instance.transform != Menu.instance.m_root)
                return;
            CanvasGroup g = Group(__instance);
            if (g != null)
            {
                g.interactable = true;
                g.blocksRaycasts = true;
            }
        }
    }

    // The pause menu opens no second settings page while one is open.
    [HarmonyPatch(typeof(Menu), "OnSettings")]
    internal static class OneSettings
    {
        /// <summary>
        /// A false return from a Harmony prefix skips OnSettings, so this blocks only while a
        /// Settings instance exists.
        /// </summary>
        static bool Prefix() => Settings.instance == null;
    }

    // An opened dropdown list gets its own sorting order so it draws on top.
    [HarmonyPatch(typeof(TMP_Dropdown), "Show")]
    internal static class DropdownOnTop
    {
        internal static bool Arm;

        static void Postfix(TMP_Dropdown __instance)
        {
            Transform list = __instance.transform.Find("Dropdown List");
            Canvas cv = list != null ? list.GetComponent<Canvas>() : null;
            if (cv != null)
            {
                cv.overrideSorting = true;
                // Canvas sorting order is a 16-bit value, so 32600 sits near its 32767 ceiling.
                cv.sortingOrder = 32600;
            }
        }
    }

    // A readable copy of the game's logo sprite, made once the title screen starts.
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class StartLogo
    {
        const string Name = "Valheim_DeepNorth_Logo";

        internal static Sprite Sprite { get; private set; }

        const string Copy = "elrivia-startlogo";
        const int Width = 1000;

        static void Postfix() => Grab();

        internal static void Grab()
        {
            // Once built, the cached sprite is reused by later Start calls.
            if (Sprite != null)
                return;
            Sprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == Copy);
            if (Sprite != null)
                return;

            // The logo sits on a shared sheet: copy its rectangle through a render
            // texture into a texture of its own.
            Sprite native = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == Name);
            if (native == null)
                return;

            Rect r = native.textureRect;
            Texture2D sheet = native.texture;
            int w = Width;
            // Height keeps the logo's aspect at a fixed width. A 2000 by 500 rectangle gives 1000
            // by 250.
            int h = Mathf.RoundToInt(w * r.height / r.width);

            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            // Scale and offset are in UV terms: the rectangle's size and origin divided by the
            // sheet's size. An x of 512 on a 2048-wide sheet gives an offset of 0.25.
            Graphics.Blit(sheet, rt,
                new Vector2(r.width / sheet.width, r.height / sheet.height),
                new Vector2(r.x / sheet.width, r.y / sheet.height));
            // ReadPixels reads from the active render texture, so rt is made active and the
            // previous one is put back afterwards.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D logo = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = Copy };
            logo.wrapMode = TextureWrapMode.Clamp;
            logo.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            // Uploads without mipmaps and drops the CPU-side pixel copy.
            logo.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            Sprite = Sprite.Create(logo, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            Sprite.name = logo.name;
        }
    }
}
