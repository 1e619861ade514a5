// Stands in for Unity's UnityEngine.GameObject: a named, layered, tagged holder of components in a transform hierarchy, active or not.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// GameObject owns its component list, with the Transform always first, and its active flag.
    /// Activity in the hierarchy is computed by walking up the parents. Component lookups skip dead
    /// components, and the child search skips inactive subtrees. Added components go through
    /// Lifecycle.Refresh unless Lifecycle.s_building is set. DestroyNow tears down children first,
    /// then this object's Behaviours, then the object itself.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted and null becomes "Untagged". Unity throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool isStatic { get; set; }
        public Scene scene => m_dontDestroyOnLoad ? SceneManager.s_dontDestroy : SceneManager.GetActiveScene();
        public bool CompareTag(string t) => m_tag == t;

        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            Lifecycle.RefreshTree(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
                throw new ArgumentException("AddComponent: not a component type: " + componentType);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) { MakeRect(); return m_transform; }
                return null;
            }
            foreach (var req in RequireComponent.Of(componentType))
                if (req != componentType && GetComponent(req) == null)
                {
                    if (req == typeof(RectTransform) || req == typeof(Transform)) { if (req == typeof(RectTransform)) MakeRect(); }
                    else if (!req.IsAbstract) AddComponent(req);
                }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
                return null;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (!Lifecycle.s_building) Lifecycle.Refresh(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            c.OnAttached();
        }

        // Swaps the plain Transform for a RectTransform keeping its place and values, as Unity does when a UI part asks for one.
        internal void MakeRect()
        {
            if (m_transform is RectTransform) return;
            var old = m_transform;
            var rt = new RectTransform { m_gameObject = this };
            rt.m_localPosition = old.m_localPosition;
            rt.m_localRotation = old.m_localRotation;
            rt.m_localScale = old.m_localScale;
            rt.m_parent = old.m_parent;
            rt.m_children.AddRange(old.m_children);
            foreach (var ch in rt.m_children) ch.m_parent = rt;
            if (old.m_parent != null)
            {
                int i = old.m_parent.m_children.IndexOf(old);
                old.m_parent.m_children[i] = rt;
            }
            rt.SetLocalPositionRaw(old.m_localPosition);
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.m_children.Clear();
            old.m_parent = null;
            old.m_gameObject = null;
            old.m_destroyed = true;
            s_live.Remove(old.m_id);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            if (m_destroyed) return null;
            foreach (var c in m_components) if (IsAlive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_components) if (IsAlive(c) && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (!(component is Object o) || IsAlive(o));
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => InChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => InChildren(type, includeInactive).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => InParents(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => InParents(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }

        // Depth-first, this object first; inactive objects (and their subtrees) are skipped unless asked for.
        internal IEnumerable<Component> InChildren(Type type, bool includeInactive)
        {
            if (m_destroyed) yield break;
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in m_components.ToList()) if (IsAlive(c) && type.IsInstanceOfType(c)) yield return c;
            foreach (var ch in m_transform.m_children.ToList())
            {
                if (!IsAlive(ch)) continue;
                foreach (var c in ch.m_gameObject.InChildren(type, includeInactive)) yield return c;
            }
        }
        internal IEnumerable<Component> InParents(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                var go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.m_components.ToList()) if (IsAlive(c) && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- finding ----
        // Finds an active object by name, or by a "a/b/c" path ("/a" from a root).
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rootOnly = name.StartsWith("/");
            string path = rootOnly ? name.Substring(1) : name;
            string first = path.Split('/')[0];
            string rest = path.Length > first.Length ? path.Substring(first.Length + 1) : null;
            foreach (var go in LiveObjects().OfType<GameObject>())
            {
                if (!go.activeInHierarchy || go.name != first) continue;
                if (rootOnly && go.m_transform.m_parent != null) continue;
                if (rest == null) return go;
                var t = go.m_transform.Find(rest);
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => LiveObjects().OfType<GameObject>().Where(g => g.activeInHierarchy && g.m_tag == tag).ToArray();

        /// <summary>
        /// The options argument is never read, so RequireReceiver and DontRequireReceiver take the
        /// same path here. Unity logs an error under RequireReceiver when nothing receives the
        /// message.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in m_components.OfType<MonoBehaviour>().ToList()) Lifecycle.Send(c, methodName, value);
        }
        /// <summary>
        /// The parameter is passed on as in SendMessage, and options is likewise not read.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in InChildren(typeof(MonoBehaviour), false).ToList()) Lifecycle.Send((MonoBehaviour)c, methodName, parameter);
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // children first, then own components, then this object; it leaves its parent at once
            foreach (var ch in m_transform.m_children.ToList()) if (ch.m_gameObject != null) ch.m_gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (var c in m_components.ToList())
                if (c is Behaviour b) Lifecycle.Teardown(b, wasActive);
            m_transform.m_parent?.RemoveChild(m_transform);
            m_transform.m_parent = null;
            foreach (var c in m_components.ToList()) c.BaseDestroy();
            base.DestroyNow();
        }
    }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
}
