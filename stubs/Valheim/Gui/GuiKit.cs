// Stand-in helper (no counterpart in the game): builds the plain GameObject trees the game's GUI prefabs would hold.
using UnityEngine;
using UnityEngine.UI;
using TMPro;

internal static class GuiKit
{
    /// <summary>The child at a slash path under the parent, made (with a RectTransform) where missing.</summary>
    internal static RectTransform Node(Transform parent, string path)
    {
        Transform at = parent;
        foreach (string name in path.Split('/'))
        {
            Transform next = at != null ? at.Find(name) : null;
            if (next == null)
            {
                var go = new GameObject(name, typeof(RectTransform));
                if (at != null) go.transform.SetParent(at, false);
                next = go.transform;
            }
            at = next;
        }
        return (RectTransform)at;
    }

    internal static GameObject Go(Transform parent, string path) => Node(parent, path).gameObject;

    internal static T Add<T>(Transform parent, string path) where T : Component
    {
        var go = Go(parent, path);
        T c = go.GetComponent<T>();
        return c != null ? c : go.AddComponent<T>();
    }

    internal static TextMeshProUGUI Text(Transform parent, string path, string text = "")
    {
        var t = Add<TextMeshProUGUI>(parent, path);
        t.text = text;
        return t;
    }

    internal static Image Image(Transform parent, string path) => Add<Image>(parent, path);

    internal static Button Button(Transform parent, string path, string label = null)
    {
        var b = Add<Button>(parent, path);
        if (b.GetComponent<Image>() == null) b.gameObject.AddComponent<Image>();
        if (label == null) return b;
        // The label fills its button, no more.
        Place(Text(b.transform, "Text", label).rectTransform, 0f, 0f, 1f, 1f);
        return b;
    }

    /// <summary>Anchors a part between two points of its parent (fractions of its size), inset by the offsets.</summary>
    internal static void Place(RectTransform r, float minX, float minY, float maxX, float maxY, Vector2 offsetMin = default, Vector2 offsetMax = default)
    {
        r.anchorMin = new Vector2(minX, minY);
        r.anchorMax = new Vector2(maxX, maxY);
        r.offsetMin = offsetMin;
        r.offsetMax = offsetMax;
    }

    internal static Toggle Toggle(Transform parent, string path)
    {
        var t = Add<Toggle>(parent, path);
        Image(t.transform, "Background");
        return t;
    }

    /// <summary>A root object for a GUI singleton, with a RectTransform, active.</summary>
    internal static GameObject Root(string name)
    {
        return new GameObject(name, typeof(RectTransform));
    }
}
