/*
 * Keeps a drawn housing image sized and placed around a bar, widened by a margin on each side, and
 * ties the housing's shown state and lifetime to this component on the bar. Attach adds or reuses
 * the component and places the housing at once. Reach swaps the margins and art scale. LateUpdate
 * re-places it every frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Keeps a bar's drawn housing placed and sized around the bar every frame, and shown,
    // hidden and destroyed along with it.
    internal sealed class BarHousing : MonoBehaviour
    {
        private RectTransform _bar;
        private RectTransform _housing;
        private Image _art;
        /// <summary>
        /// Margins past the bar: x left, y above, z right, w below.
        /// </summary>
        private Vector4 _reach;

        internal static BarHousing Attach(
            RectTransform bar, RectTransform housing, Vector4 reach)
        {
            var host = bar.gameObject;
            var follow = host.GetComponent<BarHousing>();
            if (follow == null) follow = host.AddComponent<BarHousing>();
            // A reused component drops its previous, different housing, so one housing follows
            // each bar.
            if (follow._housing != null && follow._housing != housing)
                Destroy(follow._housing.gameObject);
            follow._bar = bar;
            follow._housing = housing;
            follow._art = housing.GetComponent<Image>();
            follow._reach = reach;
            follow.Follow();
            return follow;
        }

        internal void Reach(Vector4 reach, float thinness)
        {
            _reach = reach;
            if (_art != null) _art.pixelsPerUnitMultiplier = thinness;
            Follow();
        }

        // Late, every frame, so the housing follows the bar after it has been moved.
        private void LateUpdate() => Follow();

        private void OnEnable()
        {
            if (_housing != null) _housing.gameObject.SetActive(true);
        }

        private void OnDisable()
        {
            if (_housing != null) _housing.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_housing != null) Destroy(_housing.gameObject);
        }

        private void Follow()
        {
            if (_bar == null || _housing == null) return;
            float left = _reach.x, up = _reach.y, right = _reach.z, down = _reach.w;
            var pivot = _bar.pivot;

            _housing.anchorMin = _bar.anchorMin;
            _housing.anchorMax = _bar.anchorMax;
            _housing.pivot = pivot;
            _housing.sizeDelta = _bar.sizeDelta + new Vector2(left + right, up + down);
            // With pivot 0.5, left 19 and right 24, the width grows 43 and the centre shifts
            // 0.5*43-19 = 2.5, so the housing reaches 19 left and 24 right.
            _housing.anchoredPosition = _bar.anchoredPosition + new Vector2(
                pivot.x * (left + right) - left,
                pivot.y * (up + down) - down);
        }
    }
}
