// Stands in for TextMeshPro's TMPro.TMP_InputField: an editable text (limited, validated and masked by its content type) shown through its text
// component and placeholder, focused by click, select or ActivateInputField, typed into from Input.inputString while focused (Backspace deletes,
// Enter submits a single line, Escape cancels), firing onValueChanged, onSubmit, onEndEdit, onSelect and onDeselect.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : EditableText<TMP_Text>
    {
        private TMP_FontAsset m_GlobalFontAsset;
        private float m_GlobalPointSize = 14f;

        protected override void Show(TMP_Text label, string text) => label.text = text;

        // The font and size given to the text component and a text placeholder.
        public TMP_FontAsset fontAsset
        {
            get => m_GlobalFontAsset;
            set
            {
                m_GlobalFontAsset = value;
                if (textComponent != null) textComponent.font = value;
                if (placeholder is TMP_Text p) p.font = value;
            }
        }

        public float pointSize
        {
            get => m_GlobalPointSize;
            set
            {
                m_GlobalPointSize = Math.Max(0f, value);
                if (textComponent != null) textComponent.fontSize = m_GlobalPointSize;
                if (placeholder is TMP_Text p) p.fontSize = m_GlobalPointSize;
            }
        }
    }
}
