using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // A sample nameplate over a greyling, shown while arranging, so the nameplate
    // settings have something to show on. You reach it by picking the nameplates
    // on the list.
    static class NameplatePreview
    {
        internal const string Id = "nameplates";
        static RectTransform _root;

        internal static void Show(bool on)
        {
            // Hiding keeps the built objects for the next Show.
            if (!on) { if (_root != null) _root.gameObject.SetActive(false); return; }
            if (_root == null) Build();
            // Build can return without building, so this checks again. A later Show retries.
            if (_root != null) _root.gameObject.SetActive(true);
        }

        static void Build()
        {
            var hud = EnemyHud.instance;
            // Needs the game's nameplate template and the root canvas. Without them nothing is
            // built.
            if (hud == null || hud.m_baseHud == null || Root.Canvas == null) return;
            var t = Plugin.Instance.ThemeData;
            _root = Kit.At(Kit.Node(Root.Canvas.transform, "elrivia-nameplate-preview"), 300f, 300f, 200f, 190f);
            var c = _root.gameObject.AddComponent<Canvas>();
            // Sorted below the layout panels at 30610, so they draw over the preview.
            c.overrideSorting = true; c.sortingOrder = 30590;
            var card = Kit.Box(_root, "Card", Theme.C(t.glass), Theme.C(t.glassLine), 12f).Item1;
            Kit.Fill(card.rectTransform, 0f);
            // Without this the card took the mouse the instant it showed up.
            card.raycastTarget = false;
            var cap = Kit.Text(_root, "Caption", "NAMEPLATES", Fonts.Mono, 10f, Theme.C(t.mute));
            cap.characterSpacing = 8; cap.alignment = TMPro.TextAlignmentOptions.Center;
            Kit.At(cap.rectTransform, 0f, 168f, 200f, 14f);
            var img = Kit.Node(_root, "Creature").gameObject.AddComponent<RawImage>();
            img.raycastTarget = false;
            Kit.At(img.rectTransform, 40f, 52f, 120f, 120f);
            img.enabled = false;
            _root.gameObject.AddComponent<CreatureShot>().Into = img;
            var plate = Object.Instantiate(hud.m_baseHud, _root);
            plate.name = "Plate";
            // The clone is switched on, because the template may be inactive.
            plate.SetActive(true);
            // Only the scripts on the clone's root are removed, not those on its children.
            foreach (var mb in plate.GetComponents<MonoBehaviour>()) Object.Destroy(mb);
            var rt = (RectTransform)plate.transform;
            var top = new Vector2(0.5f, 1f);
            rt.anchorMax = top;
            rt.anchorMin = top;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Top centre of the card, 44 down.
            rt.anchoredPosition = new Vector2(0f, -44f);
            rt.localScale = Vector3.one;
            var nm = plate.transform.Find("Name")?.GetComponent<TMPro.TMP_Text>();
            if (nm != null) nm.text = "Greyling";
            // Not the point here and they cover the bar besides.
            foreach (var n in new[] { "Alerted", "Aware", "level_2", "level_3" })
            {
                var x = plate.transform.Find(n);
                if (x != null) x.gameObject.SetActive(false);
            }
            // A bar that takes the mouse while you are dragging one thing somewhere
            // else is a nameplate being in your way.
            foreach (var g in _root.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            Layout.Apply(Id, _root, 1f, true, false, null, false);
        }

        internal static void Destroy()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
            // Cleared at once because Destroy completes later. The next Show builds anew.
            _root = null;
        }
    }

    // A sample creature for a preview image: a still copy of the game's greyling, stripped of
    // its scripts, colliders and bodies, standing far below the world, where a camera and a
    // light of its own shoot it into a small texture that the image shows. Nothing is made
    // before the game's prefabs are there; until then it tries again each frame. Everything it
    // made goes with it.
    internal sealed class CreatureShot : MonoBehaviour
    {
        internal RawImage Into;
        internal string Prefab = "Greyling";
        const int Size = 256;
        const float Fov = 30f;
        static readonly Vector3 Stage = new Vector3(0f, -5000f, 0f);
        GameObject _body, _rig;
        Camera _cam;
        RenderTexture _tex;

        void Update()
        {
            if (_cam == null) Build();
        }

        void OnEnable() { if (_cam != null) _cam.enabled = true; }
        void OnDisable() { if (_cam != null) _cam.enabled = false; }

        void Build()
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
            if (prefab == null || Into == null) return;
            // Made under an inactive holder, so none of the creature's scripts wakes before it
            // is stripped.
            _body = new GameObject("elrivia-creature-shot");
            _body.SetActive(false);
            _body.transform.position = Stage;
            var copy = Instantiate(prefab, _body.transform);
            copy.transform.localPosition = Vector3.zero;
            // Turned to face the camera, which stands on its +z side.
            copy.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(mb);
            foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rb);
            foreach (var c in copy.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
            _body.SetActive(true);

            // Framed on the renderers' bounds: far enough that the box's sphere fills the view.
            var rs = copy.GetComponentsInChildren<Renderer>();
            var box = new Bounds(Stage + Vector3.up, Vector3.one);
            if (rs.Length > 0) { box = rs[0].bounds; foreach (var r in rs) box.Encapsulate(r.bounds); }
            float far = box.extents.magnitude / Mathf.Tan(Fov * 0.5f * Mathf.Deg2Rad);

            _tex = new RenderTexture(Size, Size, 24) { name = "elrivia-creature-shot" };
            _rig = new GameObject("elrivia-creature-camera");
            _rig.transform.position = box.center + new Vector3(0f, box.extents.y * 0.3f, far);
            _rig.transform.LookAt(box.center);
            _cam = _rig.AddComponent<Camera>();
            _cam.targetTexture = _tex;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _cam.fieldOfView = Fov;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = far * 2f + 1f;
            _cam.enabled = isActiveAndEnabled;
            var lamp = new GameObject("Light").AddComponent<Light>();
            lamp.transform.SetParent(_rig.transform, false);
            lamp.transform.localRotation = Quaternion.Euler(20f, -25f, 0f);
            lamp.type = LightType.Directional;
            lamp.intensity = 1.2f;

            Into.texture = _tex;
            Into.enabled = true;
        }

        void OnDestroy()
        {
            if (Into != null) { Into.texture = null; Into.enabled = false; }
            if (_body != null) Destroy(_body);
            if (_rig != null) Destroy(_rig);
            if (_tex != null) { _tex.Release(); Destroy(_tex); }
            _cam = null;
        }
    }
}
