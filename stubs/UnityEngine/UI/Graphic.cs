// Stands in for Unity's UnityEngine.UI.Graphic and MaskableGraphic: a UI element's colour, material and raycast flag, held as data (nothing is drawn).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material s_DefaultUI;
        private static Texture2D s_WhiteTexture;

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultUI == null) s_DefaultUI = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                return s_DefaultUI;
            }
        }

        protected static Texture2D s_WhiteTexture2D
        {
            get
            {
                if (s_WhiteTexture == null) s_WhiteTexture = Texture2D.whiteTexture;
                return s_WhiteTexture;
            }
        }

        protected Material m_Material;
        private Color m_Color = Color.white;
        private bool m_RaycastTarget = true;

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }

        // The material after the modifiers on the object (masks and the like) have had their say.
        public virtual Material materialForRendering
        {
            get
            {
                Material m = material;
                foreach (var c in GetComponents<Component>())
                    if (c is IMaterialModifier mod && (!(c is Behaviour b) || b.isActiveAndEnabled)) m = mod.GetModifiedMaterial(m);
                return m;
            }
        }

        public virtual Texture mainTexture => s_WhiteTexture2D;

        public RectTransform rectTransform => transform as RectTransform;

        // The nearest canvas up the hierarchy.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                var r = GetComponent<CanvasRenderer>();
                return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }

        // Whether a screen point falls on this graphic for raycasts: inside its rect, and not refused by a
        // raycast filter or a CanvasGroup that stops raycasts on the way up.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (var c in t.GetComponents<Component>())
                {
                    // a raycast filter on the way up (a mask clips what is outside its rect) may refuse the point
                    if (c is ICanvasRaycastFilter filter && !(c is CanvasGroup) && (!(c is Behaviour b) || b.isActiveAndEnabled))
                        if (!filter.IsRaycastLocationValid(sp, eventCamera)) return false;
                    if (c is CanvasGroup g && !ignoreParentGroups && g.enabled)
                    {
                        if (!g.blocksRaycasts) return false;
                        if (g.ignoreParentGroups) ignoreParentGroups = true;
                    }
                }
            }
            return true;
        }

        // Sets the colour the renderer shows at once (a fade that has already ended).
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) =>
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (!useRGB && !useAlpha) return;
            var r = canvasRenderer;
            if (r == null) return;
            Color now = r.GetColor();
            Color to = targetColor;
            if (!useRGB) to = new Color(now.r, now.g, now.b, targetColor.a);
            else if (!useAlpha) to = new Color(targetColor.r, targetColor.g, targetColor.b, now.a);
            r.SetColor(to);
        }

        // Sets the renderer's alpha at once (a fade that has already ended).
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) =>
            CrossFadeColor(new Color(1f, 1f, 1f, alpha), duration, ignoreTimeScale, true, false);

        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        private bool m_Maskable = true;
        public bool maskable { get => m_Maskable; set => m_Maskable = value; }

        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }
}
