// Stands in for TreasureMaps' TreasureMaps.ElriviaStyle: the look it gives its windows to match the Elrivia UI, a carved card ("ElriviaCard" with its inner "Fill") behind each panel, button, row and tooltip, its labels in the card's ink and its headings in gold, each part styled once.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TreasureMaps
{
    public static class ElriviaStyle
    {
        /// <summary>The parts already styled, so none is styled twice.</summary>
        public static readonly HashSet<Object> styled = new HashSet<Object>();

        private static readonly Color Line = new Color(1f, 1f, 1f, 0.15f);
        private static readonly Color Face = new Color(0.15f, 0.14f, 0.14f, 0.9f);
        private static readonly Color Ink = new Color(0.92f, 0.9f, 0.86f);
        private static readonly Color Gold = new Color(0.93f, 0.76f, 0.38f);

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

        /// <summary>A button on its own, its own image as the face.</summary>
        public static void SkinButton(Button button) => StyleButton(button, (Image)button.targetGraphic);

        public static void SkinRow(GameObject row)
        {
            if (styled.Add(row)) Card(row.transform);
        }

        /// <summary>A row of plain text: no card, its labels in the ink.</summary>
        public static void SkinPlainRow(GameObject row)
        {
            foreach (Text label in row.GetComponentsInChildren<Text>(true))
                if (styled.Add(label)) label.color = Ink;
        }

        public static void SkinHeading(GameObject heading)
        {
            foreach (Text label in heading.GetComponentsInChildren<Text>(true))
                if (styled.Add(label)) label.color = Gold;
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
