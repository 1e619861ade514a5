/*
 * Writes a readable text dump of a Unity transform hierarchy into a file under the given cache
 * directory. Tree starts the recursion, and Walk adds one line per object to a shared
 * StringBuilder: its depth indentation, an inactive marker, its name, its RectTransform layout and
 * corners, then each component's type name with extra detail for canvases, canvas groups, images
 * and TextMeshPro text.
 */
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace PriteVel;

/// <summary>Dev tooling: scene tree dumps to text.</summary>
internal static class DevDump
{
    internal static void Tree(string name, Transform? root, string cacheDir)
    {
        // A missing root writes nothing and creates no folder.
        if (root == null)
        {
            return;
        }
        StringBuilder sb = new();
        Walk(root, 0, sb);
        string dir = Path.Combine(cacheDir, "elrivia.ui");
        Directory.CreateDirectory(dir);
        // Each name maps to one fixed file, so a later dump with the same name overwrites the
        // earlier one.
        File.WriteAllText(Path.Combine(dir, "dump-" + name + ".txt"), sb.ToString());
    }

    private static void Walk(Transform t, int depth, StringBuilder sb)
    {
        // Indent is two spaces per level; activeSelf is the object's own flag, so a child of an
        // inactive parent is not marked.
        sb.Append(' ', depth * 2).Append(t.gameObject.activeSelf ? "" : "(off) ").Append(t.name);
        if (t is RectTransform r0)
        {
            sb.Append(string.Format("  [{0:0.##},{1:0.##}-{2:0.##},{3:0.##} pos {4:0},{5:0} size {6:0}x{7:0} scale {8:0.##}]", r0.anchorMin.x, r0.anchorMin.y, r0.anchorMax.x, r0.anchorMax.y, r0.anchoredPosition.x, r0.anchoredPosition.y, r0.rect.width, r0.rect.height, r0.localScale.x));
        }
        if (t is RectTransform rw)
        {
            Vector3[] c = new Vector3[4];
            rw.GetWorldCorners(c);
            // Corner 0 is bottom-left and corner 2 is top-right, giving the rectangle's span in
            // world space.
            sb.Append(string.Format(" @screen {0:0},{1:0}-{2:0},{3:0}", c[0].x, c[0].y, c[2].x, c[2].y));
        }
        foreach (Component co in t.GetComponents<Component>())
        {
            // Skipped because the RectTransform data is already written above.
            if (co is Transform)
            {
                continue;
            }
            sb.Append("  ").Append(co.GetType().Name);
            if (co is Canvas c)
            {
                sb.Append(string.Format("(override {0} order {1} layer {2})", c.overrideSorting, c.sortingOrder, c.sortingLayerName));
            }
            if (co is CanvasGroup cg)
            {
                sb.Append(string.Format("(alpha {0:0.##})", cg.alpha));
            }
            if (co is Image img)
            {
                sb.Append(string.Format("({0} {1} #{2}{3})", img.sprite ? img.sprite!.name : "-", img.type, ColorUtility.ToHtmlStringRGBA(img.color), img.enabled ? "" : " off"));
            }
            if (co is TMP_Text txt)
            {
                // Text is cut to 24 characters, so a 30-character label shows its first 24, and
                // newlines become spaces to keep one object per line.
                sb.Append(string.Format("(\"{0}\" {1} {2:0} #{3} a{4:0.##} mat {5}{6})", ((txt.text ?? "").Length > 24 ? txt.text!.Substring(0, 24) : (txt.text ?? "")).Replace('\n', ' '), txt.font ? txt.font!.name : "-", txt.fontSize, ColorUtility.ToHtmlStringRGBA(txt.color), txt.alpha, txt.fontSharedMaterial ? txt.fontSharedMaterial!.shader.name : "-", txt.enabled ? "" : " off"));
            }
        }
        sb.Append('\n');
        // The root is depth 0, so at most ten levels are written and deeper objects are left out.
        if (depth < 9)
        {
            foreach (Transform c in t)
            {
                Walk(c, depth + 1, sb);
            }
        }
    }
}
