// Stand-in for RenderTexture and a camera's target texture: a render fills the target with the camera's background colour (no geometry is drawn); ReadPixels copies from the active render texture.
namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
        static RenderTexture s_Active;
        [SerializeField] internal Color32[] m_Pixels = new Color32[0];
        [SerializeField] int m_Depth;

        public RenderTexture(int width, int height, int depth)
        {
            m_Width = width; m_Height = height; m_Depth = depth;
            m_Pixels = new Color32[width * height];
            Engine.AssetCreated(this);
        }

        public int depth { get => m_Depth; set => m_Depth = value; }
        public bool IsCreated() => true;
        public bool Create() => true;
        public void Release() { }

        /// <summary>Where ReadPixels reads from; null: the screen.</summary>
        public static RenderTexture active { get => s_Active; set => s_Active = value; }

        internal void Fill(Color32 color) { for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = color; }
    }

    public sealed partial class Camera
    {
        [SerializeField] RenderTexture m_TargetTexture;
        public RenderTexture targetTexture { get => m_TargetTexture; set => m_TargetTexture = value; }

        partial void RenderTarget();
        // Clears the target to the background colour (a solid-colour clear; skybox and depth clears leave it black).
        partial void RenderTarget()
        {
            if (m_TargetTexture == null) return;
            Color c = clearFlags == CameraClearFlags.SolidColor ? backgroundColor : Color.black;
            m_TargetTexture.Fill(new Color(c.r, c.g, c.b, 1f));
        }
    }

    public sealed partial class Texture2D
    {
        /// <summary>Copies the source rectangle of the active render texture (the screen, black, when none) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    Color32 c = new Color32(0, 0, 0, 255);
                    if (from != null && sx >= 0 && sy >= 0 && sx < from.width && sy < from.height) c = from.m_Pixels[sy * from.width + sx];
                    m_Pixels[dy * m_Width + dx] = c;
                }
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadPixels(source, destX, destY);
    }
}
