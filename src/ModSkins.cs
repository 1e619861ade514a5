/*
 * Restyles the windows of two other plugins when they are loaded, by attaching Harmony postfixes
 * to the styling methods of their style types, and moves their panels farther apart by patching
 * their placement code. Setup runs once: it checks each plugin's GUID in the chainloader, finds
 * types and methods by name through reflection, and logs a warning for each hook it cannot find.
 * Every skin postfix runs its work through Guard. Guard asks On whether the user's setting for
 * that plugin allows restyling, and swallows any exception. Dressing finds the child card and its
 * fill, passes them to Art, and makes button tints snap with no fade. Each plugin's styled set is
 * kept so that text copies made later by LegacyText count as styled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>
/// Dresses the windows of BetterTraders and TreasureMaps in this UI's look straight after they
/// build, by patching the styling hook points those mods keep in their own style types.
/// </summary>
internal static class ModSkins
{
    /// <summary>BetterTraders: its windows' style and its sell panel placement.</summary>
    internal const string BetterTradersGuid = "com.drabevex.bettertraders";

    /// <summary>TreasureMaps' Hildir panel: its panel style and its own placement.</summary>
    internal const string TreasureMapsGuid = "com.drabevex.treasuremaps";

    /// <summary>
    /// Full type names and method names in the other plugins, found by name at runtime with
    /// AccessTools rather than referenced directly.
    /// </summary>
    private const string BetterTradersStyle = "BetterTraders.ElriviaStyle";
    private const string BetterTradersSell = "BetterTraders.SellPanel";
    private const string BesideMethod = "PositionNextTo";

    private const string TreasureMapsStyle = "TreasureMaps.ElriviaStyle";
    private const string TreasureMapsPanel = "TreasureMaps.HildirMapPanel";
    private const string PlaceMethod = "PositionNextToStore";
    /// <summary>
    /// WidenGap matches this exact float against the literal in PositionNextToStore, so it must
    /// equal that literal. With a FrameSpread of 4, the gap becomes 12.
    /// </summary>
    private const float TreasureMapsGap = 8f;

    private const string CardName = "ElriviaCard";               // the carved card's name
    private const string FillName = "Fill";                     // the carved card's inner fill
    private const string StyledSet = "styled";                  // the style's once-per-instance mark
    private const string StateColourComponent = "ButtonTextColor"; // the mod's caption colour tweener
    private const float HoverLift = 1.15f;                      // hover lift on a plated button
    private const float PressShade = 0.85f;                     // pressed-down shade on a plated button
    private const float DarkCaption = 0.3f;                     // a caption this dark earns light ink

    /// <summary>
    /// Makes Setup idempotent, so a second call neither subscribes to LegacyText again nor patches
    /// the methods twice.
    /// </summary>
    private static bool ready;
    /// <summary>
    /// After the first restyling failure has been logged, later failures are ignored silently.
    /// </summary>
    private static bool warned;

    // Every style's once-per-instance set, so text converted later is marked as styled too.
    private static readonly List<HashSet<UnityEngine.Object>> styledSets = new();

    /// <summary>
    /// Only plugins already present in Chainloader.PluginInfos when this runs are hooked. A plugin
    /// registered afterwards gets no patches.
    /// </summary>
    internal static void Setup(Harmony harmony)
    {
        if (ready)
        {
            return;
        }
        ready = true;

        // The list is read each time the event fires, so sets that Hook registers below still
        // receive every later copy.
        LegacyText.Made += copy =>
                           {
                               foreach (HashSet<UnityEngine.Object> set in styledSets)
                               {
                                   set.Add(copy);
                               }
                           };

        if (Chainloader.PluginInfos.ContainsKey(BetterTradersGuid))
        {
            Hook(harmony, BetterTradersStyle);

            // Postfix on the sell panel's placement, so the panel is pushed outward after the
            // other plugin has positioned it.
            MethodInfo sell = AccessTools.Method(AccessTools.TypeByName(BetterTradersSell), BesideMethod);
            if (sell != null)
            {
                harmony.Patch(sell, postfix: new HarmonyMethod(typeof(ModSkins), nameof(AfterPlacedBeside)));
            }
            else
            {
                Log.Warn("BetterTraders' sell panel placement not found: it keeps its own spacing");
            }
        }

        if (Chainloader.PluginInfos.ContainsKey(TreasureMapsGuid))
        {
            Hook(harmony, TreasureMapsStyle);
            // Looked up again for the TreasureMaps-only hooks. If it is null, Postfix logs a
            // warning for each of the three methods.
            Type style = AccessTools.TypeByName(TreasureMapsStyle);
            Postfix(harmony, style, "SkinButton", nameof(AfterSkinButton));
            // Plain rows and headings have no card, so their shared postfix only converts text.
            Postfix(harmony, style, "SkinPlainRow", nameof(AfterPlainPart));
            Postfix(harmony, style, "SkinHeading", nameof(AfterPlainPart));
            MethodInfo placed = AccessTools.Method(AccessTools.TypeByName(TreasureMapsPanel), PlaceMethod);
            if (placed != null)
            {
                // A transpiler rather than a postfix, because the gap is a literal inside the
                // method body and no result can be adjusted afterwards.
                harmony.Patch(placed, transpiler: new HarmonyMethod(typeof(ModSkins), nameof(WidenGap)));
            }
            else
            {
                Log.Warn("TreasureMaps' panel placement not found: its panels keep their own spacing");
            }
        }
    }

    /// <summary>Whether the panel about to dress <paramref name="original"/> should use this style.</summary>
    private static bool On(MethodBase original)
    {
        // Harmony supplies the patched method, so its declaring type identifies which plugin's
        // style is running. A setting that is not bound counts as on, and any other owner is off.
        string owner = original?.DeclaringType?.FullName;
        if (owner == BetterTradersStyle)
        {
            return Extras.BetterTradersLook?.Value ?? true;
        }
        return owner == TreasureMapsStyle && (Extras.TreasureMapsLook?.Value ?? true);
    }

    /// <summary>Registers the mod's styled set and patches its style's hook points.</summary>
    private static void Hook(Harmony harmony, string typeName)
    {
        Type style = AccessTools.TypeByName(typeName);
        if (style == null)
        {
            Log.Warn(typeName + " not found: its windows keep their own Elrivia look");
            return;
        }

        // The static field is registered only if it is a HashSet of UnityEngine.Object. Otherwise
        // it is skipped without a warning, and the hooks are still patched.
        if (AccessTools.Field(style, StyledSet)?.GetValue(null) is HashSet<UnityEngine.Object> set)
        {
            styledSets.Add(set);
        }

        // Both plugins' style types share these five hook points. Each missing one is skipped on
        // its own.
        Postfix(harmony, style, "Skin", nameof(AfterSkin));
        Postfix(harmony, style, "StylePanel", nameof(AfterStylePanel));
        Postfix(harmony, style, "StyleButton", nameof(AfterStyleButton));
        Postfix(harmony, style, "SkinRow", nameof(AfterSkinRow));
        Postfix(harmony, style, "SkinTooltip", nameof(AfterSkinTooltip));
    }

    private static void Postfix(Harmony harmony, Type type, string method, string postfix)
    {
        // When the type is null, the warning built below has an empty type name and shows only the
        // method.
        MethodInfo original = type == null ? null : AccessTools.Method(type, method);
        if (original == null)
        {
            Log.Warn(type?.FullName + "." + method + " not found: that part keeps its own look");
            return;
        }
        harmony.Patch(original, postfix: new HarmonyMethod(typeof(ModSkins), postfix));
    }

    /// <summary>The gap beside Hildir's panels, widened by the frame's spread.</summary>
    private static float PanelGap()
    {
        // Declined means the pre-frame gap.
        return (Extras.TreasureMapsLook?.Value ?? true) ? TreasureMapsGap + Art.FrameSpread : TreasureMapsGap;
    }

    /// <summary>Replaces the hardcoded `8f` in <c>PositionNextToStore</c> with <see cref="PanelGap"/>.</summary>
    private static IEnumerable<CodeInstruction> WidenGap(IEnumerable<CodeInstruction> code)
    {
        // The patched method calls PanelGap on every run, so toggling the setting changes the next
        // placement without repatching.
        MethodInfo gap = AccessTools.Method(typeof(ModSkins), nameof(PanelGap));
        foreach (CodeInstruction instruction in code)
        {
            // Every ldc.r4 loading exactly 8 is replaced, not just the first. Other float literals
            // pass through unchanged.
            if (instruction.opcode == OpCodes.Ldc_R4 &&
                instruction.operand is float offset &&
                offset == TreasureMapsGap)
            {
                // The labels move to the call, or any branch into the constant would be lost.
                var widened = new CodeInstruction(OpCodes.Call, gap);
                widened.labels.AddRange(instruction.labels);
                // Exception-block markers move as well, so try or catch boundaries that start at
                // this instruction stay in place.
                widened.blocks.AddRange(instruction.blocks);
                yield return widened;
            }
            else
            {
                yield return instruction;
            }
        }
    }

    /// <summary>Moves the sell panel away from the other panel by the frame's spread.</summary>
    private static void AfterPlacedBeside(RectTransform __0, RectTransform __1)
    {
        // Harmony binds __0 to the panel being placed and __1 to the panel it sits beside. Nothing
        // moves when the look is declined or the spread is zero.
        if (!(Extras.BetterTradersLook?.Value ?? true) || __0 == null || __1 == null ||
            Art.FrameSpread <= 0f)
        {
            return;
        }
        // A panel at or to the right of the other one is pushed right, otherwise left. Scaling by
        // lossyScale turns UI units into world units: a spread of 6 at scale 0.5 moves it 3 world
        // units.
        float side = __0.position.x >= __1.position.x ? 1f : -1f;
        __0.position += new Vector3(side * Art.FrameSpread * __1.lossyScale.x, 0f, 0f);
    }

    private static void AfterStylePanel(Image __0, bool __1, MethodBase __originalMethod)
    {
        // A false flag means the other plugin is not styling this panel, so the check is made
        // before Guard and On are even consulted.
        if (!__1)
        {
            return;
        }
        Guard(__originalMethod, () =>
                                {
                                    (Image face, Image fill) = Card(__0 == null ? null : __0.transform);
                                    Art.Window(face, fill);
                                });
    }

    private static void AfterStyleButton(Button __0, Image __1, MethodBase __originalMethod)
    {
        Guard(__originalMethod, () =>
                                {
                                    (Image face, Image fill) = Card(__1 == null ? null : __1.transform);
                                    Art.Button(face, fill);
                                    // Runs after Art.Button, so the button shows its new tint at
                                    // once instead of on its next state change.
                                    Instant(__0);
                                });
    }

    private static void AfterSkinRow(GameObject __0, MethodBase __originalMethod)
    {
        Guard(__originalMethod, () =>
                                {
                                    (Image face, Image fill) = Card(__0 == null ? null : __0.transform);
                                    Art.Button(face, fill);
                                    // Plates buttons inside the row that have no card of their
                                    // own.
                                    DressLooseButtons(__0);
                                    LegacyText.Convert(__0);
                                });
    }

    private static void AfterPlainPart(GameObject __0, MethodBase __originalMethod)
    {
        Guard(__originalMethod, () => LegacyText.Convert(__0));
    }

    private static void AfterSkinTooltip(GameObject __0, MethodBase __originalMethod)
    {
        Guard(__originalMethod, () =>
                                {
                                    if (__0 == null)
                                    {
                                        return;
                                    }
                                    // Inactive children are searched too. Only the first child
                                    // named as the card is dressed.
                                    foreach (Transform rect in __0.GetComponentsInChildren<Transform>(true))
                                    {
                                        if (rect.name == CardName)
                                        {
                                            (Image face, Image fill) = Pair(rect);
                                            Art.Card(face, fill);
                                            break;
                                        }
                                    }
                                    LegacyText.Convert(__0);
                                });
    }

    private static void AfterSkin(GameObject __0, MethodBase __originalMethod)
    {
        Guard(__originalMethod, () =>
                                {
                                    if (__0 == null)
                                    {
                                        return;
                                    }
                                    DressLooseButtons(__0);

                                    // In the glass look, captions keep the other plugin's colours.
                                    if (Art.Wood)
                                    {
                                        foreach (Button button in __0.GetComponentsInChildren<Button>(true))
                                        {
                                            LightCaption(button);
                                        }
                                    }
                                    LegacyText.Convert(__0);
                                });
    }

    private static void AfterSkinButton(Button __0, MethodBase __originalMethod)
    {
        Guard(__originalMethod, () =>
                                {
                                    if (__0 == null)
                                    {
                                        return;
                                    }
                                    (Image face, Image fill) = Card(__0.transform);
                                    Art.Button(face, fill);
                                    Instant(__0);
                                    LightCaption(__0);
                                });
    }

    /// <summary>
    /// Plates the buttons that have no carved card and are not plated yet, and makes all of them snap.
    /// </summary>
    private static void DressLooseButtons(GameObject root)
    {
        if (root == null)
        {
            return;
        }
        foreach (Button button in root.GetComponentsInChildren<Button>(true))
        {
            var face = button.targetGraphic as Image;
            // A button is plated only in the wood look, only when its target graphic is an Image
            // that is not yet plated, and only when it has no card child. Every button is made to
            // snap whether or not it is plated.
            if (Art.Wood && face != null && !Art.Wears(face) &&
                button.transform.Find(CardName) == null)
            {
                Plate(button, face);
            }
            Instant(button);
        }
    }

    /// <summary>
    /// Gives a button the plated face, a tint transition and captions in the theme's colours.
    /// </summary>
    private static void Plate(Button button, Image face)
    {
        Art.Face(face);
        // A tint transition multiplies the face by these colours, so a hover value of 1.15
        // brightens it and a pressed value of 0.85 darkens it.
        button.transition = Selectable.Transition.ColorTint;
        ColorBlock colors = button.colors;
        colors.normalColor = Color.white;
        colors.selectedColor = Color.white;
        colors.highlightedColor = new Color(HoverLift, HoverLift, HoverLift);
        colors.pressedColor = new Color(PressShade, PressShade, PressShade);
        colors.disabledColor = Art.Faded;
        button.colors = colors;

        // The mod's own caption colour tweener would keep repainting the caption, so it is
        // disabled and the captions take the theme's colours instead.
        foreach (Behaviour state in button.GetComponentsInChildren<Behaviour>(true))
        {
            // Matched by type name because the component's type belongs to the other plugin. It is
            // disabled rather than destroyed.
            if (state.GetType().Name == StateColourComponent)
            {
                state.enabled = false;
            }
        }

        ThemeData theme = Plugin.Instance.ThemeData;
        // The ink is chosen once, from interactable at plating time. A later change to
        // interactable does not recolour the captions.
        Color ink = Theme.C(button.interactable ? theme.text : theme.mute);
        foreach (Text caption in button.GetComponentsInChildren<Text>(true))
        {
            caption.color = ink;
        }
        foreach (TMP_Text caption in button.GetComponentsInChildren<TMP_Text>(true))
        {
            caption.color = ink;
        }
    }

    private static void Instant(Button button)
    {
        if (button == null)
        {
            return;
        }
        ColorBlock colors = button.colors;
        // With zero fade, state changes apply instantly from now on.
        colors.fadeDuration = 0f;
        button.colors = colors;
        Color tint = button.interactable ? colors.normalColor : colors.disabledColor;
        if (button.targetGraphic != null)
        {
            // Sets the current tint at once, in the same way Selectable combines state colour and
            // multiplier, ignoring time scale so a paused game still updates.
            button.targetGraphic.CrossFadeColor(tint * colors.colorMultiplier, 0f, true, true);
        }
    }

    /// <summary>
    /// Gives the dark captions of a plated button the theme's text colour.
    /// </summary>
    private static void LightCaption(Button button)
    {
        if (!Art.Wood || button == null || !Art.Wears(button.targetGraphic as Image))
        {
            return;
        }
        Color ivory = Theme.C(Plugin.Instance.ThemeData.text);
        foreach (TMP_Text caption in button.GetComponentsInChildren<TMP_Text>(true))
        {
            // Only dark captions are changed. A caption of (0.2, 0.1, 0.05) has value 0.2, which
            // is below 0.3, so it becomes ivory. One of (0.9, 0.8, 0.6) has value 0.9 and is kept.
            if (Dark(caption.color))
            {
                caption.color = ivory;
            }
        }
        foreach (Text caption in button.GetComponentsInChildren<Text>(true))
        {
            if (Dark(caption.color))
            {
                caption.color = ivory;
            }
        }
    }

    private static bool Dark(Color colour)
    {
        // Brightness alone decides.
        Color.RGBToHSV(colour, out _, out _, out float value);
        // HSV value is the largest of the three channels, so a saturated red of (0.8, 0, 0) counts
        // as light.
        return value < DarkCaption;
    }

    /// <summary>The carved card under <paramref name="owner"/>, its face and its inner fill.</summary>
    private static (Image face, Image fill) Card(Transform owner)
    {
        // Find looks only at direct children with this name, not deeper descendants.
        Transform card = owner == null ? null : owner.Find(CardName);
        return card == null ? (null, null) : Pair(card);
    }

    private static (Image face, Image fill) Pair(Transform card)
    {
        // The fill is optional and comes back null when the card has no child of that name.
        return (card.GetComponent<Image>(), card.Find(FillName)?.GetComponent<Image>());
    }

    private static void Guard(MethodBase original, Action skin)
    {
        // A layout change in the other mod must lose the restyling, not its panel.
        if (!On(original))
        {
            return;
        }
        try
        {
            // On is checked before anything runs, so a declined look leaves the other plugin's
            // panel exactly as it built it.
            skin();
        }
        catch (Exception exc)
        {
            // A failing skin leaves that part half dressed, but the other plugin's method has
            // already finished, and its panel still works.
            if (warned)
            {
                return;
            }
            warned = true;
            Log.Warn("restyling BetterTraders / TreasureMaps failed: " + exc.Message);
        }
    }
}
