// Stands in for Unity's scene parts outside UI: renderers, lights, animators, colliders, rigidbodies and RenderSettings, as plain data holding what is set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, Fixed = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }
    public enum SpriteMaskInteraction { None = 0, VisibleInsideMask = 1, VisibleOutsideMask = 2 }

    public class Renderer : Component
    {
        bool m_enabled = true;
        Material[] m_materials = new Material[0];

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        /// <summary>
        /// Visibility here depends only on the enabled flag and the object being active, with no
        /// camera involved; Unity reports a renderer as visible only while some camera renders it.
        /// </summary>
        public bool isVisible => m_enabled && gameObject != null && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        // Reading material gives this renderer its own copy, as Unity does.
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m != null && !m_owned.Contains(m)) { m = new Material(m) { name = m.name + " (Instance)" }; m_owned.Add(m); sharedMaterial = m; }
                return m;
            }
            set => sharedMaterial = value;
        }
        /// <summary>
        /// Reading materials returns copies of the shared array without making per-renderer
        /// material instances, unlike Unity, where materials instantiates every material as
        /// material does.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        readonly HashSet<Material> m_owned = new HashSet<Material>();
        // The box this renderer covers in its own space; bounds is this box moved by the transform.
        public virtual Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        /// <summary>
        /// localBounds stays the unit box unless it is set or a sprite is assigned, whereas Unity
        /// derives a renderer's bounds from the mesh or sprite it draws.
        /// </summary>
        public Bounds bounds
        {
            get => Physics.WorldBox(transform, localBounds);
            set => localBounds = new Bounds(transform.InverseTransformPoint(value.center), value.size);
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
    }
    public class LineRenderer : Renderer
    {
        Vector3[] m_points = new Vector3[0];
        public int positionCount { get => m_points.Length; set => Array.Resize(ref m_points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_points[index] = position;
        public Vector3 GetPosition(int index) => m_points[index];
        /// <summary>
        /// The array is replaced, so positionCount becomes the length of positions; in Unity,
        /// positionCount has to be set before SetPositions and is not changed by it.
        /// </summary>
        public void SetPositions(Vector3[] positions) => m_points = (Vector3[])positions.Clone();
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
    }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        /// <summary>
        /// Clear does nothing here, because no trail points are stored.
        /// </summary>
        public void Clear() { }
    }
    public class ParticleSystemRenderer : Renderer { }

    public sealed class SpriteRenderer : Renderer
    {
        Sprite m_sprite;
        public Sprite sprite
        {
            get => m_sprite;
            set { m_sprite = value; if (value != null) localBounds = value.bounds; }
        }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public SpriteMaskInteraction maskInteraction { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The getter returns the shared mesh itself, unlike Unity, whose MeshFilter.mesh makes and
        /// returns an instance of the shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public sealed class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Always 1 in this stub, where Unity returns the number of LOD levels set on the group;
        /// ForceLOD and RecalculateBounds do nothing.
        /// </summary>
        public int lodCount => 1;
        public float size { get; set; } = 1f;
        public void ForceLOD(int index) { }
        public void RecalculateBounds() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public float bounceIntensity { get; set; } = 1f;
        public Texture cookie { get; set; }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.04f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }

        internal static void Reset()
        {
            ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
            ambientEquatorColor = new Color(0.11f, 0.13f, 0.13f, 1f);
            ambientGroundColor = new Color(0.05f, 0.04f, 0.04f, 1f);
            ambientIntensity = 1f;
            ambientMode = Rendering.AmbientMode.Skybox;
            fog = false;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
            fogMode = FogMode.ExponentialSquared;
            fogStartDistance = 0f;
            fogEndDistance = 300f;
            skybox = null;
            sun = null;
        }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        readonly HashSet<string> m_triggers = new HashSet<string>();

        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Always true in this stub, unlike Unity, where it is false until the animator has been
        /// initialized with a controller.
        /// </summary>
        public bool isInitialized => true;
        // The state last asked for by Play (a stand-in record).
        public string CurrentState { get; private set; } = "";

        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => m_params.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[name] = value;
        public float GetFloat(string name) => m_params.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_params[name] = value;
        public int GetInteger(string name) => m_params.TryGetValue(name, out var v) && v is int i ? i : 0;
        public void SetTrigger(string name) => m_triggers.Add(name);
        public void ResetTrigger(string name) => m_triggers.Remove(name);
        public bool IsTriggerSet(string name) => m_triggers.Contains(name);
        public void SetBool(int id, bool value) => SetBool(Shader.NameOf(id), value);
        public void SetFloat(int id, float value) => SetFloat(Shader.NameOf(id), value);
        public void SetInteger(int id, int value) => SetInteger(Shader.NameOf(id), value);
        public void SetTrigger(int id) => SetTrigger(Shader.NameOf(id));
        /// <summary>
        /// Names and hashes go through Shader.PropertyToID and Shader.NameOf, so the same name
        /// gives the same number from both calls; in Unity, Animator.StringToHash and
        /// Shader.PropertyToID are computed differently.
        /// </summary>
        public static int StringToHash(string name) => Shader.PropertyToID(name);
        /// <summary>
        /// Play and CrossFade only record the state name, and Update does nothing: no state machine
        /// or transition runs, and triggers stay set until ResetTrigger or Rebind, whereas Unity's
        /// Animator evaluates states and consumes triggers.
        /// </summary>
        public void Play(string stateName) => CurrentState = stateName;
        public void Play(string stateName, int layer) => Play(stateName);
        public void Play(string stateName, int layer, float normalizedTime) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void Rebind() { m_params.Clear(); m_triggers.Clear(); }
        public void Update(float deltaTime) { }
    }

    public class RuntimeAnimatorController : Object { }

    // ---- physics ----

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public PhysicsMaterial sharedMaterial { get; set; }
        // The world box the collider fills.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        // Where a ray first meets the collider, within maxDistance.
        internal virtual bool Cast(Ray ray, float maxDistance, out float distance, out Vector3 normal) => Physics.RayBox(ray, bounds, maxDistance, out distance, out normal);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Cast(ray, maxDistance, out var d, out var n)) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, m_Collider = this };
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Physics.WorldBox(transform, new Bounds(center, size));
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * WorldRadius * 2f);
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var d = position - WorldCenter;
            return d.magnitude <= WorldRadius ? position : WorldCenter + d.normalized * WorldRadius;
        }
        internal override bool Cast(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            var oc = ray.origin - WorldCenter;
            float b = Vector3.Dot(oc, ray.direction), c = oc.sqrMagnitude - WorldRadius * WorldRadius;
            float disc = b * b - c;
            if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            // A ray starting inside the sphere is reported where it leaves, at the far root;
            // Unity's Physics.Raycast does not detect a collider that the ray starts inside.
            if (t < 0f) t = -b + Mathf.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            distance = t;
            normal = (ray.GetPoint(t) - WorldCenter).normalized;
            return true;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get
            {
                var size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return Physics.WorldBox(transform, new Bounds(center, size));
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// The box is always the unit box moved by the transform, whatever sharedMesh is, whereas
        /// Unity's MeshCollider takes its bounds from the mesh.
        /// </summary>
        public override Bounds bounds => Physics.WorldBox(transform, new Bounds(Vector3.zero, Vector3.one));
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// The body jumps to the new pose at once, whereas Unity moves a body given to MovePosition
        /// or MoveRotation during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        /// <summary>
        /// The force changes linearVelocity at once, even on a kinematic body, and nothing here
        /// moves the body by its velocity; Unity applies forces in the next simulation step and
        /// ignores them on kinematic bodies.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.VelocityChange: linearVelocity += force; break;
                case ForceMode.Impulse: linearVelocity += force / Mathf.Max(mass, 1e-6f); break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                default: linearVelocity += force / Mathf.Max(mass, 1e-6f) * Time.fixedDeltaTime; break;
            }
        }
        public void Sleep() { linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { }
        public bool IsSleeping() => linearVelocity == Vector3.zero && angularVelocity == Vector3.zero;
    }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    // Queries over the colliders there are, as real geometry (boxes, spheres; other shapes by their box).
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        internal static void Reset() { gravity = new Vector3(0f, -9.81f, 0f); queriesHitTriggers = true; }

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var o in Object.LiveObjects())
                if (o is Collider c && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy
                    && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))))
                    yield return c;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var r = new List<Collider>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) r.Add(c);
            return r.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results) => OverlapSphereNonAlloc(position, radius, results, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) => OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) => Raycast(origin, direction, out _, float.PositiveInfinity, DefaultRaycastLayers);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(origin, direction, out _, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray) => Raycast(ray, out _, float.PositiveInfinity, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Cast(ray, maxDistance, out var d, out var n) && (!any || d < hitInfo.distance))
                {
                    any = true;
                    hitInfo = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, m_Collider = c };
                }
            return any;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var r = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, QueryTriggerInteraction.UseGlobal))
                if (c.Cast(ray, maxDistance, out var d, out var n)) r.Add(new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, m_Collider = c });
            return r.ToArray();
        }

        // The world box around a local box moved by a transform.
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            if (t == null) return local;
            var min = Vector3.positiveInfinity; var max = Vector3.negativeInfinity;
            var lo = local.min; var hi = local.max;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                min = Vector3.Min(min, p); max = Vector3.Max(max, p);
            }
            var b = new Bounds(); b.SetMinMax(min, max); return b;
        }

        // Slab test of a ray against a box; a ray starting inside hits at distance 0.
        internal static bool RayBox(Ray ray, Bounds b, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            float tmin = 0f, tmax = maxDistance;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i], lo = b.min[i], hi = b.max[i];
                if (Math.Abs(d) < 1e-9f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                float s = -1f;
                if (t1 > t2) { var x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            distance = tmin;
            // Unity's Physics.Raycast does not report a collider that the ray starts inside, while
            // this stub reports it with a normal pointing back along the ray.
            if (axis >= 0) { var n = Vector3.zero; n[axis] = sign; normal = n; }
            else normal = -ray.direction;
            return true;
        }
    }

    public static class ScreenCapture
    {
        // Each path asked for (a stand-in record); a blank picture of the screen's size is written there.
        public static readonly List<string> Captured = new List<string>();
        internal static void Reset() => Captured.Clear();
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        /// <summary>
        /// superSize is ignored and the file is written at once, whereas Unity captures the
        /// rendered frame at the end of the frame, at superSize times the screen resolution.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            Captured.Add(filename);
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            try { System.IO.File.WriteAllBytes(filename, t.EncodeToPNG()); }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message); }
            finally { Object.DestroyImmediate(t); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
