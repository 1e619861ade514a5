using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PriteVel;

// Two shapes for the bar cluster:
//
//   Stacked: the legacy layout, with whatever gap was set above them.
//   Row:     in line above the strip: health first, then the other bars.
internal static class VitalBars
{
    /// <summary>
    /// A bar's position and width before it was first moved, which Restore puts back.
    /// </summary>
    private sealed class Original
    {
        internal float X;
        internal float Y;
        internal float Width;
    }

    private const float RowLeft = -332f;

    private const float RowRight = 866f;

    private const float RowBottom = 92f;

    private const float BarGap = 8f;

    private const float StackedHotbarGap = 10f;

    private const float ElriviaPowerX = 499f;

    private const float ElriviaPowerTop = 24f;

    private const float PowerSize = 64f;

    private const float SidebarsTop = 110f;

    private const float SidebarsHeight = 58f;

    private const float PowerGap = 8f;

    private const float RowCardLift = 32f;

    private static readonly Dictionary<HudView.Bar, Original> originals = new Dictionary<HudView.Bar, Original>();

    // Each bar's height before MatchHeights grew it to the health bar's, so the setting can be
    // switched off again.
    private static readonly Dictionary<HudView.Bar, float> heights = new Dictionary<HudView.Bar, float>();

    private static RectTransform movedPower;

    private static Vector2 powerWas;

    // Row movement is applied against the card's foot, never stacked on top of its previous offset.
    private static RectTransform liftedCard;

    private static float cardBottom;

    private static bool listening;

    private static readonly List<HudView.Bar> shown = new List<HudView.Bar>();

    // How far the housing of the bars in the row reaches, so the card can clear it.
    private static float rowClearance;

    private static bool InRow => Extras.BarsLayout.Value == Extras.BarsPlace.Row;

    // Sets the card's position from its measured foot every pass rather than adding to the previous
    // value, so the lift never compounds.
    internal static void LiftCard(RectTransform card)
    {
        if (card == null)
        {
            return;
        }
        // A different card means the HUD was rebuilt, so its foot is measured again.
        if (card != liftedCard)
        {
            liftedCard = card;
            cardBottom = card.anchoredPosition.y;
        }

        // Row with spacing 10 and clearance 20 puts the card 32 + 10 + 20 = 62 above its foot;
        // stacked puts it back on its foot.
        float lift = InRow ? RowCardLift + Mathf.Max(0f, Extras.BarsSpacing.Value) + rowClearance : 0f;
        SetY(card, cardBottom + lift);
    }

    private static bool Showing(HudView.Bar bar)
    {
        return bar?.Root != null && bar.Root.gameObject.activeSelf;
    }

    // Hooks the layout settings once, so switching them puts the bars back.
    private static void Listen()
    {
        // The handlers are added once only; adding them again would run each change twice.
        if (listening)
        {
            return;
        }
        listening = true;

        // The next AfterLayout applies the newly chosen layout to the restored bars.
        Extras.BarsLayout.SettingChanged += (s, e) => Restore();
        Extras.BarsMatchHealth.SettingChanged += (s, e) =>
        {
            // Turning the setting on needs nothing here; the next AfterLayout grows the bars.
            if (!Extras.BarsMatchHealth.Value)
            {
                RestoreHeights();
            }
        };
    }

    internal static void AfterLayout(HudView hud)
    {
        Listen();
        MatchHeights(hud);

        float spacing = Extras.BarsSpacing.Value;
        if (InRow)
        {
            MovePower(hud);
        }
        else
        {
            RestorePower();
        }

        // When stacked, the housing below the bars adds to the gap, less what the hotbar already leaves.
        float hotbar = hud.HealthBar?.Root != null ? hud.HealthBar.Root.sizeDelta.y : 0f;
        // Housing and rack less the 10 the hotbar already leaves, never negative: 14 of housing
        // adds 4 to the gap.
        float housing = InRow ? 0f : Mathf.Max(0f, Art.HousingBelow(hotbar) + Art.RackReach - StackedHotbarGap);
        spacing += housing;
        // Stacked with no gap means nothing to move, so earlier moves are undone.
        if (!InRow && Mathf.Approximately(spacing, 0f))
        {
            if (originals.Count > 0)
            {
                Restore();
            }

            return;
        }

        try
        {
            shown.Clear();
            shown.Add(hud.HealthBar);
            shown.AddRange(hud.OtherBars);
            // Hidden bars are dropped so the row is shared only among the visible ones.
            shown.RemoveAll(bar => !Showing(bar));
            if (shown.Count == 0)
            {
                return;
            }

            if (!InRow)
            {
                // Stacked just lifts each bar off the strip by the chosen amount.
                foreach (HudView.Bar bar in shown)
                {
                    Raise(bar, spacing);
                }

                return;
            }

            // The first visible bar's height sizes the housing for every bar in the row.
            float height = shown[0].Root.sizeDelta.y;
            float left = Art.HousingLeft(height);
            float right = Art.HousingRight(height);

            // The bars share the row evenly, each separated by the gap plus the housing on either side.
            float gap = BarGap + left + right;
            float start = RowLeft + left;
            // Three bars with no housing: width = (866 + 332 - 2 × 8) / 3 = 394, placed at -332,
            // 70 and 472, the last ending at 866.
            float width = (RowRight - right - start - gap * (shown.Count - 1)) / shown.Count;

            // How far the housing reaches below the bars; they are lifted by that much.
            float housed = Art.HousingBelow(height) + Art.RackReach;
            rowClearance = housed;

            for (int i = 0; i < shown.Count; i++)
            {
                PlaceInRow(shown[i], start + (i * (width + gap)), width, spacing + housed);
            }
        }
        catch (Exception x)
        {
            Log.Warn("could not move the bars: " + x.GetBaseException().Message);
            Restore();
            Extras.BarsLayout.Value = Extras.BarsPlace.Stacked;
            Extras.BarsSpacing.Value = 0f;
        }
    }

