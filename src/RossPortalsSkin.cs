using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UITransform = UnityEngine.Transform;

namespace PriteVel
{
    /// <summary>
    /// Gives the RossPortals portal window Elrivia's look when that mod is loaded.  The window is
    /// dressed when it opens, and its list rows again on every rebuild.  Everything changed on the
    /// window is written down first, so a theme change or switching the look off hands the window
    /// back as RossPortals drew it.
    /// </summary>
    internal static class RossPortalsSkin
    {
        internal const string Guid = "com.rossdwest.rossportals";
        const string PanelType = "RossPortals.Game.UI.PortalConfigPanel";
        const string FrameName = "elrivia-panel";
        const string ConfirmCaption = "OK";

        const int WindowRadius = 14;
        const int FieldRadius = 8;
        const int ButtonRadius = 8;
        const int RowRadius = 6;
        const int ToggleRadius = 4;
        const int WellRadius = 10;
        const int BarRadius = 3;

        const float WellShade = 0.28f;
        const float BarShade = 0.08f;
        const float VividSaturation = 0.3f;
        const float BrightText = 0.85f;
        const float FolderAlpha = 0.06f;
        const float HoverLift = 0.12f;
        const float PressLift = 0.22f;
        const float WoodFolderShade = 0.8f;
        const float WoodHover = 1.15f;
        const float WoodPressed = 0.85f;
        const float WoodSelectedBlend = 0.55f;

        static FieldInfo _panel, _content, _sortLabels;
        static bool _ready, _warned;

        internal static void Setup(Harmony harmony)
        {
            // Setup acts once per load, and only with RossPortals loaded: Release clears _ready, so
            // a reload patches the panel again. _ready is set before the type lookup, so a missing
            // panel type is not looked up again in that load and its warning shows once.
            if (_ready || !Chainloader.PluginInfos.ContainsKey(Guid))
            {
                return;
            }

            _ready = true;

            var type = AccessTools.TypeByName(PanelType);

            if (type == null)
            {
                Log.Warn("RossPortals has changed: its portal window keeps its own look");
                return;
            }

            _panel = AccessTools.Field(type, "_panel");
            _content = AccessTools.Field(type, "_content");
            _sortLabels = AccessTools.Field(type, "_sortLabels");

            // "AfterOpen" and "AfterRebuild" are looked up by name on this class, so these strings
            // must keep matching those methods' names.
            Postfix(harmony, type, "Open", "AfterOpen");
            Postfix(harmony, type, "Rebuild", "AfterRebuild");
            Postfix(harmony, type, "RowColors", nameof(AfterRowColors));
            Postfix(harmony, type, "RowTextColor", nameof(AfterRowTextColor));
        }

        /// <summary>
        /// Hands every window back the way RossPortals drew it.  Runs when the Elrivia theme is
        /// switched, before a new palette is handed around, so nothing reads a dead palette's colours.
        /// </summary>
        internal static void Release()
        {
            // Undo, then a fresh ledger, so entries already played back are not played back again
            // on the next Release.
            _ledger.Undo();
            _ledger = new Ledger();
            // Teardown calls this too and then unpatches, so the next load's Setup patches again.
            _ready = false;
        }

        /// <summary>
        /// While the option is not bound, the look counts as on.
        /// </summary>
        static bool On => Extras.RossPortalsLook == null || Extras.RossPortalsLook.Value;

        static ThemeData T => Plugin.Instance.ThemeData;

        static void Postfix(Harmony harmony, Type type, string method, string postfix)
        {
            var target = AccessTools.Method(type, method);

            if (target == null)
            {
                Log.Warn("RossPortals " + method + " not found: that part keeps its own look");
                return;
            }

            harmony.Patch(target, postfix: new HarmonyMethod(typeof(RossPortalsSkin), postfix));
        }

        static void AfterOpen(object __instance)
        {
            Guard(() =>
            {
                Dress(__instance);
                Rows(__instance);
            });
        }

        static void AfterRebuild(object __instance)
        {
            Guard(() => Rows(__instance));
        }

