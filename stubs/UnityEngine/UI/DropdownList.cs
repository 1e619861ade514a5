// Stand-in helper for Unity's dropdowns (UnityEngine.UI.Dropdown, TMPro.TMP_Dropdown): opens the list as a copy of the template named
// "Dropdown List" under the dropdown, on its own sorting canvas, with one toggle item per option stacked down its content.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    internal static class DropdownList
    {
        // The path from one transform down to another under it, or null.
        internal static string PathBelow(Transform top, Transform t)
        {
            if (top == null || t == null) return null;
            var names = new List<string>();
            for (; t != null && t != top; t = t.parent) names.Add(t.name);
            if (t == null) return null;
            names.Reverse();
            return string.Join("/", names);
        }

        internal static GameObject Show(Selectable owner, RectTransform template, Component itemText, Component itemImage, int count, int value,
            Action<GameObject, Transform, Transform, int> fill, Action<int> pick)
        {
            if (owner == null || template == null) return null;
            var templateItem = template.GetComponentInChildren<Toggle>(true);
            string textPath = templateItem != null ? PathBelow(templateItem.transform, itemText != null ? itemText.transform : null) : null;
            string imagePath = templateItem != null ? PathBelow(templateItem.transform, itemImage != null ? itemImage.transform : null) : null;
            string itemPath = templateItem != null ? PathBelow(template, templateItem.transform) : null;

            // Unity parents the copy under the template's own parent; here it always goes under
            // the owner.
            var list = Object.Instantiate(template.gameObject, owner.transform, false);
            list.name = "Dropdown List";
            list.SetActive(true);
            var canvas = list.GetComponent<Canvas>();
            if (canvas == null) canvas = list.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 30000;
            if (list.GetComponent<GraphicRaycaster>() == null) list.AddComponent<GraphicRaycaster>();

            Transform item = itemPath != null ? (itemPath.Length == 0 ? list.transform : list.transform.Find(itemPath)) : null;
            if (item == null) return list;
            var itemRt = item as RectTransform;
            var content = item.parent as RectTransform;
            float step = itemRt != null ? itemRt.rect.height : 20f;
            Vector2 first = itemRt != null ? itemRt.anchoredPosition : Vector2.zero;
            for (int i = 0; i < count; i++)
            {
                int index = i;
                var go = Object.Instantiate(item.gameObject, item.parent, false);
                go.SetActive(true);
                var toggle = go.GetComponent<Toggle>();
                if (toggle != null)
                {
                    toggle.onValueChanged = new Toggle.ToggleEvent();
                    toggle.SetIsOnWithoutNotify(i == value);
                    toggle.onValueChanged.AddListener(_ => pick(index));
                }
                if (go.transform is RectTransform rt) rt.anchoredPosition = new Vector2(first.x, first.y - step * i);
                fill(go, textPath != null ? go.transform.Find(textPath) ?? (textPath.Length == 0 ? go.transform : null) : null,
                    imagePath != null ? go.transform.Find(imagePath) ?? (imagePath.Length == 0 ? go.transform : null) : null, i);
            }
            // Unity also shifts or flips the list to keep it inside the root canvas; this stub
            // leaves it where the template puts it.
            if (content != null) content.sizeDelta = new Vector2(content.sizeDelta.x, step * count);
            item.gameObject.SetActive(false);
            return list;
        }
    }
}
