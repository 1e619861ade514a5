// Stands in for TextMeshPro's TMPro.ShaderUtilities: the ids of the TextMeshPro shader properties, from Shader.PropertyToID.
using UnityEngine;

namespace TMPro
{
    public static class ShaderUtilities
    {
        public static int ID_UnderlayColor => Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetY => Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlaySoftness => Shader.PropertyToID("_UnderlaySoftness");
    }
}
