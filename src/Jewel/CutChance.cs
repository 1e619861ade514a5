using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel.Jewel;

/// <summary>
/// At the gemcutter and on the Socket tab, the chance to cut a gem or add a socket shows as
/// "x% chance" under the name in the recipe details, in place of the long warning line that
/// Jewelcrafting puts in the description, with the item's sockets in a row below it (their gem
/// tooltips come from SocketHover).
/// </summary>
internal static class CutChance
{
    private const string ChanceName = "JC_Chance";
    private const string RowName = "JC_Sockets";
    /// <summary>DetailCard joins the parts of its type line with this.</summary>
    private const string Separator = " · ";
    private const float Gap = 4f;

    /// <summary>The first number followed by a per cent sign, e.g. "35" in "a 35 % chance to break".</summary>
    private static readonly Regex Percent = new Regex(@"(\d+(?:[.,]\d+)?)\s*%", RegexOptions.Compiled);
    private static readonly Regex Tags = new Regex(@"</?[A-Za-z#][^<>\n]*>", RegexOptions.Compiled);
    private static readonly FieldInfo SelField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

    /// <summary>Once set, the feature stays off for the session.</summary>
    private static bool failed;

    // The card's Name this was done for. DetailCard builds a new one whenever it rebuilds, so a
    // different Name means the card's lines are new and untouched.
    private static TMP_Text cardName;
    // The card's own lines as they were, to give back.
    private static TMP_Text type;
    private static string typeText;
    private static Vector2 typePos, typeSize;
    private static int typeLines;
    private static GameObject blurb;
    // What this adds: the chance line and the socket row.
    private static TextMeshProUGUI label;
    private static RectTransform row;
    private static readonly List<RectTransform> cells = new List<RectTransform>();
    private static readonly List<Image> icons = new List<Image>();

    internal static void Fail(Exception e)
    {
        if (failed)
        {
            return;
        }

        failed = true;
        Log.Warn("The cut chance under the recipe name failed and is turned off: " + e);

        // Clean-up errors are swallowed so Fail never throws from the caller's catch.
        try
        {
            Restore();
        }
        catch (Exception)
        {
        }
    }

    internal static void Tick()
    {
        if (failed)
        {
            return;
        }

        var gui = InventoryGui.instance;

        // Only where Jewelcrafting does its cutting and socketing; elsewhere a per cent sign in a
        // description belongs to the item.
        if (!Extras.JewelChanceUnderName.Value || gui == null || !InventoryGui.IsVisible()
            || !(GemCategory.AtGemcutter() || JewelSupport.SocketTabOpen))
        {
            Restore();
            return;
        }

        var content = Content(gui);
        var name = content != null ? content.Find("Name")?.GetComponent<TMP_Text>() : null;

        if (name == null || !name.gameObject.activeInHierarchy)
        {
            Restore();
            return;
        }

        if (name != cardName)
        {
            Restore();
            cardName = name;
            Apply(gui, content);
        }

        if (label != null)
        {
            Sockets(gui, content);
        }
    }

    /// <summary>Gives the card its own lines back and removes the chance line and socket row.</summary>
    internal static void Restore()
    {
        if (label != null)
        {
            UnityEngine.Object.Destroy(label.gameObject);
        }

        if (row != null)
        {
            UnityEngine.Object.Destroy(row.gameObject);
        }

        label = null;
        row = null;
        cells.Clear();
        icons.Clear();

        if (blurb != null)
        {
            blurb.SetActive(true);
        }

        blurb = null;

        if (type != null)
        {
            type.text = typeText;
            type.rectTransform.anchoredPosition = typePos;
            type.rectTransform.sizeDelta = typeSize;
            type.maxVisibleLines = typeLines;
            type.gameObject.SetActive(true);
        }

        type = null;
        cardName = null;
    }

    /// <summary>The detail card's content, found as SocketTab finds it.</summary>
    private static Transform Content(InventoryGui gui)
    {
        var detail = gui.m_recipeName != null ? gui.m_recipeName.transform.parent : null;
        var content = detail != null ? detail.Find("elrivia-detail/Content") : null;

        if (content == null && gui.m_crafting != null)
        {
            var instructions = gui.m_crafting.Find("Decription");
            content = instructions != null ? instructions.Find("elrivia-detail/Content") : null;
        }

        return content;
    }

    private static void Apply(InventoryGui gui, Transform content)
    {
        var own = OwnDescription(gui);
        var desc = content.Find("Desc")?.GetComponent<TMP_Text>();
        var ty = content.Find("Type")?.GetComponent<TMP_Text>();
        string warning = null;

        // The long warning is a prose line, so DetailCard made it the blurb, or, behind a longer
        // description, one part of the type line.
        if (desc != null && IsWarning(desc.text, own))
        {
            warning = desc.text;
            blurb = desc.gameObject;
            blurb.SetActive(false);
        }
        else if (ty != null)
        {
            var parts = new List<string>(ty.text.Split(new[] { Separator }, StringSplitOptions.None));
            var at = parts.FindIndex(x => IsWarning(x, own));

            if (at >= 0)
            {
                warning = parts[at];
                parts.RemoveAt(at);
                Keep(ty);
                ty.text = string.Join(Separator, parts);
            }
        }

        if (warning == null)
        {
            return;
        }

        var t = JewelSupport.Colours;
        var compact = Cfg.Compact;
        var nameRect = cardName.rectTransform;
        label = Kit.Text(content, ChanceName, Percent.Match(warning).Groups[1].Value + "% chance",
            Fonts.Medium, compact ? 11f : UiLayout.SmallFontSize, Theme.C(t.accent));
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.raycastTarget = false;
        // Directly under the name, as wide as it.
        Kit.At(label.rectTransform, nameRect.anchoredPosition.x, -nameRect.anchoredPosition.y + nameRect.sizeDelta.y,
            nameRect.sizeDelta.x, compact ? 14f : 17f);

        if (ty != null)
        {
            Keep(ty);
        }

        Lay();
    }

