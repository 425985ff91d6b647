// Stand-in for Unity's rendering classes (Camera, textures, sprites, canvas), which cannot be had
// here. Nothing is drawn; a camera projects points for real, and Texture2D decodes and encodes
// images for real through the StbImageSharp and StbImageWriteSharp packages.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    /// <summary>Pixels are kept bottom row first, as Unity does.</summary>
    public partial class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        /// <summary>
        /// mipChain is ignored in this stub, unlike Unity, which gives the texture a mipmap chain
        /// when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        private void Resize(int w, int h)
        {
            this.width = w;
            this.height = h;
            _pixels = new Color32[w * h];
        }

        public Color32[] GetPixels32() { return (Color32[])_pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public Color32 GetPixel32(int x, int y) { return _pixels[y * width + x]; }

        /// <summary>
        /// Apply does nothing in this stub, unlike Unity, which uploads changed pixels to the GPU;
        /// reads and encodes here see SetPixels32 changes without it.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Decodes PNG or JPEG bytes and resizes the texture to the image.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
            {
                int src = (img.Height - 1 - y) * img.Width * 4;
                for (int x = 0; x < img.Width; x++, src += 4)
                    _pixels[y * img.Width + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
            }
            return true;
        }

        public byte[] EncodeToJPG(int quality)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new ImageWriter().WriteJpg(TopDownBytes(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
                return ms.ToArray();
            }
        }

        public byte[] EncodeToJPG() { return EncodeToJPG(75); }

        public byte[] EncodeToPNG()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new ImageWriter().WritePng(TopDownBytes(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }

        private byte[] TopDownBytes()
        {
            byte[] bytes = new byte[width * height * 4];
            int i = 0;
            for (int y = height - 1; y >= 0; y--)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = _pixels[y * width + x];
                    bytes[i++] = c.r; bytes[i++] = c.g; bytes[i++] = c.b; bytes[i++] = c.a;
                }
            return bytes;
        }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot); }

        /// <summary>
        /// pivot is dropped, and border always stays zero in this stub, unlike Unity, which keeps
        /// the pivot; the other overload also ignores pixelsPerUnit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : string.Empty };
        }
    }

    /// <summary>A camera: position and rotation from its transform, a perspective projection.</summary>
    public partial class Camera : Behaviour
    {
        private float _aspect = -1f;

        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>()) if (c.tag == "MainCamera") return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Both sizes are fixed, settable defaults in this stub, unlike Unity, where they are
        /// read-only and follow the screen or the target texture.
        /// </summary>
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;

        public float aspect
        {
            get { return _aspect > 0f ? _aspect : (float)pixelWidth / pixelHeight; }
            set { _aspect = value; }
        }

        public void ResetAspect() { _aspect = -1f; }

        /// <summary>x and y in 0..1 across the view (y up), z the distance along the view axis.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (Math.Abs(local.z) < 1e-6f) return new Vector3(0.5f, 0.5f, local.z);
            float tanHalf = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            float x = local.x / (local.z * tanHalf * aspect);
            float y = local.y / (local.z * tanHalf);
            return new Vector3(0.5f + x * 0.5f, 0.5f + y * 0.5f, local.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [System.Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public partial class Canvas : Behaviour
    {
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Rect pixelRect { get { return new Rect(0f, 0f, Screen.width, Screen.height); } }
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which runs pending canvas and layout updates at
        /// once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
}
