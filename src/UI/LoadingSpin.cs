using UnityEngine;

namespace DallaTor.UI
{
    /// <summary>
    /// Spins whatever transform it's on at a steady rate (clockwise) while enabled via
    /// SetSpinning — unscaled delta time so the game's pause never freezes an indicator.
    /// </summary>
    public sealed class LoadingSpin : MonoBehaviour
    {
        /// <summary>~1.6s per turn. Fast enough to read as a spinner, slow enough not to strobe.</summary>
        private const float DegreesPerSecond = 220f;

        private bool _spinning;

        public void SetSpinning(bool spinning)
        {
            // Repeating the current state does nothing, so calling SetSpinning(true) every frame
            // doesn't reset the rotation.
            if (_spinning == spinning) return;
            _spinning = spinning;
            // Re-snap to identity when stopping so a re-show doesn't resume mid-stride.
            if (!spinning) transform.localRotation = Quaternion.identity;
        }

        private void Update()
        {
            if (!_spinning) return;
            // A negative Z angle turns clockwise. At 60 fps this is about 3.7° per frame.
            transform.Rotate(0f, 0f, -DegreesPerSecond * Time.unscaledDeltaTime);
        }
    }
}
