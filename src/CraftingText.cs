using HarmonyLib;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>
/// Makes the crafting panel's recipe text smaller or larger than Valheim sets it, by
/// scaling whatever Valheim just wrote.
///
/// Every line is marked once it has been scaled and is only scaled the first time. The
/// value stored in the <c>ConditionalWeakTable</c> is <c>null</c> -- only its keys matter.
/// </summary>
internal static class CraftingText
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    private static class AfterVanillaRecipe
    {
        /// <summary>
        /// Runs after every vanilla recipe update, so the vanilla upgrade text is hidden again each
        /// time vanilla redraws it.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            ShowVanillaParts(__instance);
            StyleButton.Place(__instance);
        }
    }

    /// <summary>
    /// The content of the card built most recently.
    /// </summary>
    internal static RectTransform ShownCard => shownCard?.Content;

    /// <summary>
    /// Order matters: Resize runs before Fit because Fit takes the current font size as its
    /// maximum, and Unlimit turns off the ellipsis on the type line so FitCutText leaves it alone.
    /// Grow comes last so it measures the final settings.
    /// </summary>
    internal static void AfterBuild(DetailCard card)
    {
        var content = card.Content;
        if (content == null) return;
        Resize(content);
        shownCard = card;
        StyleButton.CardRebuilt();

        if (!Extras.WrapCraftingText.Value) return;

        Unlimit(Child(content, TypeName));
        FitCutText(content);
        Grow(content, Child(content, TypeName));
        Grow(content, Child(content, DescriptionName));
    }

    internal static void AfterRequirements(DetailCard card)
    {
        // Cards without a requirements block scale their whole content instead.
        var requires = card.Requirements != null ? card.Requirements : card.Content;
        if (requires == null) return;

        requirementsCard = card;
        Resize(requires);
        if (Extras.WrapCraftingText.Value) FitCutText(requires);

        // The vanilla upgrade text, placed in our card.
        var gui = InventoryGui.instance;
        if (gui == null || gui.m_itemCraftType == null) return;
        try
        {
            PlaceUpgradeLine(card, gui.m_itemCraftType);
        }
        catch (Exception e)
        {
            Log.Warn("could not show the upgrade line: " + e.GetBaseException().Message);
        }
    }

    internal static void AfterSections(RectTransform content)
    {
        if (content == null) return;
        Resize(content);
        if (!Extras.WrapCraftingText.Value) return;
        foreach (var text in content.GetComponentsInChildren<TMP_Text>(true))
        {
            // Only recipe names are fitted. Text already auto-sizing is skipped, because fitting
            // it again would cap it at its possibly shrunk size.
            if (text.name != RecipeNameName || text.enableAutoSizing) continue;
            Fit(text);
        }
    }

    /// <summary>
    /// Gives the upgrade text back to vanilla and forgets both cards.
    /// </summary>
    internal static void Restore()
    {
        if (InventoryGui.instance != null && InventoryGui.instance.m_itemCraftType != null)
            InventoryGui.instance.m_itemCraftType.enabled = true;
        shownCard = null;
        requirementsCard = null;
    }

    /// <summary>
    /// Hides the vanilla upgrade text while our card is shown, and places its copy in the card.
    /// </summary>
    private static void ShowVanillaParts(InventoryGui gui)
    {
        var vanilla = gui.m_itemCraftType;
        if (vanilla == null) return;

        var shown = ShownCard;
        var crafting = shown != null && shown.gameObject.activeInHierarchy;
        // Vanilla text is enabled exactly when our card is not shown. It is written only when that
        // differs.
        if (vanilla.enabled == crafting) vanilla.enabled = !crafting;

        // The station chip is updated even when the crafting card is hidden.
        ShowStation();
        if (!crafting) return;

        try
        {
            PlaceUpgradeLine(shownCard, vanilla);
        }
        catch (Exception e)
        {
            Log.Warn("could not show the upgrade line: " + e.GetBaseException().Message);
            // Forgetting the card makes the next update treat it as not shown, so the vanilla text
            // comes back and this is not retried every frame.
            shownCard = null;
        }
    }

    private static void ShowStation()
    {
        var requires = requirementsCard?.Requirements;
        if (requires == null || !requires.gameObject.activeInHierarchy) return;
        try
        {
            StationChip.Show(requirementsCard, requires, requirementsCard.RequiresLabel);
        }
        catch (Exception e)
        {
            Log.Warn("could not show the station requirement: " + e.GetBaseException().Message);
        }
    }

    // These lines have names of their own, so they are found rather than numbered.
    private static TMP_Text Child(Transform root, string name)
    {
        // Only direct children are searched.
        foreach (Transform c in root)
            if (c.name == name) return c.GetComponent<TMP_Text>();
        return null;
    }

    /// <summary>
    /// Lets the text wrap over as many lines as it needs and run beyond its rect.
    /// </summary>
    private static void Unlimit(TMP_Text text)
    {
        if (text == null) return;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.maxVisibleLines = int.MaxValue;
        text.overflowMode = TextOverflowModes.Overflow;
    }

    private const string DescriptionName = "Desc";
    private const string TypeName = "Type";
    private const string RecipeNameName = "Name";
    private const string UpgradeLineName = "Elrivia_UpgradeTo";

    private const float SmallestTextScale = 0.75f;
    private const float SmallestGrowth = 0.5f;
    private const float TextGap = 4f;
    private const float NormalScale = 1f;

    private const float UpgradeLineHeight = 18f;
    private const float UpgradeLineGap = 4f;

    private const float UpgradeFontSize = 14f;
    private const float DetailsAboveRequires = 20f;

    private static DetailCard shownCard;
    private static DetailCard requirementsCard;

    /// <summary>
    /// The table does not keep its texts alive, so lines that are dropped leave no entries behind.
    /// </summary>
    private static readonly ConditionalWeakTable<TMP_Text, object> resized = new();

    /// <summary>
    /// Copies the vanilla upgrade text above the "Required" label, shown only on the upgrade
    /// tab, and keeps the card's view starting above it.
    /// </summary>
    private static void PlaceUpgradeLine(DetailCard card, TMP_Text vanilla)
    {
        var requires = card.RequiresLabel;
        var content = card.View;
        if (requires == null || content == null || vanilla == null) return;

        var parent = requires.rectTransform.parent;
        // An existing line under the same parent is reused, so each card holds at most one.
        var existing = parent.Find(UpgradeLineName)?.GetComponent<TMP_Text>();

        var upgrading = InventoryGui.instance != null && InventoryGui.instance.InUpradeTab();
        var show = upgrading && vanilla.gameObject.activeSelf && !string.IsNullOrEmpty(vanilla.text);

        // No line is created until there is something to show.
        if (existing == null && !show) return;
        if (existing == null) existing = MakeUpgradeLine(card, parent, requires);

        if (existing.gameObject.activeSelf != show)
            existing.gameObject.SetActive(show);

        if (show && existing.text != vanilla.text)
            existing.text = vanilla.text;
        if (show && existing.color != vanilla.color)
            existing.color = vanilla.color;

        var reqPos = requires.rectTransform.anchoredPosition;
        // Positions grow upward. For example, "Required" at y = -100 puts the upgrade line at -100
        // + 18 + 4 = -78.
        var upgradePos = reqPos.y + UpgradeLineHeight + UpgradeLineGap;
        if (show && existing.rectTransform.anchoredPosition != new Vector2(reqPos.x, upgradePos))
            existing.rectTransform.anchoredPosition = new Vector2(reqPos.x, upgradePos);

        // The view starts above the upgrade line when it is shown, else above "Required".
        var top = (show ? upgradePos : reqPos.y) + DetailsAboveRequires;
        // This runs on every recipe update, so the offset is written only when it changes.
        if (!Mathf.Approximately(content.offsetMin.y, top))
            content.offsetMin = new Vector2(content.offsetMin.x, top);
    }

    /// <summary>
    /// Creates the upgrade line in the requirement label's font, already marked as scaled.
    /// </summary>
    private static TMP_Text MakeUpgradeLine(DetailCard card, Transform parent, TMP_Text requires)
    {
        var go = new GameObject(UpgradeLineName, typeof(RectTransform));
        // The line stays inactive until it has text. Parenting keeps local values so it lands in
        // the label's space.
        go.SetActive(false);
        go.transform.SetParent(parent, false);

        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = requires.font;
        text.fontSharedMaterial = requires.fontSharedMaterial;
        // The line gets the configured scale here, e.g. 14 × 0.8 = 11.2, so it is marked below and
        // Resize does not scale it a second time.
        text.fontSize = UpgradeFontSize * Extras.CraftingTextScale.Value;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.raycastTarget = false;

        resized.Add(text, null);

        var reqRect = requires.rectTransform;
        text.rectTransform.anchorMin = reqRect.anchorMin;
        text.rectTransform.anchorMax = reqRect.anchorMax;
        text.rectTransform.pivot = reqRect.pivot;

        // The line spans the requirements block when there is one, else the label.
        var width = card.Requirements != null ? card.Requirements.sizeDelta.x : reqRect.sizeDelta.x;
        text.rectTransform.sizeDelta = new Vector2(width, UpgradeLineHeight);
        return text;
    }

    /// <summary>
    /// Scales every text below <c>root</c>, marking each one as scaled; safe to call
    /// repeatedly.
    /// </summary>
    private static void Resize(Component root)
    {
        // Asked every time: the rate can change mid-session.
        var scale = Extras.CraftingTextScale.Value;
        // At 1.0 there is nothing to do.
        if (Mathf.Approximately(scale, NormalScale)) return;

        var texts = root.GetComponentsInChildren<TMP_Text>(true);
        for (var t = 0; t < texts.Length; ++t)
        {
            var text = texts[t];
            // Each text is scaled only once, so repeated calls do not compound: 16 at 0.8 becomes
            // 12.8, not 10.24.
            if (resized.TryGetValue(text, out _)) continue;
            resized.Add(text, null);

            text.fontSize *= scale;

            // Auto-sized text takes its size from these limits, so they are scaled too.
            if (!text.enableAutoSizing) continue;
            text.fontSizeMax *= scale;
            text.fontSizeMin *= scale;
        }
    }

    /// <summary>
    /// Lets every line that would end in an ellipsis shrink itself to fit instead.
    /// </summary>
    private static void FitCutText(Component root)
    {
        foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            // Only lines that would be cut with an ellipsis are fitted. Auto-sizing ones are
            // skipped for the same reason as recipe names.
            if (text.overflowMode != TextOverflowModes.Ellipsis) continue;
            if (text.enableAutoSizing) continue;
            Fit(text);
        }
    }

    /// <summary>
    /// Lets the text wrap and shrink to fit instead of being cut at the edge. The size the
    /// text came with is the most it ever uses, so a line that fits is unchanged.
    /// </summary>
    private static void Fit(TMP_Text text)
    {
        // For example, size 20 gives a maximum of 20 and a minimum of 15, so text never grows and
        // shrinks by at most a quarter.
        var size = text.fontSize;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.maxVisibleLines = int.MaxValue;
        text.fontSizeMax = size;
        text.fontSizeMin = size * SmallestTextScale;
        text.enableAutoSizing = true;
    }

    /// <summary>
    /// Makes the card taller when the text needs more room than it has, moving the lines
    /// below it down. Nothing is made smaller.
    /// </summary>
    private static void Grow(RectTransform root, TMP_Text text)
    {
        if (text == null) return;
        var rect = text.rectTransform;

        // The height the text wants at its width.
        var preferred = text.GetPreferredValues(text.text, rect.rect.width, 0).y;
        var top = rect.anchoredPosition.y;
        var space = rect.rect.height;

        // The room the text has reaches down to the nearest shown line below it.
        for (var i = 0; i < root.childCount; ++i)
        {
            var child = root.GetChild(i);
            if (child == rect) continue;
            if (child is not RectTransform other) continue;
            if (!other.gameObject.activeSelf) continue;
            // Lines level with the text, within half a unit, or above it do not count as below it.
            if (other.anchoredPosition.y >= top - SmallestGrowth) continue;
            space = Mathf.Min(space, top - other.anchoredPosition.y);
        }
        // For example, a preferred height of 60 plus the gap of 4 with 40 units of room needs 24
        // more.
        var required = preferred + TextGap - space;
        // Growth under half a unit is ignored.
        if (required < SmallestGrowth) return;

        for (var i = 0; i < root.childCount; ++i)
        {
            var child = root.GetChild(i);
            if (child == rect) continue;
            if (child is not RectTransform below) continue;
            // Hidden lines move too, so they are still in place when they are shown.
            if (below.anchoredPosition.y >= top - SmallestGrowth) continue;
            below.anchoredPosition -= new Vector2(0, required);
        }

        // The text's own rect grows only by what it lacks, and the card grows by the full amount.
        if (preferred > rect.rect.height)
            rect.sizeDelta += new Vector2(0, preferred - rect.rect.height);

        root.sizeDelta += new Vector2(0, required);
    }
}
