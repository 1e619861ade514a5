// Stands in for BetterTraders' BetterTraders.ElriviaStyle: the look it gives its windows to match the Elrivia UI, a carved card ("ElriviaCard" with its inner "Fill") behind each panel, button, row and tooltip, and its labels in the card's ink, each part styled once.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BetterTraders
{
    public static class ElriviaStyle
    {
        /// <summary>The parts already styled, so none is styled twice.</summary>
        public static readonly HashSet<Object> styled = new HashSet<Object>();

        private static readonly Color Line = new Color(1f, 1f, 1f, 0.15f);
        private static readonly Color Face = new Color(0.15f, 0.14f, 0.14f, 0.9f);
        private static readonly Color Ink = new Color(0.92f, 0.9f, 0.86f);

        /// <summary>The whole window once built: its labels take the card's ink.</summary>
        public static void Skin(GameObject window)
        {
            foreach (Text label in window.GetComponentsInChildren<Text>(true))
                if (styled.Add(label)) label.color = Ink;
        }

        /// <summary>A panel's background; only a framed one gets a card.</summary>
        public static void StylePanel(Image panel, bool framed)
        {
            if (framed && styled.Add(panel)) Card(panel.transform);
        }

        public static void StyleButton(Button button, Image face)
        {
            if (styled.Add(button)) Card(face.transform);
        }

        public static void SkinRow(GameObject row)
        {
            if (styled.Add(row)) Card(row.transform);
        }

        public static void SkinTooltip(GameObject tooltip)
        {
            if (styled.Add(tooltip)) Card(tooltip.transform);
        }

        /// <summary>The card fills its owner, behind the owner's other parts.</summary>
        private static void Card(Transform owner)
        {
            GameObject card = Ui.Part("ElriviaCard", owner);
            card.transform.SetAsFirstSibling();
            card.AddComponent<Image>().color = Line;
            Image fill = Ui.Part("Fill", card.transform).AddComponent<Image>();
            fill.color = Face;
            foreach (RectTransform r in new[] { (RectTransform)card.transform, fill.rectTransform })
            {
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = r.offsetMax = Vector2.zero;
            }
        }
    }
}