        /// <summary>
        /// A row's colours recast in the palette: a saturated face marks a chosen row, a visible
        /// pale one a folder, anything else a plain row.
        /// </summary>
        static void AfterRowColors(ref ColorBlock __result)
        {
            // Without a plugin instance there is no palette to read, so RossPortals' colours pass
            // through.
            if (!On || Plugin.Instance == null)
            {
                return;
            }

            var block = __result;
            var face = block.normalColor;
            var chosen = Vivid(face);
            // The face decides the row kind. Saturation above 0.3 means a chosen row. Otherwise
            // alpha above 0.06 means a folder, so a face at alpha 0.05 is a plain row.
            var faceIsWash = !chosen && face.a > FolderAlpha;

            if (Art.Wood)
            {
                var grain = Theme.C(T.accent);
                var resting = chosen ? Color.Lerp(Color.white, grain, WoodSelectedBlend)
                    : faceIsWash ? Shade(Color.white, WoodFolderShade)
                    : Color.white;
                block.normalColor = resting;
                block.selectedColor = resting;
                // Shade scales only red, green and blue (hover by 1.15, press by 0.85), so the
                // alpha stays the resting colour's.
                block.highlightedColor = Shade(resting, WoodHover);
                block.pressedColor = Shade(resting, WoodPressed);
            }
            else
            {
                var resting = Theme.C(chosen ? T.accentSoft : faceIsWash ? T.raised2 : T.raised);
                var toward = Theme.C(T.text);
                block.normalColor = resting;
                block.selectedColor = resting;
                // Lift moves 12% of the way toward the text colour. For example, a 0.2 grey toward
                // 1.0 text gives 0.2 + 0.8 × 0.12 = 0.296.
                block.highlightedColor = Lift(resting, toward, HoverLift);
                block.pressedColor = Lift(resting, toward, PressLift);
            }

            __result = block;
        }

        /// <summary>A row's label colour, read through the same grading as the window's own labels.</summary>
        static void AfterRowTextColor(ref Color __result)
        {
            if (!On || Plugin.Instance == null)
            {
                return;
            }

            __result = TextFor(__result);
        }

        static void Dress(object instance)
        {
            // Release runs first so a second open records RossPortals' own values, not the themed
            // ones left by the last open; otherwise undoing would bring back the old palette
            // instead of RossPortals' look.
            Release();

            if (!On || instance == null)
            {
                return;
            }

            var panel = _panel?.GetValue(instance) as GameObject;

            if (panel == null)
            {
                return;
            }

            var t = T;

            // The list's own rows are styled in Rows, so the window's controls below leave them out.
            var list = _content?.GetValue(instance) as UITransform;

            // The panel's own backdrop disappears, a Elrivia window takes its place.
            foreach (var background in panel.GetComponents<Image>())
            {
                Keep(background, () =>
                {
                    // The backdrop is hidden, not removed, and recorded by Keep so Release brings
                    // it back.
                    background.sprite = null;
                    background.type = Image.Type.Simple;
                    background.color = Color.clear;
                });
            }

            var (frame, fill) = Kit.Box(panel.transform, FrameName, Theme.C(t.glass), Theme.C(t.line2), WindowRadius);

            _ledger.Own(frame);
            Kit.Fill(frame.rectTransform);
            // As first sibling the frame draws behind every other child of the panel.
            frame.rectTransform.SetAsFirstSibling();
            Art.Window(frame, fill);

            Knots.Corners(frame, fill, WindowRadius, Theme.C(t.accent));

            foreach (var input in panel.GetComponentsInChildren<InputField>(true))
            {
                Field(input, t);
            }

            foreach (var toggle in panel.GetComponentsInChildren<Toggle>(true))
            {
                Check(toggle, t);
            }

            foreach (var scroll in panel.GetComponentsInChildren<ScrollRect>(true))
            {
                Well(scroll, t);
            }

            foreach (var button in panel.GetComponentsInChildren<Button>(true))
            {
                // Buttons inside the list are rows, and Rows styles those.
                if (list == null || !button.transform.IsChildOf(list))
                {
                    Face(button, t);
                }
            }

            foreach (var label in panel.GetComponentsInChildren<Text>(true))
            {
                // The list's rows and sort labels are styled the way the rows are.
                if (list != null && label.transform.IsChildOf(list)) { continue; }

                // Button and field captions were already recoloured by Face and Field. Recording
                // them a second time would make their undo start from the themed colour.
                if (label.GetComponentInParent<Button>() == null && label.GetComponentInParent<InputField>() == null)
                {
                    Recolour(label, TextFor(label.color));
                }
            }

            LegacyText.Convert(panel);
        }

