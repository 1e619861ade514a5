// Stands in for Valheim's Utils: distances, prefab names, child lookup and the map-cache buffers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType { BreadthFirst, DepthFirst }

    public enum AchievementInclusion { ShowAlways, HideIfNotKilled, NeverShow }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static string GetPrefabName(GameObject gameObject) => gameObject != null ? GetPrefabName(gameObject.name) : "";

    /// <summary>The name without the "(Clone)" a copy gets, or anything after a space or parenthesis.</summary>
    public static string GetPrefabName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        int cut = name.IndexOfAny(new[] { ' ', '(' });
        if (cut > 0) name = name.Substring(0, cut);
        return name;
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (aParent == null) return null;
        if (searchType == IterativeSearchType.DepthFirst)
        {
            var stack = new Stack<Transform>();
            for (int i = aParent.childCount - 1; i >= 0; i--) stack.Push(aParent.GetChild(i));
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t.name == aName) return t;
                for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
            return null;
        }
        var queue = new Queue<Transform>();
        for (int i = 0; i < aParent.childCount; i++) queue.Enqueue(aParent.GetChild(i));
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            if (t.name == aName) return t;
            for (int i = 0; i < t.childCount; i++) queue.Enqueue(t.GetChild(i));
        }
        return null;
    }

    private static byte[] Decompress(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var gz = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gz.CopyTo(output);
        return output.ToArray();
    }

    private static byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gz = new GZipStream(output, CompressionLevel.Fastest)) gz.Write(data, 0, data.Length);
        return output.ToArray();
    }

    /// <summary>A gzip buffer of RGBA bytes, four a pixel.</summary>
    public static Color32[] CompressedBufferToColors(byte[] compressed)
    {
        byte[] raw = Decompress(compressed);
        var colors = new Color32[raw.Length / 4];
        for (int i = 0; i < colors.Length; i++)
            colors[i] = new Color32(raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]);
        return colors;
    }

    public static byte[] ColorsToCompressedBuffer(Color32[] colors)
    {
        var raw = new byte[colors.Length * 4];
        for (int i = 0; i < colors.Length; i++)
        {
            raw[i * 4] = colors[i].r;
            raw[i * 4 + 1] = colors[i].g;
            raw[i * 4 + 2] = colors[i].b;
            raw[i * 4 + 3] = colors[i].a;
        }
        return Compress(raw);
    }

    /// <summary>A gzip buffer of half floats, two bytes a pixel, put in the red channel.</summary>
    public static Color[] CompressedHalfBufferToRedChannel(byte[] compressed)
    {
        byte[] raw = Decompress(compressed);
        var colors = new Color[raw.Length / 2];
        for (int i = 0; i < colors.Length; i++)
            colors[i] = new Color((float)BitConverter.ToHalf(raw, i * 2), 0f, 0f, 1f);
        return colors;
    }
}
