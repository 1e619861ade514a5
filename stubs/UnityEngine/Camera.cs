// Stands in for Unity's UnityEngine.Camera and Ray: a viewpoint with real projection maths between world and screen; nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Plays Unity's camera with real projection maths and draws nothing. A world point is moved
    /// into camera space through the inverse of the transform's rotation. It is then divided by the
    /// half view size at its depth (from the field of view or the orthographic size, times the
    /// aspect) and mapped onto pixelRect. The screen, viewport and world conversions and the rays
    /// use the same mapping in reverse. Render only runs the static callbacks.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public struct Ray
    {
        Vector3 m_origin, m_direction;
        public Ray(Vector3 origin, Vector3 direction) { m_origin = origin; m_direction = direction.normalized; }
        public Vector3 origin { get => m_origin; set => m_origin = value; }
        public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
        public Vector3 GetPoint(float distance) => m_origin + m_direction * distance;
        public override string ToString() => $"Origin: {m_origin}, Dir: {m_direction}";
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        // The first enabled camera tagged "MainCamera".
        public static Camera main => Object.LiveObjects().OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public static Camera current { get; private set; }
        public static Camera[] allCameras => Object.LiveObjects().OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        // The viewport, as a part of the screen (0..1).
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect
        {
            get { float w = FullWidth, h = FullHeight; return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h); }
            set { float w = FullWidth, h = FullHeight; rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h); }
        }
        float FullWidth => targetTexture != null ? targetTexture.width : Screen.width;
        float FullHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        public float aspect { get => m_aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_aspect = value; }
        float? m_aspect;
        public void ResetAspect() => m_aspect = null;

        // Camera space looks down +Z; x and y cover -1..1 of the view at a given depth.
        Vector2 HalfExtent(float z) => orthographic
            ? new Vector2(orthographicSize * aspect, orthographicSize)
            : new Vector2(Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z * aspect, Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var p = Quaternion.Inverse(t.rotation) * (position - t.position);
            var e = HalfExtent(p.z);
            var pr = pixelRect;
            if (Math.Abs(e.x) < 1e-12f || Math.Abs(e.y) < 1e-12f) return new Vector3(pr.center.x, pr.center.y, p.z);
            return new Vector3(pr.x + (p.x / e.x + 1f) * 0.5f * pr.width, pr.y + (p.y / e.y + 1f) * 0.5f * pr.height, p.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var s = WorldToScreenPoint(position);
            var pr = pixelRect;
            return new Vector3((s.x - pr.x) / pr.width, (s.y - pr.y) / pr.height, s.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var pr = pixelRect;
            var e = HalfExtent(position.z);
            var local = new Vector3(((position.x - pr.x) / pr.width * 2f - 1f) * e.x, ((position.y - pr.y) / pr.height * 2f - 1f) * e.y, position.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var pr = pixelRect;
            return ScreenToWorldPoint(new Vector3(pr.x + position.x * pr.width, pr.y + position.y * pr.height, position.z));
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var pr = pixelRect;
            return new Vector3((position.x - pr.x) / pr.width, (position.y - pr.y) / pr.height, position.z);
        }
        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var pr = pixelRect;
            return new Vector3(pr.x + position.x * pr.width, pr.y + position.y * pr.height, position.z);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            if (orthographic)
            {
                var o = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
                return new Ray(o, transform.forward);
            }
            var far = ScreenToWorldPoint(new Vector3(pos.x, pos.y, 1f));
            return new Ray(transform.position, far - transform.position);
        }
        public Ray ViewportPointToRay(Vector3 pos) => ScreenPointToRay(ViewportToScreenPoint(pos));

        // Drawing: the callbacks run; there is no picture to make.
        public void Render()
        {
            current = this;
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
            current = null;
        }

        internal static void Reset() { onPreCull = null; onPreRender = null; onPostRender = null; current = null; }
    }
}
