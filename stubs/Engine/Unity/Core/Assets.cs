// Stand-in for Unity's basic assets (Texture, Texture2D, Sprite): blank assets that hold their size and pixels.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public partial class Texture : Object
    {
        [SerializeField] internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        protected Texture() { }
    }

    public sealed partial class Texture2D : Texture
    {
        [SerializeField] internal Color32[] m_Pixels = new Color32[0];
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        /// <summary>
        /// Unity returns one shared white texture; this builds a new 4x4 texture on each get, so
        /// edits to one result never show in the next.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); var p = t.GetPixels32(); for (int i = 0; i < p.Length; i++) p[i] = Color.white; t.SetPixels32(p); return t; } }
        public static Texture2D blackTexture => new Texture2D(4, 4);

        Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width; m_Height = height; format = textureFormat;
            m_Pixels = new Color32[Math.Max(0, width * height)];
            Engine.AssetCreated(this);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, while Unity clamps or repeats them by
        /// wrapMode; for example, x = -1 reads column 0 even with Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels.Length == 0 ? Color.clear : (Color)m_Pixels[Mathf.Clamp(y, 0, m_Height - 1) * m_Width + Mathf.Clamp(x, 0, m_Width - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color; }
        public Color[] GetPixels() => Array.ConvertAll(m_Pixels, c => (Color)c);
        public void SetPixels(Color[] colors) => m_Pixels = Array.ConvertAll(colors, c => (Color32)c);
        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
        public void SetPixels32(Color32[] colors) => m_Pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Unity uploads the pixels to the GPU here, while these do nothing, because the pixel
        /// array is the only copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int width, int height) { m_Width = width; m_Height = height; m_Pixels = new Color32[width * height]; return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; return Reinitialize(width, height); }
        [Obsolete] public bool Resize(int width, int height) => Reinitialize(width, height);
    }

    public sealed partial class Sprite : Object
    {
        [SerializeField] Texture2D m_Texture;
        [SerializeField] Rect m_Rect;
        [SerializeField] Vector2 m_Pivot;
        [SerializeField] float m_PixelsPerUnit = 100f;

        Sprite() { }
        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public Rect textureRect => m_Rect;
        public Vector2 pivot => m_Pivot;
        public float pixelsPerUnit => m_PixelsPerUnit;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            var s = new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = pivot, m_PixelsPerUnit = pixelsPerUnit };
            Engine.AssetCreated(s);
            return s;
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit);
    }
}
