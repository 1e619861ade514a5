// Stands in for Unity's UnityEngine.Object: named engine objects, their registry, copying and destruction; a destroyed object equals null.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_nextId = 1;
        // Every live object by its id: what FindObjectsByType and Resources.FindObjectsOfTypeAll look through.
        internal static readonly Dictionary<int, Object> s_live = new Dictionary<int, Object>();

        internal int m_id;
        internal bool m_destroyed;
        internal bool m_destroyPending;
        internal bool m_dontDestroyOnLoad;
        string m_name = "";

        public Object()
        {
            m_id = s_nextId++;
            s_live[m_id] = this;
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_destroyed;
        }
        public override int GetHashCode() => m_id;
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        // ---- copying ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) => Cloner.Clone(original, parent, worldPositionStays, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, false, (position, rotation));

        // Called on a fresh copy of a non-GameObject asset (MemberwiseClone) to give it its own identity.
        internal Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.m_id = s_nextId++;
            c.m_destroyed = false;
            c.m_destroyPending = false;
            c.m_dontDestroyOnLoad = false;
            s_live[c.m_id] = c;
            c.OnCloned(this);
            return c;
        }
        internal virtual void OnCloned(Object original) { }

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj) || obj.m_destroyPending) return;
            if (t > 0f) { Lifecycle.DestroyLater(obj, Time.time + t); return; }
            obj.m_destroyPending = true;
            Lifecycle.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, so any live object is torn down,
        /// unlike Unity, which refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }

        // Tears the object down at once (components and children first where there are any).
        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(m_id);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // For a child object, this stub marks the root with no warning, whereas Unity warns
            // that DontDestroyOnLoad only works for root GameObjects or components on them.
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
            else target.m_dontDestroyOnLoad = true;
        }

        // ---- finding ----
        internal static IEnumerable<Object> LiveObjects() => s_live.Values.Where(o => !o.m_destroyed).OrderBy(o => o.m_id).ToList();

        internal static bool InScene(Object o, bool includeInactive)
        {
            if (o is GameObject go) return includeInactive || go.activeInHierarchy;
            if (o is Component c)
            {
                if (c.gameObject == null) return false;
                // a disabled component on an active object is found too; inactive objects only when asked
                return includeInactive || c.gameObject.activeInHierarchy;
            }
            return false;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// The sortMode argument is ignored in this stub: results always come in ascending order of
        /// the stub's own ids, which is creation order, while Unity gives no guaranteed order for
        /// FindObjectsSortMode.None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => LiveObjects().OfType<T>().Where(o => InScene(o, findObjectsInactive == FindObjectsInactive.Include)).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => LiveObjects().Where(o => type.IsInstanceOfType(o) && InScene(o, findObjectsInactive == FindObjectsInactive.Include)).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static Object[] FindObjectsOfType(Type type) => FindObjectsByType(type, FindObjectsSortMode.None);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirstObjectByType<T>(findObjectsInactive);
    }
}
