/*
 * Checks whether any plugin in Known is loaded through the BepInEx chainloader, logs a warning for
 * each match and shows a modal dialog naming them. Tick can be called repeatedly; it waits until
 * Root.Canvas exists and Epic.Started is true, then scans only once, because the _checked flag
 * stays set until Destroy clears it. Show builds the dialog under _root and Close destroys it.
 * DevShow rebuilds the dialog with every Known entry, whether or not it is loaded.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PriteVel;

// Mods that are known to break on this Valheim: if one is loaded, the
// player is told to remove it before playing.
internal static class DeprecatedMods
{
    private static bool _checked;

    private static RectTransform _root;

    internal static void Tick()
    {
        if (_checked || Root.Canvas == null || !Epic.Started)
        {
            return;
        }
        // The flag is set before the scan, so a run that finds nothing still counts as done and
        // later ticks return at once.
        _checked = true;
        // Matching is by GUID key in Chainloader.PluginInfos, and the order of Known sets the
        // order of the warnings and the dialog entries.
        List<(string Guid, string Name, string Reason)> hits = Known.Where(k => Chainloader.PluginInfos.ContainsKey(k.Guid)).ToList();
        if (hits.Count == 0)
        {
            return;
        }
        foreach ((string Guid, string Name, string Reason) hit in hits)
        {
            Log.Warn(hit.Name + " (" + hit.Guid + ") is deprecated and doesn't work on this Valheim: remove it before playing with PriteVel");
        }
        Show(hits);
    }

    private static void Show(List<(string Guid, string Name, string Reason)> hits)
    {
        ThemeData t = Plugin.Instance.ThemeData;
        _root = Kit.Fill(Kit.Node(Root.Canvas.transform, "elrivia-deprecated"), 0f);
        // The dialog gets its own Canvas sorted at 32003 so it draws above the game's canvases, a
        // raycaster so its button can be clicked, and a 70% black full-screen backdrop.
        Canvas canvas = _root.gameObject.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = 32003;
        _root.gameObject.AddComponent<GraphicRaycaster>();
        _root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);
        (Image box, Image fill) = Kit.Box(_root, "Box", Theme.C(t.glass), Theme.C(t.ember), 14f);
        // The fill is kept at least 97% opaque so the backdrop and the game don't show through the
        // text.
        fill.color = new Color(fill.color.r, fill.color.g, fill.color.b, Mathf.Max(fill.color.a, 0.97f));
        RectTransform dialog = box.rectTransform;
        dialog.anchorMin = dialog.anchorMax = dialog.pivot = new Vector2(0.5f, 0.5f);
        Knots.DialogTop(dialog, 16f, Theme.C(t.ember));
        TMP_Text title = Kit.Text(dialog, "Title", "Remove before playing", Fonts.Norse, 26f, Theme.C(t.ember));
        title.alignment = TextAlignmentOptions.Center;
        Kit.At(title.rectTransform, 0f, 40f, 600f, 36f);
        // Entries are separated by blank lines, and the closing paragraph picks singular or plural
        // wording from hits.Count, so one hit reads "Remove it" and "problems it causes".
        string text = string.Join("\n\n", hits.Select(h => "<b>" + h.Name + "</b> is deprecated. " + h.Reason))
            + "\n\nRemove " + (hits.Count == 1 ? "it" : "them") + " before playing with PriteVel. If you keep playing with "
            + (hits.Count == 1 ? "it" : "them") + " installed, you do so at your own risk: problems "
            + (hits.Count == 1 ? "it causes" : "they cause")
            + " (lost saves, missing items, errors) are not caused by PriteVel, and we can't help with them.";
        TMP_Text body = Kit.Text(dialog, "Body", text, Fonts.Medium, 15f, Theme.C(t.text));
        body.richText = true;
        body.textWrappingMode = TextWrappingModes.Normal;
        body.alignment = TextAlignmentOptions.TopLeft;
        body.lineSpacing = 6f;
        // Measures the wrapped height at the body's 536 px width, which is the 600 px dialog minus
        // 32 px on each side, so the button and dialog height follow the text.
        float bodyHeight = body.GetPreferredValues(text, 536f, 0f).y;
        Kit.At(body.rectTransform, 32f, 92f, 536f, bodyHeight);
        // The button sits 28 px below the body: a 120 px body puts it at 240, and the final dialog
        // height is then 240 + 42 + 26 = 308.
        float buttonY = 92f + bodyHeight + 28f;
        Image ok = Kit.Panel(dialog, "Ok", Theme.C(t.raised2), 9f);
        // An x of 200 with a width of 200 centres the button in the 600 px dialog.
        Kit.At(ok.rectTransform, 200f, buttonY, 200f, 42f);
        ok.raycastTarget = true;
        TMP_Text okText = Kit.Text(ok.rectTransform, "T", "I understand", Fonts.Bold, 15f, Color.white);
        okText.alignment = TextAlignmentOptions.Center;
        Kit.Fill(okText.rectTransform, 0f);
        Kit.Lit(ok.gameObject.AddComponent<Button>(), null).onClick.AddListener(Close);
        dialog.sizeDelta = new Vector2(600f, buttonY + 42f + 26f);
    }

    internal static void Close()
    {
        if (_root != null)
        {
            Object.Destroy(_root.gameObject);
        }
        _root = null;
    }

    internal static void Destroy()
    {
        Close();
        // Clearing the flag lets the next Tick scan again and show the dialog again.
        _checked = false;
    }

    internal static void DevShow()
    {
        // Closes any open dialog first so a second one is not stacked on top of it.
        Close();
        Show(Known.ToList());
    }

    private static readonly (string Guid, string Name, string Reason)[] Known =
    {
        ("ExampleAuthor.Sleepover", "Sleepover", "It was last updated in November 2024 and no longer works on this version of Valheim: it throws errors every time you sleep.")
    };
}
