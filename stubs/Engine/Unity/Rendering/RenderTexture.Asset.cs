// Stand-in for a RenderTexture made as an asset in the editor (a scene's blank texture): 256×256 with a 24-bit depth buffer.
namespace UnityEngine
{
    public partial class RenderTexture
    {
        RenderTexture() : this(256, 256, 24) { }
    }
}
