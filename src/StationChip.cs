using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// Adds a chip for the crafting station a recipe needs to the recipe card's requirement strip.
    /// The chip is a copy of one of the strip's own chips, found by the names those chips carry
    /// ("I" icon, "N" name, "H" amount, "Icon-check" tick): it shows the station's icon and name,
    /// the level the recipe asks against the level of the station the player stands at, and the
    /// tick when that level is enough.  It is rebuilt only when what it says has changed.
    /// </summary>
    internal static class StationChip
    {
        const string ChipName = "Req";
        const string StationChipName = "Elrivia_Station";
        const string IconName = "I";
        const string TitleName = "N";
        const string AmountName = "H";
        const string CheckName = "Icon-check";

        /// <summary>With this many requirement chips already in the strip no station chip is added.</summary>
        const int MostChips = 4;
        const int Columns = 2;
        const float ChipWidth = 175f;
        const float ChipHeight = 45f;
        const float ColumnStep = 183f;
        const float RowStep = 51f;

        /// <summary>The strip's height with one row of chips.</summary>
        const float OneRowHeight = 45f;

        /// <summary>The strip's height with two rows of chips.</summary>
        const float TwoRowHeight = 96f;

        /// <summary>Where the label under the strip goes once the strip has grown to two rows.</summary>
        const float LabelX = 14f;
        const float LabelBase = 100f;
        const float LabelGap = 6f;

        const int CraftQuality = 1;

        /// <summary>The copied chip is shown at full alpha, whatever the chip it copies was dimmed to.</summary>
        const float Opaque = 1f;

        /// <summary>
        /// Shows the station chip for the card's recipe, or removes it when the option is off, the
        /// recipe needs no station, or the strip has no room for it.
        /// </summary>
        internal static void Show(DetailCard card, RectTransform list, TMP_Text label)
        {
            if (list == null)
            {
                return;
            }

            var existing = list.Find(StationChipName);

            if (!Extras.StationRequirement.Value)
            {
                if (existing != null)
                {
                    Object.Destroy(existing.gameObject);
                }

                return;
            }

            var recipe = card.SelectedRecipe;
            var window = InventoryGui.instance;

            if (recipe == null || window == null)
            {
                return;
            }

            // An upgrade asks for the quality one above the selected item's.
            var quality = CraftQuality;

            if (window.InUpradeTab())
            {
                var item = card.SelectedItemData;

                if (item != null)
                {
                    // For example, upgrading an item at quality 2 asks for the station level of
                    // quality 3.
                    quality = item.m_quality + 1;
                }
            }

            var station = recipe.GetRequiredStation(quality);
            var level = recipe.GetRequiredStationLevel(quality);
            var current = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
            // Have counts only at a station named like the required one. Anywhere else it is 0,
            // giving for example "level 2 / have 0".
            var have = current != null && station != null && current.m_name == station.m_name ? current.GetLevel(true) : 0;

            var chips = new List<RectTransform>();

            foreach (Transform child in list)
            {
                // The station chip has its own name, so it is never counted here. Inactive "Req"
                // children are counted.
                if (child.name == ChipName && child is RectTransform chip)
                {
                    chips.Add(chip);
                }
            }

            // With no chip there is nothing to copy and no grid origin. Four chips already fill
            // both rows of the two-column grid.
            if (station == null || chips.Count == 0 || chips.Count >= MostChips)
            {
                if (existing != null)
                {
                    Object.Destroy(existing.gameObject);
                }

                return;
            }

            // A recipe asking level 0 is always met.
            var met = have >= level;
            var amount = "level " + level + " / have " + have;
            var name = Localization.instance.Localize(station.m_name);
            var made = existing as RectTransform;

            // The chip is rebuilt only when its amount, title or tick differs from what it should
            // show; otherwise it is only placed.
            if (made == null || AmountOf(made) != amount || TitleOf(made) != name || !CheckMatches(made, met))
            {
                if (made != null)
                {
                    // DestroyImmediate, not Destroy: the old chip must be gone before the copy
                    // takes the same name, or a later Find could return the old one.
                    Object.DestroyImmediate(made.gameObject);
                }

                made = Build(chips, list, met, station, name, amount);
            }

            Place(made, chips, list, label);
        }

        /// <summary>
        /// Copies a chip whose tick already says the same as the station chip's will, else the first one.
        /// </summary>
        static RectTransform Build(List<RectTransform> chips, RectTransform list, bool met, CraftingStation station, string name, string amount)
        {
            // If no chip's tick matches, the first chip is copied; the tick is set to match below
            // in either case.
            var source = chips.Find(chip => HasCheck(chip) == met) ?? chips[0];
            var made = Object.Instantiate(source, list, false);

            made.name = StationChipName;
            // Activated because the copied chip may have been inactive.
            made.gameObject.SetActive(true);

            foreach (var group in made.GetComponentsInChildren<CanvasGroup>(true))
            {
                group.alpha = Opaque;
            }

            made.sizeDelta = new Vector2(ChipWidth, ChipHeight);

            var icon = made.Find(IconName)?.GetComponent<Image>();

            if (icon != null)
            {
                icon.sprite = station.m_icon;
            }

            var title = made.Find(TitleName)?.GetComponent<TMP_Text>();

            if (title != null)
            {
                title.text = name;
            }

            var count = made.Find(AmountName)?.GetComponent<TMP_Text>();

            if (count != null)
            {
                count.text = amount;
            }

            var check = made.Find(CheckName);

            if (check != null)
            {
                check.gameObject.SetActive(met);
            }

            return made;
        }

        /// <summary>
        /// Puts the chip in the next spot of the strip's two-column grid, and grows a one-row strip
        /// to two rows (moving the label under it) when the chip starts a new row.
        /// </summary>
        static void Place(RectTransform made, List<RectTransform> chips, RectTransform list, TMP_Text label)
        {
            var index = chips.Count;
            var first = chips[0].anchoredPosition;
            // Index is the chip count, so the chip takes the next free cell. For example, after
            // three chips index 3 gives column 1, row 1: (x + 183, y − 51).
            var spot = new Vector2(first.x + index % Columns * ColumnStep, first.y - index / Columns * RowStep);

            if (made.anchoredPosition != spot)
            {
                made.anchoredPosition = spot;
            }

            // The strip grows only when the chip is the third or later and the strip is still 45
            // high. It becomes 96 high, and the label moves to y = 100 + 96 + 6 = 202.
            if (index + 1 > Columns && Mathf.Approximately(list.sizeDelta.y, OneRowHeight))
            {
                list.sizeDelta = new Vector2(list.sizeDelta.x, TwoRowHeight);

                if (label != null)
                {
                    label.rectTransform.anchoredPosition = new Vector2(LabelX, LabelBase + TwoRowHeight + LabelGap);
                }
            }
        }

        static bool CheckMatches(Transform chip, bool met)
        {
            var check = chip.Find(CheckName);
            return check == null || check.gameObject.activeSelf == met;
        }

        static bool HasCheck(Transform chip)
        {
            var check = chip.Find(CheckName);
            return check != null && check.gameObject.activeSelf;
        }

        static string TitleOf(Transform chip)
        {
            return chip.Find(TitleName)?.GetComponent<TMP_Text>()?.text;
        }

        static string AmountOf(Transform chip)
        {
            return chip.Find(AmountName)?.GetComponent<TMP_Text>()?.text;
        }
    }
}
