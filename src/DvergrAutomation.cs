using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>
/// Touches to Dverger Automation's buttons in the container and crafting
/// windows while it is installed. Its deposit and filter buttons get Elrivia
/// button faces, the deposit button is sized to and set under the filter
/// switch, its popups get a panel behind them, and its craft-from-storage
/// toggle wears a Elrivia face beside the repair button. Its storage can also
/// be counted toward recipes.
/// </summary>
internal static class DvergrAutomation
{
    /// <summary>The mod's GUID.</summary>
    internal const string Guid = "MidngightsFX.DvergerAutomation";

    private const string NetworkType = "DvergerAutomation.ContainerNetwork";
    private const string CraftingType = "DvergerAutomation.CraftFromStoragePatches";
    private const string ChestWindowName = "elrivia-chest";
    private const string CraftingPanelName = "elrivia-panel";
    private const float FaceRadius = 8f;

    /// <summary>Whether Dverger Automation is installed.</summary>
    internal static bool Installed =>
        installed ??= Chainloader.PluginInfos.ContainsKey(Guid);
    /// <summary>
    /// Read once and cached, so a plugin loaded after the first read isn't seen.
    /// </summary>
    private static bool? installed;

    /// <summary>
    /// Whether Dverger Automation is installed and its storage buttons are set
    /// to be hidden.
    /// </summary>
    internal static bool HidesStorageButtons =>
        Installed && Extras.DvergrHideStorageButtons.Value;

    /// <summary>
    /// How many of an item Dverger Automation holds in the local player's
    /// storage containers.
    /// </summary>
    internal static int InStorage(Player player, string name)
    {
        // Only the local player's storage is counted, and only with the mod installed. The cheap
        // checks come first, so the reflection lookup only runs when counting is wanted.
        if (!Installed || !Extras.DvergrStorageCounts.Value || storageFailed
            || player == null || player != Player.m_localPlayer
            || !LookUpStorage())
        {
            return 0;
        }

        try
        {
            var pool = poolFor(player);

            // A null or empty pool counts nothing without calling into Dverger Automation.
            return pool?.Count > 0 ? countAvailable(pool, name) : 0;
        }
        catch (Exception ex)
        {
            // One failure turns counting off for the rest of the session. The check above makes
            // every later call return 0.
            storageFailed = true;
            Log.Warn("counting Dverger Automation's storage failed and is turned off: "
                + ex.GetBaseException().Message);

            return 0;
        }
    }

    private static bool LookUpStorage()
    {
        if (storageLooked)
        {
            return !storageFailed;
        }

        // Marked before the lookup, so a lookup that throws is not tried again on every call.
        storageLooked = true;

        try
        {
            var pool = AccessTools.Method(
                AccessTools.TypeByName(NetworkType),
                "PoolFor",
                new[] { typeof(Player) });
            var count = AccessTools.Method(
                AccessTools.TypeByName(CraftingType),
                "CountAvailable",
                new[] { typeof(List<Container>), typeof(string) });
            // An exception while finding either method or binding its delegate leaves counting off
            // for good.
            poolFor = AccessTools.MethodDelegate<Func<Player, List<Container>>>(pool);
            countAvailable = AccessTools.MethodDelegate<Func<List<Container>, string, int>>(count);
        }
        catch (Exception ex)
        {
            storageFailed = true;
            Log.Warn("Dverger Automation has changed: its storage isn't counted in recipes ("
                + ex.GetBaseException().Message + ")");
        }

        // Later calls give the same answer without looking again.
        return !storageFailed;
    }

    private static bool storageLooked;
    private static bool storageFailed;
    private static Func<Player, List<Container>> poolFor;
    private static Func<List<Container>, string, int> countAvailable;

    /// <summary>
    /// Once set, Tick does nothing for the rest of the session.
    /// </summary>
    private static bool failed;

    /// <summary>
    /// Keeps the buttons in step; run after the inventory window has been laid
    /// out.
    /// </summary>
    internal static void Tick()
    {
        if (failed || !Installed)
        {
            return;
        }

        try
        {
            DepositButtons.Tick();
            StorageSwitch.Tick();
        }
        catch (Exception ex)
        {
            // Set before Release, so styling stays off even if putting things back goes wrong.
            // Release logs its own failures.
            failed = true;

            Log.Warn("styling Dverger Automation's buttons failed and is turned off: "
                + ex.GetBaseException().Message);

            Release();
        }
    }

