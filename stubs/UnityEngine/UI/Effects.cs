// Stands in for Unity's UI mesh effects (UnityEngine.UI.BaseMeshEffect, Shadow, Outline): their settings as data, nothing drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [ExecuteAlways]
    public abstract class BaseMeshEffect : UIBehaviour
    {
        private Graphic m_Graphic;
        protected Graphic graphic => m_Graphic != null ? m_Graphic : m_Graphic = GetComponent<Graphic>();
    }

    public class Shadow : BaseMeshEffect
    {
        private Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance
        {
            get => m_EffectDistance;
            set => m_EffectDistance = new Vector2(Mathf.Clamp(value.x, -600f, 600f), Mathf.Clamp(value.y, -600f, 600f));
        }
    }

    public class Outline : Shadow { }
}
