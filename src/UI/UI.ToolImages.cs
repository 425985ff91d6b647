/*
 * Keeps a texture and sprite created at runtime on a GameObject, and destroys both when they are
 * replaced or when the component is destroyed.
 */
using UnityEngine;

namespace DallaTor.UI
{
    // 持有运行时创建的纹理与精灵，随自身销毁一并释放。
    internal sealed class ToolImageSprite : MonoBehaviour
    {
        private Texture2D? _texture;
        private Sprite? _sprite;

        public void Adopt(Texture2D texture, Sprite sprite)
        {
            // The previous pair is released first, so adopting a new pair frees the old one.
            Release();
            _texture = texture;
            _sprite = sprite;
        }

        private void OnDestroy() => Release();

        private void Release()
        {
            // The sprite is destroyed before the texture it uses.
            if (_sprite != null)
            {
                UnityEngine.Object.Destroy(_sprite);
                _sprite = null;
            }
            if (_texture != null)
            {
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }
        }
    }
}