    /// <summary>
    /// Puts everything back.
    /// </summary>
    internal static void Release()
    {
        try
        {
            DepositButtons.Release();
            StorageSwitch.Release();
        }
        catch (Exception ex)
        {
            Log.Warn("putting Dverger Automation's buttons back failed: "
                + ex.GetBaseException().Message);
        }
    }

    /// <summary>The current theme's data.</summary>
    private static ThemeData Colours => Plugin.Instance.ThemeData;

    /// <summary>Whether the pointer is over something.</summary>
    private static bool Hovered(Transform target)
    {
        // Only a RectTransform has a screen rectangle to test. Anything else counts as not
        // hovered.
        if (!(target is RectTransform rect))
        {
            return false;
        }

        var canvas = rect.GetComponentInParent<Canvas>();
        // Overlay canvases are tested with no camera. Other render modes need the root canvas's
        // camera to map the pointer.
        var camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.rootCanvas.worldCamera
            : null;

        return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, camera);
    }

    /// <summary>
    /// A Elrivia button face filling the parent, drawn behind its other
    /// children and letting clicks through.
    /// </summary>
    private static Image Face(Transform parent, string name, Color line, out Image fill)
    {
        var (outline, inner) = Kit.Box(parent, name, Theme.C(Colours.raised), line, FaceRadius);

        // Neither image catches the pointer, so clicks reach the button beneath.
        outline.raycastTarget = false;
        inner.raycastTarget = false;

        var rect = outline.rectTransform;

        // Stretched to the parent's edges with no offsets and at unit scale, it covers the whole
        // button.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
        // The first sibling draws behind the button's other children.
        rect.SetAsFirstSibling();

        Art.Button(outline, inner);

        fill = inner;

        return outline;
    }

    /// <summary>A hovered face's fill on the wood art.</summary>
    private static readonly Color WoodHover = new(1f, 0.85f, 0.6f);

    /// <summary>A lit toggle's fill on the wood art.</summary>
    private static readonly Color WoodOn = new(1f, 0.75f, 0.4f);

    /// <summary>
    /// Elrivia's button face standing where a Dverger Automation button's
    /// artwork was, carrying that button's own label or a label of its own.
    /// </summary>
    private sealed class ButtonSkin
    {
        /// <summary>The face laid over the button's artwork.</summary>
        private const string FaceName = "Elrivia_DvergrFace";

        /// <summary>The face's text child.</summary>
        private const string TextName = "T";

        /// <summary>
        /// The component that colours a Dverger Automation button's text,
        /// turned off while the skin is on.
        /// </summary>
        private const string TextColourComponent = "ButtonTextColor";

        /// <summary>The button this skin is standing on, when there is one.</summary>
        internal Transform Target;

        /// <summary>What the face says, when it isn't just the button's own label.</summary>
        private readonly string text;

        private Image faceLine;
        private Image faceFill;
        private TextMeshProUGUI faceText;

        private Image buttonImage;
        private Color buttonColour;

        private TMP_Text originalText;
        private Vector3 originalTextScale;
        private Behaviour textColour;

        private Selectable.Transition originalTransition;

        /// <param name="text">
        /// The face's own label, over whatever the button carries; <c>null</c>
        /// leaves the button's.
        /// </param>
        internal ButtonSkin(string text = null)
        {
            this.text = text;
        }

        /// <summary>Whether this button is the one the skin is standing on.</summary>
        internal bool Holds(Transform target) =>
            Target != null && Target == target && faceLine != null;

        /// <summary>
        /// Takes a button over; <c>fontSize</c> is the largest size the label
        /// is drawn at.
        /// </summary>
        internal void Take(Transform target, float fontSize)
        {
            // Letting go first puts the previous button back before its stored state is
            // overwritten.
            Release();
            Target = target;

            var button = target.GetComponent<Button>();

            if (button != null)
            {
                originalTransition = button.transition;
                // With no transition, the button's own tint doesn't fight the face's colours.
                // Release restores it.
                button.transition = Selectable.Transition.None;
            }

            buttonImage = target.GetComponent<Image>();

            if (buttonImage != null)
            {
                buttonColour = buttonImage.color;
                // The artwork goes clear but still catches the pointer, so the button stays
                // clickable under a face that lets clicks through.
                buttonImage.color = Color.clear;
                buttonImage.raycastTarget = true;
            }

            textColour = target.GetComponent(TextColourComponent) as Behaviour;

            if (textColour != null)
            {
                textColour.enabled = false;
            }

            originalText = target.GetComponentInChildren<TMP_Text>(true);

            if (originalText != null)
            {
                originalTextScale = originalText.transform.localScale;
                // The label is scaled to nothing rather than turned off, so its text can still be
                // read and mirrored on the face each update.
                originalText.transform.localScale = Vector3.zero;
            }

            faceLine = DvergrAutomation.Face(target, FaceName, Theme.C(DvergrAutomation.Colours.line2), out faceFill);

            faceText = Kit.Text(faceLine.rectTransform, TextName, Label(), Fonts.Medium, fontSize,
                Theme.C(DvergrAutomation.Colours.dim));
            faceText.alignment = TextAlignmentOptions.Center;
            faceText.richText = true;
            faceText.enableAutoSizing = true;
            // Auto-sizing shrinks a long label from fontSize down to 9 before it overflows.
            faceText.fontSizeMin = SmallestFontSize;
            faceText.fontSizeMax = fontSize;

            var rect = faceText.rectTransform;

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(TextInset, 0f);
            rect.offsetMax = new Vector2(-TextInset, 0f);
        }

        private const float SmallestFontSize = 9f;
        private const float TextInset = 6f;

        private string Label()
        {
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }

            // With no label of its own and no text child, the face is blank.
            return originalText != null ? originalText.text : "";
        }

        /// <summary>Keeps the face in step with the button it is standing on.</summary>
        internal void Update()
        {
            if (faceLine == null || Target == null)
            {
                return;
            }

            var label = Label();

            // The text is set only when the label changes.
            if (faceText.text != label)
            {
                faceText.text = label;
            }

            var button = Target.GetComponent<Button>();
            var enabled = button == null || button.interactable;
            // A button that can't be pressed never shows as hovered, and its text is muted.
            var hovered = enabled && DvergrAutomation.Hovered(Target);
            var colours = DvergrAutomation.Colours;

            if (Art.Wood)
            {
                // the wood art draws no outline; the fill brightens under the
                // pointer
                faceLine.color = Color.clear;

                if (faceFill != null)
                {
                    // White leaves the wood art's fill untinted.
                    faceFill.color = hovered ? DvergrAutomation.WoodHover : Color.white;
                }
            }
            else
            {
                faceLine.color = Theme.C(hovered ? colours.accent : colours.line2);

                if (faceFill != null)
                {
                    faceFill.color = Theme.C(hovered ? colours.accentSoft : colours.raised);
                }
            }

            faceText.color = !enabled ? Theme.C(colours.mute)
                : hovered ? Color.white : Theme.C(colours.text);
        }

        /// <summary>Lets the button go.</summary>
        internal void Release()
        {
            if (Target != null)
            {
                if (faceLine != null)
                {
                    UnityEngine.Object.Destroy(faceLine.gameObject);
                }

                if (originalText != null)
                {
                    originalText.transform.localScale = originalTextScale;
                }

                if (textColour != null)
                {
                    textColour.enabled = true;
                }

                if (buttonImage != null)
                {
                    buttonImage.color = buttonColour;
                }

                var button = Target.GetComponent<Button>();

                if (button != null)
                {
                    button.transition = originalTransition;
                }
            }

            // Fields are cleared even when nothing was taken, so Holds is false and Update does
            // nothing until the next Take.
            Target = null;
            faceLine = null;
            faceFill = null;
            faceText = null;
            originalText = null;
            textColour = null;
            buttonImage = null;
        }
    }

    /// <summary>
    /// Dverger Automation's deposit and filter buttons in the container window,
    /// and the popups it opens there.
    /// </summary>
    private static class DepositButtons
    {
        private const string DepositName = "DA_DepositAllButton";
        private const string SorterFilterName = "DA_DepositFilterButton";
        private const string HopperFilterName = "DA_HopperTargetButton";
        private const string DepositLabel = "D";

        /// <summary>Gap between the filter switch and the deposit button under it.</summary>
        private const float Gap = 6f;

        /// <summary>The largest size the buttons' labels are drawn at.</summary>
        private const float ButtonFontSize = 16f;
        private static readonly ButtonSkin depositSkin = new(DepositLabel);
        private static readonly ButtonSkin sorterSkin = new();
        private static readonly ButtonSkin hopperSkin = new();

        /// <summary>The smallest scale counted, leaving the degenerate.</summary>
        private const float SmallestScale = 0.0001f;

        /// <summary>How much difference in size is left alone.</summary>
        private const float SizeTolerance = 0.5f;

        /// <summary>The squared distance a button must be off before it is moved.</summary>
        private const float SmallestMoveSquared = 0.25f;
        private const int CornerCount = 4;

        private static readonly Vector3[] corners = new Vector3[CornerCount];

        private static RectTransform sized;
        private static Vector2 sizedOriginal;

        /// <summary>
        /// Dverger Automation's popups in the container window, which get a
        /// Elrivia panel behind them.
        /// </summary>
        private const string PopupPrefix = "DA_";
        private const string PopupSuffix = "Popup";
        private const string PopupPanelName = "Elrivia_DvergrPopupPanel";

        /// <summary>How far the panel reaches past the popup.</summary>
        private const float PopupPad = 8f;

        /// <summary>The panels put behind popups.</summary>
        private static readonly List<GameObject> popupPanels = new();

        /// <summary>
        /// Skins, sizes and places the buttons in the open container window.
        /// </summary>
        internal static void Tick()
        {
            var open = InventoryGui.instance;

            if (open == null || open.m_container == null || !open.m_container.gameObject.activeInHierarchy)
            {
                return;
            }

            var container = open.m_container;

            var deposit = Active(container, DepositName);
            var sorter = Active(container, SorterFilterName);
            var hopper = Active(container, HopperFilterName);
            // The sorter's filter is used when both are shown.
            var filter = sorter != null ? sorter : hopper;

            // styled only while the setting is on and the container window
            // carries Elrivia's chest panel
            var chest = Extras.DvergrStyleButtons.Value
                && container.Find(ChestWindowName) != null;

            Skin(depositSkin, deposit, chest);
            Skin(sorterSkin, sorter, chest);
            Skin(hopperSkin, hopper, chest);

            // Bounds and moves are worked in one parent's space, so sizing and placing only happen
            // when both buttons have the same parent.
            var stacked = deposit != null && filter != null
                && deposit.parent == filter.parent;

            // A styled, stacked button is matched. Otherwise its own size comes back only when it
            // is a different button or styling is off, so a styled button that merely stops being
            // stacked keeps the matched size.
            if (chest && stacked)
            {
                Match(deposit, filter);
            }
            else if (sized != null)
            {
                // another deposit button, or styling is off
                if (sized != deposit || !chest)
                {
                    Unmatch();
                }
            }

            // Placing follows its own setting and runs whether or not the buttons are styled.
            if (stacked && Extras.DvergrMoveDeposit.Value)
            {
                PlaceUnder(deposit, filter);
            }

            if (chest)
            {
                BackPopups(container);
            }
        }

        private static void BackPopups(Transform container)
        {
            foreach (Transform child in container)
            {
                // Only shown direct children named DA_…Popup are backed. One that already has a
                // panel is skipped, so each popup gets a single panel.
                if (!child.gameObject.activeSelf
                    || !child.name.StartsWith(PopupPrefix)
                    || !child.name.EndsWith(PopupSuffix)
                    || child.Find(PopupPanelName) != null)
                {
                    continue;
                }

                var panel = Kit.Img(child, PopupPanelName, Kit.Rounded(8),
                    Theme.C(Colours.glass), false);

                panel.type = global::UnityEngine.UI.Image.Type.Sliced;
                panel.raycastTarget = false;
                // The panel reaches PopupPad past the popup on every side.
                Kit.Fill(panel.rectTransform, -PopupPad);
                // Drawn behind the popup's contents, and it lets clicks through.
                panel.transform.SetAsFirstSibling();
                Art.Sheet(panel);
                popupPanels.Add(panel.gameObject);
            }
        }

        /// <summary>Puts everything back.</summary>
        internal static void Release()
        {
            depositSkin.Release();
            sorterSkin.Release();
            hopperSkin.Release();
            Unmatch();

            // Panels destroyed along with their popup compare null and are skipped.
            foreach (var panel in popupPanels)
            {
                if (panel != null)
                {
                    UnityEngine.Object.Destroy(panel);
                }
            }

            popupPanels.Clear();
        }

        /// <summary>The named child, when it is present and shown.</summary>
        private static RectTransform Active(Transform container, string name)
        {
            var rect = container.Find(name) as RectTransform;

            return rect != null && rect.gameObject.activeSelf ? rect : null;
        }

        /// <summary>
        /// Wears a skin on the button while styling is on, and lets it go when
        /// styling is off.
        /// </summary>
        private static void Skin(ButtonSkin skin, RectTransform button, bool style)
        {
            if (!style)
            {
                if (skin.Target != null)
                {
                    skin.Release();
                }

                return;
            }

            // A missing button leaves the skin where it is. It is only let go when styling goes
            // off or another button is taken.
            if (button == null)
            {
                return;
            }

            // Unity's equality treats a destroyed face as null, so a face destroyed from elsewhere
            // makes the skin take the button again.
            if (!skin.Holds(button))
            {
                skin.Take(button, ButtonFontSize);
            }

            skin.Update();
        }

        /// <summary>
        /// Sizes the deposit button to the filter switch's width and height.
        /// </summary>
        private static void Match(RectTransform deposit, RectTransform filter)
        {
            // The original size is recorded only when a different deposit button comes along, so
            // it survives ticks where the size has already been changed.
            if (sized != deposit)
            {
                Unmatch();
                sized = deposit;
                sizedOriginal = deposit.sizeDelta;
            }

            Bounds(filter, deposit.parent, out var min, out var max);

            var local = deposit.localScale;

            // A scale near zero would make the division blow up, so sizing is skipped for that
            // tick.
            if (Mathf.Abs(local.x) < SmallestScale || Mathf.Abs(local.y) < SmallestScale)
            {
                return;
            }

            // Bounds are in the parent's units, but the size is set in the deposit button's own
            // units, so each side is divided by its scale. A filter 40 wide in the parent over a
            // deposit button scaled 0.8 gives a width of 50.
            var width = (max.x - min.x) / Mathf.Abs(local.x);
            var height = (max.y - min.y) / Mathf.Abs(local.y);

            // Differences within half a unit are left alone, so the size isn't set again on every
            // tick.
            if (Mathf.Abs(deposit.rect.width - width) > SizeTolerance)
            {
                deposit.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            }

            if (Mathf.Abs(deposit.rect.height - height) > SizeTolerance)
            {
                deposit.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            }
        }

        /// <summary>Gives the deposit button back its own size.</summary>
        private static void Unmatch()
        {
            if (sized != null)
            {
                sized.sizeDelta = sizedOriginal;
            }

            sized = null;
        }

        /// <summary>
        /// Moves the deposit button under the filter switch, right edges lined
        /// up and a gap between them.
        /// </summary>
        private static void PlaceUnder(RectTransform deposit, RectTransform filter)
        {
            var parent = deposit.parent;

            Bounds(filter, parent, out var min, out var max);
            Bounds(deposit, parent, out _, out var depositMax);

            // Lines up the right edges and puts the deposit button's top a gap below the filter's
            // bottom. With the filter's right at 200 and bottom at -100, and the deposit's right
            // at 190 and top at -90, the move is (10, -16).
            var delta = new Vector2(max.x - depositMax.x, min.y - Gap - depositMax.y);

            // Moves shorter than half a unit are ignored, which stops the button being nudged on
            // every tick.
            if (delta.sqrMagnitude < SmallestMoveSquared)
            {
                return;
            }

            // localPosition is in the parent's space, the same space the bounds were taken in,
            // which is why both buttons must share a parent.
            deposit.localPosition += new Vector3(delta.x, delta.y, 0f);
        }

        private static void Bounds(RectTransform rect, Transform space, out Vector2 min, out Vector2 max)
        {
            rect.GetWorldCorners(corners);

            // Starts at the extremes so the first corner sets both. Taking min and max over all
            // four corners still bounds a rotated rectangle.
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);

            foreach (var corner in corners)
            {
                var local = space.InverseTransformPoint(corner);

                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }
        }
    }

    /// <summary>
    /// The crafting window's craft-from-storage toggle, worn with Elrivia's own
    /// face, seated beside the repair button and lit while its glow shows.
    /// </summary>
    private static class StorageSwitch
    {
        /// <summary>The backdrop behind the toggle, whose graphics are hidden.</summary>
        private const string PlateName = "DA_CraftFromStorageBackdrop";

        /// <summary>The toggle.</summary>
        private const string SwitchName = "DA_CraftFromStorageToggle";
        private const string IconName = "Image";
        private const string GlowName = "Glow";

        /// <summary>Gap between the toggle and the repair button.</summary>
        private const float Gap = 6f;

        /// <summary>The icon's size on the face.</summary>
        private const float IconSize = 20f;
        private const string FaceName = "Elrivia_DvergrSwitchFace";

        /// <summary>The toggle, when taken.</summary>
        private static RectTransform toggle;

        /// <summary>The toggle's icon.</summary>
        private static RectTransform icon;
        private static Vector2 iconAnchorMin;
        private static Vector2 iconAnchorMax;
        private static Vector2 iconPivot;
        private static Vector2 iconPosition;
        private static Vector2 iconSize;

        /// <summary>The rectangle the toggle had when taken.</summary>
        private static Vector2 anchorMin;
        private static Vector2 anchorMax;
        private static Vector2 pivot;
        private static Vector2 position;
        private static Vector2 size;
        private static Image faceLine;
        private static Image faceFill;
        private static Selectable.Transition transition;
        private static Graphic target;

        /// <summary>The cleared backdrop, when the window has one.</summary>
        private static GameObject plate;

        /// <summary>Styles the toggle while the crafting window is open.</summary>
        internal static void Tick()
        {
            var gui = InventoryGui.instance;
            var crafting = gui != null ? gui.m_crafting : null;

            if (!Extras.DvergrStyleSwitch.Value || crafting == null
                || crafting.Find(CraftingPanelName) == null)
            {
                // Turning the setting off or losing Elrivia's panel puts everything back. A window
                // that is merely hidden keeps its state.
                if (toggle != null || plate != null)
                {
                    Release();
                }

                return;
            }

            if (!crafting.gameObject.activeInHierarchy)
            {
                return;
            }

            var found = crafting.Find(PlateName);

            // A backdrop already hidden isn't hidden again, so its graphics aren't recorded twice.
            if (found != null && found.gameObject != plate)
            {
                HidePlate(found.gameObject);
            }

            if (!(crafting.Find(SwitchName) is RectTransform rect))
            {
                return;
            }

            // Taken again for a different toggle, or when its face has been destroyed.
            if (rect != toggle || faceLine == null)
            {
                Take(rect);
            }

            if (!toggle.gameObject.activeSelf)
            {
                return;
            }

            var repair = gui.m_repairButton != null
                ? gui.m_repairButton.transform as RectTransform
                : null;

            if (repair != null && repair.parent == toggle.parent)
            {
                BesideRepair(repair);
            }

            // lit while the toggle's own glow shows
            var glow = toggle.Find(GlowName);
            // The lit state follows the toggle's glow child rather than a value of its own.
            var active = glow != null && glow.gameObject.activeSelf;
            var colours = DvergrAutomation.Colours;

            if (Art.Wood)
            {
                faceLine.color = Color.clear;

                if (faceFill != null)
                {
                    faceFill.color = active ? DvergrAutomation.WoodOn
                        : DvergrAutomation.Hovered(toggle) ? DvergrAutomation.WoodHover : Color.white;
                }

                return;
            }

            faceLine.color = active
                ? Theme.C(colours.accent)
                : DvergrAutomation.Hovered(toggle)
                    ? Theme.C(colours.line2)
                    : Theme.C(colours.glassLine);

            if (faceFill != null)
            {
                faceFill.color = Theme.C(active ? colours.accentSoft : colours.raised);
            }
        }

        /// <summary>
        /// Seats the toggle a gap to the left of the repair button, square at
        /// that button's height and level with it.
        /// </summary>
        private static void BesideRepair(RectTransform repair)
        {
            var height = repair.sizeDelta.y;

            // Taking the repair button's anchors and pivot lets its anchored position be reused
            // directly.
            toggle.anchorMin = repair.anchorMin;
            toggle.anchorMax = repair.anchorMax;
            toggle.pivot = repair.pivot;
            // Square at the repair button's height, so the face and its icon keep their
            // proportions.
            toggle.sizeDelta = new Vector2(height, height);

            // from the repair button's left edge, whatever its pivot
            var left = repair.anchoredPosition.x - repair.pivot.x * repair.sizeDelta.x
                - Gap - (1f - repair.pivot.x) * height;

            // The toggle shares the repair button's pivot, so its anchored position is that
            // pivot's place. A repair button at x 100, 40 wide and high, with pivot 0.5 puts the
            // toggle at 100 - 20 - 6 - 20 = 54.
            toggle.anchoredPosition = new Vector2(left, repair.anchoredPosition.y);

            // The last sibling draws over the rest. The index is checked first, so the order is
            // only touched when it has changed.
            if (toggle.GetSiblingIndex() != toggle.parent.childCount - 1)
            {
                toggle.SetAsLastSibling();
            }
        }

        /// <summary>Hides the backdrop's graphics.</summary>
        private static void HidePlate(GameObject found)
        {
            plate = found;

            foreach (var graphic in plate.GetComponentsInChildren<Graphic>(true))
            {
                hidden.Add((graphic, graphic.enabled));
                graphic.enabled = false;
            }
        }

        private static void Take(RectTransform found)
        {
            // The previous toggle gets its rectangle, transition and icon back first. Its graphics
            // stay hidden until Release.
            ReleaseToggle();
            toggle = found;
            anchorMin = toggle.anchorMin;
            anchorMax = toggle.anchorMax;
            pivot = toggle.pivot;
            position = toggle.anchoredPosition;
            size = toggle.sizeDelta;

            icon = toggle.Find(IconName) as RectTransform;

            // every graphic of the toggle but its icon
            foreach (var graphic in toggle.GetComponentsInChildren<Graphic>(true))
            {
                if (icon != null && graphic.transform == icon)
                {
                    continue;
                }

                // Each graphic's enabled state is recorded so Release can restore it.
                hidden.Add((graphic, graphic.enabled));
                graphic.enabled = false;
            }

            var button = toggle.GetComponent<Button>();

            if (button != null)
            {
                transition = button.transition;
                target = button.targetGraphic;
                button.transition = Selectable.Transition.None;
            }

            // the face catches the pointer over the whole toggle
            faceLine = DvergrAutomation.Face(toggle, FaceName,
                Theme.C(DvergrAutomation.Colours.glassLine), out faceFill);
            faceLine.raycastTarget = true;

            if (button != null && faceFill != null)
            {
                button.targetGraphic = faceFill;
            }

            if (icon == null)
            {
                return;
            }

            iconAnchorMin = icon.anchorMin;
            iconAnchorMax = icon.anchorMax;
            iconPivot = icon.pivot;
            iconPosition = icon.anchoredPosition;
            iconSize = icon.sizeDelta;

            // centred on the face at a fixed size
            icon.anchorMin = icon.anchorMax = icon.pivot = Centre;
            icon.anchoredPosition = Vector2.zero;
            icon.sizeDelta = new Vector2(IconSize, IconSize);

            var image = icon.GetComponent<Image>();

            if (image != null)
            {
                image.preserveAspect = true;
            }

            // drawn over the face
            icon.SetAsLastSibling();
        }

        /// <summary>The centre of a rectangle.</summary>
        private static readonly Vector2 Centre = new(0.5f, 0.5f);

        /// <summary>The graphics hidden, with whether each was enabled.</summary>
        private static readonly List<(Graphic Graphic, bool Enabled)> hidden = new();

        /// <summary>
        /// Lets go of the toggle, if it was taken, giving it back its own
        /// rectangle, transition and icon layout.
        /// </summary>
        private static void ReleaseToggle()
        {
            if (toggle != null)
            {
                if (faceLine != null)
                {
                    UnityEngine.Object.Destroy(faceLine.gameObject);
                }

                var button = toggle.GetComponent<Button>();
                if (button != null)
                {
                    button.transition = transition;
                    button.targetGraphic = target;
                }

                toggle.anchorMin = anchorMin;
                toggle.anchorMax = anchorMax;
                toggle.pivot = pivot;
                toggle.anchoredPosition = position;
                toggle.sizeDelta = size;

                if (icon != null)
                {
                    icon.anchorMin = iconAnchorMin;
                    icon.anchorMax = iconAnchorMax;
                    icon.pivot = iconPivot;
                    icon.anchoredPosition = iconPosition;
                    icon.sizeDelta = iconSize;
                }
            }

            toggle = null;
            icon = null;
            faceLine = null;
            faceFill = null;
        }

        /// <summary>Puts everything back.</summary>
        internal static void Release()
        {
            ReleaseToggle();

            // Graphics destroyed since are skipped. The rest get back the enabled state they had.
            foreach (var (graphic, enabled) in hidden)
            {
                if (graphic != null)
                {
                    graphic.enabled = enabled;
                }
            }

            hidden.Clear();
            // Clearing the backdrop lets the next tick hide it again.
            plate = null;
        }
    }
}
