// Stands in for Unity's UnityEngine.UI.Dropdown (legacy text): a list of options with the chosen one's text and image on the caption; a click
// opens the list (a copy of the template) and picking an item sets the value and fires onValueChanged.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [System.Serializable]
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }

        [System.Serializable]
        public class OptionDataList
        {
            public List<OptionData> options { get; set; } = new List<OptionData>();
        }

        public class DropdownEvent : UnityEvent<int> { }

        private OptionDataList m_Options = new OptionDataList();
        private int m_Value;
        [System.NonSerialized] private GameObject m_Dropdown;

        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public Image captionImage { get; set; }
        public Text itemText { get; set; }
        public Image itemImage { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public List<OptionData> options { get => m_Options.options; set { m_Options.options = value ?? new List<OptionData>(); RefreshShownValue(); } }

        public int value { get => m_Value; set => Set(value); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool sendCallback = true)
        {
            // With no options Unity leaves the value alone, while this clamp to 0 can change it
            // and fire onValueChanged.
            int v = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            if (m_Value == v) return;
            m_Value = v;
            RefreshShownValue();
            if (sendCallback) onValueChanged.Invoke(m_Value);
        }

        public bool IsExpanded => m_Dropdown != null;

        // Shows the chosen option's text and image on the caption.
        public void RefreshShownValue()
        {
            var data = m_Value >= 0 && m_Value < options.Count ? options[m_Value] : new OptionData();
            if (captionText != null) captionText.text = data.text ?? "";
            if (captionImage != null) { captionImage.sprite = data.image; captionImage.enabled = data.image != null; }
        }

        public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (var s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); m_Value = 0; RefreshShownValue(); }

        protected override void OnEnable() { base.OnEnable(); RefreshShownValue(); }
        protected override void OnDisable() { ImmediateDestroyDropdownList(); base.OnDisable(); }

        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        public virtual void OnCancel(BaseEventData eventData) => Hide();

        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null) return;
            // Unity also puts a full-screen blocker behind the list so that a click outside closes
            // it; this stub makes none.
            m_Dropdown = DropdownList.Show(this, template, itemText, itemImage, options.Count, m_Value, (go, text, image, i) =>
            {
                go.name = "Item " + i + (options[i].text != null ? ": " + options[i].text : "");
                if (text != null && text.GetComponent<Text>() is Text t) t.text = options[i].text ?? "";
                if (image != null && image.GetComponent<Image>() is Image im) { im.sprite = options[i].image; im.enabled = options[i].image != null; }
            }, i => { value = i; Hide(); });
        }

        public void Hide()
        {
            // Unity fades the list out and destroys it after a short delay; here it is destroyed
            // without a fade.
            if (m_Dropdown != null) Object.Destroy(m_Dropdown);
            m_Dropdown = null;
            Select();
        }

        private void ImmediateDestroyDropdownList()
        {
            if (m_Dropdown != null) Object.DestroyImmediate(m_Dropdown);
            m_Dropdown = null;
        }
    }
}
