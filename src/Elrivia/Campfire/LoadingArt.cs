/*
 * Patches Hud.UpdateBlackScreen so that each time the loading screen goes from hidden to shown, a
 * random .jpg from a campfire-loading folder becomes its image. Each pick builds a new texture and
 * sprite, and the previous pair is destroyed only after the swap. The image's first sprite and
 * color are kept so Unload can restore them. The file list is scanned once and cached until
 * Unload. While LoadBar's preview runs, the patch also forces the loading canvas on.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Elrivia.Campfire
{
    // troca a imagem da tela de loading por uma arte ao acaso da pasta campfire-loading
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateBlackScreen))]
    internal static class LoadingArt
    {
        private static string[] _files;
        private static Texture2D _tex;
        private static Sprite _sprite;
        private static Sprite _vanilla;
        private static Color _vanillaColor = Color.white;
        private static bool _up;
        private static Hud _hud;
        /// <summary>
        /// This is looked up by reflection. If it is null, Pick never changes the image.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Load = AccessTools.Method("UnityEngine.ImageConversion:LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        private static void Postfix(Hud __instance)
        {
            if (!Module.On || !Module.LoadingScreen.Value) return;   // Module.On sozinho nao olha se esta tela quer ele ligado

            // o preview so abre o canvas: o vanilla so o liga no load ou sleep, e sem a imagem o preview virava negro
            if (Time.unscaledTime < LoadBar.PreviewUntil)
            {
                __instance.m_loadingScreen.gameObject.SetActive(true);
                __instance.m_loadingScreen.alpha = 1f;
                __instance.m_loadingProgress.SetActive(true);
                __instance.m_sleepingProgress.SetActive(false);
                __instance.m_teleportingProgress.SetActive(false);
            }

            // A new Hud resets the edge tracking, so its first loading screen still gets art.
            if (__instance != _hud) { _hud = __instance; _up = false; }   // a porta da hud nova

            var up = __instance.m_loadingScreen.gameObject.activeSelf;
            // Acting only when the state changes gives exactly one pick per appearance.
            if (up == _up) return;
            _up = up;
            if (up) Pick(__instance.m_loadingImage);   // troca a arte a cada tela
        }

        private static void Pick(Image img)
        {
            if (img == null) return;
            var pics = Files();
            if (pics.Length == 0) return;

            // The 2×2 size is a placeholder, because LoadImage resizes the texture to the file.
            var tex = new Texture2D(2, 2, TextureFormat.RGB24, mipChain: false) { name = "campfire-loading" };
            tex.wrapMode = TextureWrapMode.Clamp;
            // A failed decode destroys the new texture and leaves the current image as it is.
            if (Load == null || !(bool)Load.Invoke(null, new object[] { tex, File.ReadAllBytes(pics[Random.Range(0, pics.Length)]), true }))
            { Object.Destroy(tex); return; }

            // Captured only once, before the first replacement, so later picks never overwrite it
            // with a replaced sprite.
            if (_vanilla == null) { _vanilla = img.sprite; _vanillaColor = img.color; }
            var (oldTex, oldSprite) = (_tex, _sprite);
            _tex = tex;
            _sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            img.sprite = _sprite;
            img.preserveAspect = false;
            img.color = Color.white;
            if (oldSprite != null) Object.Destroy(oldSprite);
            if (oldTex != null) Object.Destroy(oldTex);
        }

        private static string[] Files()
        {
            if (_files != null) return _files;
            // primeiro a pasta ao lado do mod, senao a primeira campfire-loading dentro de plugins
            var mine = Module.Dir;
            var dir = !string.IsNullOrEmpty(mine) && Directory.Exists(Path.Combine(mine, "campfire-loading")) ? Path.Combine(mine, "campfire-loading")
                : Directory.GetDirectories(BepInEx.Paths.PluginPath, "campfire-loading", SearchOption.AllDirectories).FirstOrDefault();
            // Only .jpg files at the top of that folder are used. An empty result is cached too,
            // so the folders are not searched again until Unload.
            _files = dir != null ? Directory.GetFiles(dir, "*.jpg") : new string[0];
            if (_files.Length == 0)
                Log.Info("no campfire-loading folder: Valheim's own loading picture stays");
            return _files;
        }

        internal static void Unload()
        {
            var img = Hud.instance != null ? Hud.instance.m_loadingImage : null;
            // The original is restored only if the image still shows the sprite this class set.
            if (img != null && _vanilla != null && img.sprite == _sprite)
            { img.sprite = _vanilla; img.color = _vanillaColor; }
            if (_sprite != null) Object.Destroy(_sprite);
            if (_tex != null) Object.Destroy(_tex);
            // Clearing _files makes the next Pick rescan the folders.
            _sprite = null; _tex = null; _vanilla = null; _files = null; _up = false; _hud = null;
        }
    }
}
