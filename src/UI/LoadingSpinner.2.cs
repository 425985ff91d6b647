/*
 * Spins its RectTransform about Z at a steady rate using unscaled time, so it keeps turning while
 * timeScale is 0.
 */
using UnityEngine;

namespace DallaTor.UI
{

/// <summary>
/// 让所挂的 RectTransform 按 DegreesPerSecond 匀速旋转（不受 timeScale 影响）。
/// </summary>
internal sealed class LoadingSpinner : MonoBehaviour
{
    private RectTransform _rect;

    private void Awake()
    {
        _rect = transform as RectTransform;
    }

    private void OnEnable()
    {
        if (_rect == null) _rect = transform as RectTransform;
        // Each enable starts from upright. The default of -180 turns half a circle per second.
        if (_rect != null) _rect.localRotation = Quaternion.identity;
    }

    private void Update()
    {
        if (_rect == null) return;
        _rect.Rotate(0f, 0f, DegreesPerSecond * Time.unscaledDeltaTime, Space.Self);
    }

    public float DegreesPerSecond = -180f;
}

}