    // Grows every other active bar to the health bar's height, remembering the height it had.
    private static void MatchHeights(HudView hud)
    {
        if (!Extras.BarsMatchHealth.Value || hud.HealthBar?.Root == null)
        {
            return;
        }

        float height = hud.HealthBar.Root.sizeDelta.y;
        foreach (HudView.Bar bar in hud.OtherBars)
        {
            // Bars already at the health bar's height are neither changed nor recorded.
            if (bar?.Root == null || Mathf.Approximately(bar.Root.sizeDelta.y, height))
            {
                continue;
            }

            // The first height recorded is kept, so a later pass never saves the grown height as
            // the original.
            if (!heights.ContainsKey(bar))
            {
                heights[bar] = bar.Height;
            }

            bar.SetHeight(height);
        }
    }

    private static void RestoreHeights()
    {
        foreach (KeyValuePair<HudView.Bar, float> entry in heights.Where(entry => entry.Key?.Root != null))
        {
            entry.Key.SetHeight(entry.Value);
        }

        heights.Clear();
    }

    private static void Remember(HudView.Bar bar)
    {
        // Only the first sighting is recorded, so every move is measured from the untouched layout
        // and repeated passes never add up.
        if (!originals.ContainsKey(bar))
        {
            originals[bar] = new Original { X = bar.Root.anchoredPosition.x, Y = bar.Root.anchoredPosition.y, Width = bar.Root.sizeDelta.x };
        }
    }

    private static void SetY(RectTransform root, float y)
    {
        if (!Mathf.Approximately(root.anchoredPosition.y, y))
        {
            root.anchoredPosition = new Vector2(root.anchoredPosition.x, y);
        }
    }

    private static void Raise(HudView.Bar bar, float spacing)
    {
        Remember(bar);
        SetY(bar.Root, originals[bar].Y + spacing);
    }

    private static void PlaceInRow(HudView.Bar bar, float x, float width, float spacing)
    {
        Remember(bar);
        bar.Width(x, width);
        // Height 20 and spacing 30 gives y = -(92 - 20 - 30) = -42.
        SetY(bar.Root, -(RowBottom - bar.Root.sizeDelta.y - spacing));
    }

    private static void MovePower(HudView hud)
    {
        RectTransform power = hud.PowerPanel;
        if (power == null)
        {
            return;
        }

        // A new panel: the old one goes back first, then this one's starting place is recorded.
        if (power != movedPower)
        {
            RestorePower();
            movedPower = power;
            powerWas = power.anchoredPosition;
        }

        float height = 107f;
        // Measured from the recorded start rather than the current place, always (+375, -83), so
        // repeated passes do not drift.
        Vector2 target = powerWas + new Vector2(375f, ElriviaPowerTop - height);
        if (power.anchoredPosition != target)
        {
            power.anchoredPosition = target;
        }
    }

    private static void RestorePower()
    {
        if (movedPower != null)
        {
            movedPower.anchoredPosition = powerWas;
        }

        movedPower = null;
    }

    // The HUD has been rebuilt, so the saved bars and panels point at nothing.
    internal static void Forget()
    {
        // The old objects are gone, so the records are dropped without being restored.
        originals.Clear();
        heights.Clear();
        movedPower = null;
        liftedCard = null;
    }

    private static void Restore()
    {
        RestorePower();

        foreach (KeyValuePair<HudView.Bar, Original> entry in originals)
        {
            if (entry.Key?.Root == null)
            {
                continue;
            }

            // Width also puts back the x position; y is set directly.
            entry.Key.Width(entry.Value.X, entry.Value.Width);
            entry.Key.Root.anchoredPosition = new Vector2(entry.Key.Root.anchoredPosition.x, entry.Value.Y);
        }

        originals.Clear();
    }
}
