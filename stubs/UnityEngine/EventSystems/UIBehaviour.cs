// Stands in for Unity's UnityEngine.EventSystems.UIBehaviour: the base of every UI component, a MonoBehaviour with the UI's lifecycle hooks.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        // True while the component is enabled on an object active in the hierarchy.
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}