        static void Field(InputField field, ThemeData t)
        {
            // Falls back to the field's own Image when its target graphic is not one; Keep skips a
            // missing image.
            var image = field.targetGraphic as Image ?? field.GetComponent<Image>();

            Keep(image, () =>
            {
                image.sprite = Kit.Rounded(FieldRadius);
                image.type = Image.Type.Sliced;
                image.color = Theme.C(t.raised);
            });

            if (field.textComponent != null)
            {
                Recolour(field.textComponent, Theme.C(t.text));
            }

            if (field.placeholder != null)
            {
                Recolour(field.placeholder, Theme.C(t.mute));
            }
        }

        static void Check(Toggle toggle, ThemeData t)
        {
            var box = toggle.targetGraphic as Image;

            Keep(box, () =>
            {
                box.sprite = Kit.Rounded(ToggleRadius);
                box.type = Image.Type.Sliced;
                box.color = Theme.C(t.raised2);
            });

            if (toggle.graphic != null)
            {
                Recolour(toggle.graphic, Theme.C(t.accent));
            }
        }

        static void Well(ScrollRect scroll, ThemeData t)
        {
            var well = scroll.GetComponent<Image>();

            Keep(well, () =>
            {
                well.sprite = Kit.Rounded(WellRadius);
                well.type = Image.Type.Sliced;
                well.color = new Color(0f, 0f, 0f, WellShade);
            });

            var bar = scroll.verticalScrollbar;

            if (bar == null)
            {
                return;
            }

            var track = bar.GetComponent<Image>();

            Keep(track, () =>
            {
                track.sprite = Kit.Rounded(BarRadius);
                track.type = Image.Type.Sliced;
                track.color = new Color(1f, 1f, 1f, BarShade);
            });

            var handle = bar.targetGraphic as Image;

            Keep(handle, () =>
            {
                handle.sprite = Kit.Rounded(BarRadius);
                handle.type = Image.Type.Sliced;
                handle.color = Theme.C(t.mute);
            });
        }

        static void Face(Button button, ThemeData t)
        {
            var graphic = button.targetGraphic as Image;
            var caption = button.GetComponentInChildren<Text>(true);
            // The confirm button is recognised only by a caption reading exactly "OK"; any other
            // caption gets the plain button look.
            var confirm = caption != null && caption.text == ConfirmCaption;

            Keep(graphic, () =>
            {
                if (Art.Wood)
                {
                    if (confirm)
                    {
                        Art.SmallPrimary(graphic);
                    }
                    else
                    {
                        Art.SmallFace(graphic);
                    }
                }
                else
                {
                    graphic.sprite = Kit.Rounded(ButtonRadius);
                    graphic.type = Image.Type.Sliced;
                    graphic.color = Theme.C(confirm ? t.accent : t.raised);
                }
            });

            if (caption != null)
            {
                // On the flat accent face the caption goes dark. The wood art keeps the ordinary
                // text colour.
                Recolour(caption, confirm && !Art.Wood ? DarkCaption : Theme.C(t.text));
            }
        }

        /// <summary>
        /// The list's rows are rebuilt from scratch every time the filter or the sort changes,
        /// and RossPortals draws them anew with their own look, so they are restyled as they appear.
        /// </summary>
        static void Rows(object instance)
        {
            if (!On || instance == null)
            {
                return;
            }

            var content = _content?.GetValue(instance) as UITransform;

            if (content != null)
            {
                foreach (UITransform row in content)
                {
                    // Row images are set directly, not through Keep, because RossPortals rebuilds
                    // the rows on every filter or sort change.
                    var image = row.GetComponent<Image>();
                    if (image != null)
                    {
                        if (Art.Wood)
                        {
                            Art.SmallFace(image);
                        }
                        else
                        {
                            image.sprite = Kit.Rounded(RowRadius);
                            image.type = Image.Type.Sliced;
                            // White leaves the row's tint to its colour block, recast in
                            // AfterRowColors, because a colour tint multiplies the image colour.
                            image.color = Color.white;
                        }

                        // Only RossPortals' own grey is taken - any other colour is left as it is.
                        foreach (var label in row.GetComponentsInChildren<Text>(true))
                        {
                            // Near ignores alpha and needs an all-but-exact match, so a grey off
                            // by more than float rounding keeps RossPortals' colour.
                            if (Near(label.color, RossDistance))
                            {
                                label.color = Theme.C(T.mute);
                            }
                        }

                        LegacyText.Convert(row.gameObject);
                    }
                }
            }

            var labels = _sortLabels?.GetValue(instance) as IDictionary;

            if (labels != null)
            {
                foreach (var cell in labels.Values)
                {
                    if (cell is Text label)
                    {
                        // A saturated sort label takes the accent, and any other takes the dim
                        // colour.
                        label.color = Theme.C(Vivid(label.color) ? T.accent : T.dim);
                    }
                }
            }
        }

