/*
 * Rotates its RectTransform about local Z at DegreesPerSecond using unscaled time, resetting to no
 * rotation whenever it is enabled.
 */
using UnityEngine;

namespace DallaTor.UI
{
    internal sealed class LoadingSpinner : MonoBehaviour
    {
        /// <summary>Rotation speed around Z in degrees per second; negative turns clockwise.</summary>
        public float DegreesPerSecond = -180f;

        private RectTransform _rect;

        private void Awake()
        {
            _rect = transform as RectTransform;
        }

        private void OnEnable()
        {
            if (_rect == null) _rect = transform as RectTransform;
            if (_rect != null) _rect.localRotation = Quaternion.identity;
        }

        private void Update()
        {
            if (_rect == null) return;
            // Does nothing on a plain Transform. At -180, a full turn takes two seconds.
            _rect.Rotate(0f, 0f, DegreesPerSecond * Time.unscaledDeltaTime, Space.Self);
        }
    }
}
