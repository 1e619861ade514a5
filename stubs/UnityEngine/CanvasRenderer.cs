// Stands in for Unity's UnityEngine.CanvasRenderer and Mesh: what a UI element hands over for drawing (colour, alpha, material), kept as data.
using System;

namespace UnityEngine
{
    // What a Graphic hands to be drawn: its colour, alpha, material and texture, and the alpha the CanvasGroups above give it.
    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        Color m_color = Color.white;
        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public bool hasMoved => false;
        public bool hasPopInstruction { get; set; }
        public int absoluteDepth => transform == null ? -1 : Depth(transform);
        public int relativeDepth => absoluteDepth;
        public int materialCount { get; set; }
        public int popMaterialCount { get; set; }
        public bool hasRectClipping { get; private set; }
        public Rect clipRect { get; private set; }
        internal Material m_material;
        internal Texture m_texture;

        static int Depth(Transform t) { int d = 0; for (var p = t; p != null; p = p.parent) d++; return d; }

        public void SetColor(Color color) => m_color = color;
        public Color GetColor() => m_color;
        public void SetAlpha(float alpha) => m_color.a = alpha;
        public float GetAlpha() => m_color.a;
        // The product of the alphas of the CanvasGroups above (up to one that ignores its parents).
        public float GetInheritedAlpha()
        {
            float a = 1f;
            for (var t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.gameObject.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    a *= g.alpha;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return a;
        }
        public void SetMaterial(Material material, int index) { m_material = material; materialCount = Math.Max(materialCount, index + 1); }
        public void SetMaterial(Material material, Texture texture) { m_material = material; m_texture = texture; materialCount = Math.Max(materialCount, 1); }
        public Material GetMaterial() => m_material;
        public Material GetMaterial(int index) => m_material;
        public void SetTexture(Texture texture) => m_texture = texture;
        public void SetAlphaTexture(Texture texture) { }
        public void EnableRectClipping(Rect rect) { hasRectClipping = true; clipRect = rect; }
        public void DisableRectClipping() { hasRectClipping = false; }
        public void Clear() { m_material = null; m_texture = null; materialCount = 0; }
        public void SetMesh(Mesh mesh) { }
    }

    // A list of vertices and triangles; the UI builds these for drawing, which does not happen here.
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; colors32 = new Color32[0]; uv = new Vector2[0]; bounds = default; }
        // The box around the vertices.
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }
}