        /// <summary>
        /// A saturated colour becomes the accent; a grey reads as text when bright, dim otherwise.
        /// </summary>
        static Color TextFor(Color rossColour)
        {
            if (Vivid(rossColour))
            {
                return Theme.C(T.accent);
            }

            // Only brightness counts for a grey. For example, 0.9 grey has value 0.9 > 0.85 and
            // reads as text, while RossDistance has value 0.65 and reads dim.
            Color.RGBToHSV(rossColour, out _, out _, out var v);
            return Theme.C(v > BrightText ? T.text : T.dim);
        }

        static bool Vivid(Color colour)
        {
            // For example, RossDistance has saturation (0.65 − 0.62) / 0.65 ≈ 0.05, so it is not
            // vivid.
            Color.RGBToHSV(colour, out _, out var s, out _);
            return s > VividSaturation;
        }

        static bool Near(Color a, Color b)
        {
            return Mathf.Approximately(a.r, b.r) && Mathf.Approximately(a.g, b.g) && Mathf.Approximately(a.b, b.b);
        }

        static Color Shade(Color c, float k)
        {
            return new Color(c.r * k, c.g * k, c.b * k, c.a);
        }

        /// <summary>A control's own colour pulled toward a light, keeping the control's alpha.</summary>
        static Color Lift(Color face, Color toward, float k)
        {
            var c = Color.Lerp(face, toward, k);
            c.a = face.a;
            return c;
        }

        /// <summary>
        /// Writes down an image's sprite, colour, type and pixel multiplier before the change, and
        /// puts them back when the palette or the switch moves on.  An image no longer there is left alone.
        /// </summary>
        static void Keep(Image image, Action change)
        {
            if (image == null)
            {
                return;
            }

            // Values are read before change runs, so undo returns what was there before this
            // change. Undo skips an image destroyed meanwhile, since a destroyed Unity object
            // compares equal to null.
            var sprite = image.sprite;
            var colour = image.color;
            var kind = image.type;
            var multiplier = image.pixelsPerUnitMultiplier;

            _ledger.Do(change, () =>
            {
                if (image != null)
                {
                    image.sprite = sprite;
                    image.color = colour;
                    image.type = kind;
                    image.pixelsPerUnitMultiplier = multiplier;
                }
            });
        }

        /// <summary>Draws a caption its own way, and gives it back as RossPortals had it.</summary>
        static void Recolour(Graphic graphic, Color colour)
        {
            // The caller must pass a graphic that exists. Its colour is read here, before the
            // change.
            var was = graphic.color;

            _ledger.Do(() => graphic.color = colour, () =>
            {
                if (graphic != null)
                {
                    graphic.color = was;
                }
            });
        }

        /// <summary>Runs the restyling where a failure costs that mod its look, not this mod's.</summary>
        static void Guard(System.Action skin)
        {
            try
            {
                skin();
            }
            catch (System.Exception ex)
            {
                // Only the first failure is logged, and later ones pass silently. No exception
                // leaves Guard, so the patched RossPortals method still finishes.
                if (_warned)
                {
                    return;
                }

                _warned = true;

                Log.Warn("restyling the RossPortals window failed: " + ex.Message);
            }
        }

        static readonly Color DarkCaption = new Color(0.02f, 0.08f, 0.05f);

        /// <summary>The grey RossPortals gives a row's secondary line.</summary>
        static readonly Color RossDistance = new Color(0.65f, 0.65f, 0.62f);

        static Ledger _ledger = new Ledger();
    }
}