    /// <summary>
    /// Keeps the socket row in step with the selected item's sockets and their gems, and gives
    /// each filled socket its gem's tooltip.
    /// </summary>
    private static void Sockets(InventoryGui gui, Transform content)
    {
        SocketHover.Update(gui, cells);
        var count = SocketHover.SocketCount;

        if (count != cells.Count)
        {
            if (row != null)
            {
                UnityEngine.Object.Destroy(row.gameObject);
            }

            row = null;
            cells.Clear();
            icons.Clear();

            if (count > 0)
            {
                var size = Cfg.Compact ? 16f : 20f;
                row = Kit.Node(content, RowName);

                for (var i = 0; i < count; i++)
                {
                    // Named "Socket <index>", which SocketHover reads the gem's cell from.
                    var cell = JewelSupport.Box(row, "Socket " + i, Palette.SocketBackdrop, Palette.TileLine,
                        Mathf.Min(UiLayout.FaceRadius, size / 2f), out _).rectTransform;
                    Kit.At(cell, i * (size + Gap), 0f, size, size);
                    var icon = Kit.Img(cell, "Icon", null, Palette.IconTint, false);
                    Kit.Fill(icon.rectTransform, 2f);
                    icon.preserveAspect = true;
                    icon.raycastTarget = false;
                    icon.enabled = false;
                    cells.Add(cell);
                    icons.Add(icon);
                }
            }

            Lay();
        }

        for (var i = 0; i < icons.Count; i++)
        {
            var gem = SocketHover.GemIn(i);
            var sprite = gem != null ? gem.GetIcon() : null;

            // Written only on a change.
            if (icons[i].sprite != sprite)
            {
                icons[i].sprite = sprite;
            }

            if (icons[i].enabled != (sprite != null))
            {
                icons[i].enabled = sprite != null;
            }
        }
    }

    /// <summary>
    /// Places the socket row under the chance line, and the type line under both within the
    /// room it had: one line when it still fits, hidden when it does not.
    /// </summary>
    private static void Lay()
    {
        if (label == null)
        {
            return;
        }

        var lr = label.rectTransform;
        var bottom = -lr.anchoredPosition.y + lr.sizeDelta.y;

        if (row != null)
        {
            var size = Cfg.Compact ? 16f : 20f;
            Kit.At(row, lr.anchoredPosition.x, bottom + 2f, lr.sizeDelta.x, size);
            bottom += 2f + size;
        }

        if (type == null)
        {
            return;
        }

        // The type line's own box ends where the header ends.
        var end = -typePos.y + typeSize.y;
        var room = end - bottom - 2f;
        var fits = room >= type.fontSize * 1.1f && type.text.Length > 0;
        type.gameObject.SetActive(fits);

        if (fits)
        {
            type.maxVisibleLines = 1;
            Kit.At(type.rectTransform, typePos.x, bottom + 2f, typeSize.x, room);
        }
    }

    /// <summary>Remembers the type line as DetailCard built it, once per card.</summary>
    private static void Keep(TMP_Text ty)
    {
        if (type != null)
        {
            return;
        }

        type = ty;
        typeText = ty.text;
        typePos = ty.rectTransform.anchoredPosition;
        typeSize = ty.rectTransform.sizeDelta;
        typeLines = ty.maxVisibleLines;
    }

    /// <summary>
    /// A line with a percentage that is not part of the item's own description, so something
    /// added it: Jewelcrafting's warning.
    /// </summary>
    private static bool IsWarning(string line, string own)
    {
        if (string.IsNullOrEmpty(line) || !Percent.IsMatch(line))
        {
            return false;
        }

        var plain = line.Trim();
        return own.Length == 0 || own.IndexOf(plain, StringComparison.Ordinal) < 0;
    }

    /// <summary>The selected item's own description, localized and without tags; empty when none is selected.</summary>
    private static string OwnDescription(InventoryGui gui)
    {
        var selected = SelField != null ? SelField.GetValue(gui) : null;

        if (selected == null)
        {
            return "";
        }

        // The selection carries the item to upgrade or socket, or, on the craft tab, only the
        // recipe.
        var holder = Traverse.Create(selected);
        var item = holder.Property<ItemDrop.ItemData>("ItemData").Value
            ?? holder.Property<Recipe>("Recipe").Value?.m_item?.m_itemData;
        var text = item != null && item.m_shared != null ? item.m_shared.m_description : null;

        return string.IsNullOrEmpty(text) ? "" : Tags.Replace(Localization.instance.Localize(text), "");
    }
}
