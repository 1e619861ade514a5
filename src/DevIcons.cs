/*
 * Saves a sprite's pixels as a PNG by copying its whole texture through the GPU into a temporary
 * render texture and reading back only the sprite's region. The PNG encoder is found by reflection
 * once; without it, Save returns false.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>Dev tooling: save sprites to PNG.</summary>
internal static class DevIcons
{
    private static readonly System.Reflection.MethodInfo? Encode = AccessTools.Method("UnityEngine.ImageConversion:EncodeToPNG", new[] { typeof(Texture2D) });

    /// <summary>GPU-read the atlas region into real pixels (textureRect).</summary>
    internal static bool Save(Sprite? s, string path)
    {
        if (s == null || s!.texture == null || Encode == null)
        {
            return false;
        }
        Rect rect = s!.textureRect;
        // Sizes are truncated and kept at least 1, so a 31.7-pixel width becomes 31.
        int w = Mathf.Max(1, (int)rect.width), h = Mathf.Max(1, (int)rect.height);
        RenderTexture tmp = RenderTexture.GetTemporary(s.texture!.width, s.texture!.height, 0, RenderTextureFormat.ARGB32);
        // Kept so the finally block can restore whatever render target was active.
        RenderTexture? prev = RenderTexture.active;
        try
        {
            Graphics.Blit(s.texture, tmp);
            RenderTexture.active = tmp;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // ReadPixels reads from the active render texture, so it needs the assignment above.
            tex.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
            tex.Apply();
            File.WriteAllBytes(path, (byte[])Encode!.Invoke(null, new object[] { tex })!);
            UnityEngine.Object.Destroy(tex);
            return true;
        }
        catch (Exception e)
        {
            // Failures are logged and reported as false instead of thrown.
            Log.Warn("icon " + s.name + ": " + e.Message);
            return false;
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
        }
    }
}
