// Stands in for RossPortals' RossPortals.Game.UI.PortalConfigPanel: the portal window (name, show-on-map switch, a searchable, sortable list of the other portals, OK and Cancel) built from legacy UI parts.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace RossPortals.Game.UI
{
    public class PortalConfigPanel
    {
        private static PortalConfigPanel _instance;
        public static PortalConfigPanel Instance => _instance ??= new PortalConfigPanel();

        // A fresh engine (Host.Reset) has destroyed the window.
        static PortalConfigPanel() { Host.Resetting += () => _instance = null; }

        /// <summary>The grey of a row's secondary line (its distance).</summary>
        public static readonly Color DistanceColor = new Color(0.65f, 0.65f, 0.62f);
        private static readonly Color Chosen = new Color(0.95f, 0.65f, 0.2f);
        private static readonly Color Plain = new Color(0.9f, 0.9f, 0.9f);

        public enum SortBy { Name, Distance }

        private GameObject _root;
        private GameObject _panel;
        private Transform _content;
        private InputField _name;
        private InputField _search;
        private Toggle _showOnMap;
        private readonly Dictionary<SortBy, Text> _sortLabels = new Dictionary<SortBy, Text>();
        private SortBy _sort = SortBy.Name;
        private TeleportWorld _portal;
        private string _selected;

        /// <summary>Opens the window on a portal: its tag in the name box, its flag on the switch, the others listed.</summary>
        public void Open(TeleportWorld portal)
        {
            if (portal == null) return;
            if (_panel == null) Build();
            _portal = portal;
            _name.SetTextWithoutNotify(portal.GetText());
            _search.SetTextWithoutNotify("");
            _selected = null;
            ZDO zdo = Zdo(portal);
            _showOnMap.SetIsOnWithoutNotify(zdo == null || zdo.GetBool(Plugin.ShowOnMapKey, true));
            _panel.SetActive(true);
            Rebuild();
        }

        public void Close()
        {
            if (_panel != null) _panel.SetActive(false);
            _portal = null;
        }

        /// <summary>Writes the name (the portal's tag, which pairs it with the portal of the same tag) and the flag.</summary>
        public void Confirm()
        {
            if (_portal != null)
            {
                _portal.SetText(_name.text);
                ZDO zdo = Zdo(_portal);
                if (zdo != null) zdo.Set(Plugin.ShowOnMapKey, _showOnMap.isOn);
            }
            Close();
        }

        public void SetSort(SortBy sort)
        {
            _sort = sort;
            Rebuild();
        }

        /// <summary>Lists the other portals that match the search, sorted, the chosen one marked.</summary>
        public void Rebuild()
        {
            if (_content == null) return;
            foreach (Transform row in _content.Cast<Transform>().ToList()) Object.Destroy(row.gameObject);
            Vector3 here = _portal != null ? _portal.transform.position : Vector3.zero;
            string filter = _search.text ?? "";
            var portals = Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None)
                .Where(p => p != _portal && p.GetText().IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(p => (tag: p.GetText(), distance: Vector3.Distance(here, p.transform.position)));
            portals = _sort == SortBy.Name ? portals.OrderBy(p => p.tag, System.StringComparer.OrdinalIgnoreCase) : portals.OrderBy(p => p.distance);
            foreach (var (tag, distance) in portals) Row(tag, distance);
            foreach (KeyValuePair<SortBy, Text> label in _sortLabels)
                label.Value.color = label.Key == _sort ? Chosen : Plain;
        }

        /// <summary>The colours of a list row: the chosen row lit, the rest a faint wash.</summary>
        public ColorBlock RowColors(bool selected)
        {
            ColorBlock block = ColorBlock.defaultColorBlock;
            Color face = selected ? new Color(0.85f, 0.55f, 0.15f, 0.9f) : new Color(1f, 1f, 1f, 0.05f);
            block.normalColor = face;
            block.selectedColor = face;
            block.highlightedColor = new Color(face.r, face.g, face.b, Mathf.Min(1f, face.a + 0.15f));
            block.pressedColor = new Color(face.r * 0.8f, face.g * 0.8f, face.b * 0.8f, face.a);
            return block;
        }

        /// <summary>The colour of a row's name.</summary>
        public Color RowTextColor(bool selected) => selected ? Chosen : Plain;

        private void Row(string tag, float distance)
        {
            bool selected = tag == _selected;
            GameObject row = Part("Row", _content);
            row.AddComponent<Image>().color = Color.white;
            Button button = row.AddComponent<Button>();
            button.colors = RowColors(selected);
            button.targetGraphic = row.GetComponent<Image>();
            button.onClick.AddListener(() =>
            {
                _selected = tag;
                _name.text = tag;
                Rebuild();
            });
            Label(row.transform, "Name", tag, RowTextColor(selected));
            Label(row.transform, "Distance", Mathf.RoundToInt(distance) + " m", DistanceColor);
        }

        private void Build()
        {
            _root = new GameObject("RossPortals_Canvas", typeof(RectTransform));
            _root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Object.DontDestroyOnLoad(_root);
            _panel = Part("PortalConfigPanel", _root.transform);
            _panel.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.95f);
            Label(_panel.transform, "Title", "Portal", Plain);
            _name = Field("Name", "Portal name");
            _search = Field("Search", "Search");
            _search.onValueChanged.AddListener(_ => Rebuild());

            GameObject toggle = Part("ShowOnMap", _panel.transform);
            _showOnMap = toggle.AddComponent<Toggle>();
            Image box = Part("Background", toggle.transform).AddComponent<Image>();
            Image check = Part("Checkmark", box.transform).AddComponent<Image>();
            _showOnMap.targetGraphic = box;
            _showOnMap.graphic = check;
            Label(toggle.transform, "Label", "Show on map", Plain);

            foreach (SortBy sort in new[] { SortBy.Name, SortBy.Distance })
            {
                GameObject header = Part("Sort" + sort, _panel.transform);
                header.AddComponent<Button>().onClick.AddListener(() => SetSort(sort));
                _sortLabels[sort] = Label(header.transform, "Text", sort.ToString(), Plain);
            }

            GameObject list = Part("List", _panel.transform);
            list.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.4f);
            ScrollRect scroll = list.AddComponent<ScrollRect>();
            GameObject viewport = Part("Viewport", list.transform);
            _content = Part("Content", viewport.transform).transform;
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)_content;
            GameObject bar = Part("Scrollbar", list.transform);
            bar.AddComponent<Image>();
            Scrollbar scrollbar = bar.AddComponent<Scrollbar>();
            scrollbar.targetGraphic = Part("Handle", bar.transform).AddComponent<Image>();
            scroll.verticalScrollbar = scrollbar;

            Knob("OK", Confirm);
            Knob("Cancel", Close);
            _panel.SetActive(false);
        }

        private InputField Field(string name, string hint)
        {
            GameObject go = Part(name, _panel.transform);
            go.AddComponent<Image>();
            InputField field = go.AddComponent<InputField>();
            field.textComponent = Label(go.transform, "Text", "", Plain);
            field.placeholder = Label(go.transform, "Placeholder", hint, DistanceColor);
            return field;
        }

        private void Knob(string caption, UnityEngine.Events.UnityAction click)
        {
            GameObject go = Part(caption + "Button", _panel.transform);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = go.AddComponent<Image>();
            button.onClick.AddListener(click);
            Label(go.transform, "Text", caption, Plain);
        }

        private static Text Label(Transform parent, string name, string text, Color colour)
        {
            Text label = Part(name, parent).AddComponent<Text>();
            label.text = text;
            label.color = colour;
            return label;
        }

        private static GameObject Part(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private static ZDO Zdo(TeleportWorld portal)
        {
            ZNetView view = portal.GetComponent<ZNetView>();
            return view != null ? view.GetZDO() : null;
        }

        internal static void Destroy()
        {
            if (_instance?._root != null) Object.Destroy(_instance._root);
            _instance = null;
        }
    }
}
