// Stand-in for the avatar library's BodyType (which body an avatar was made with).
namespace ReadyPlayerMe.Core
{
    public enum BodyType { FullBody, HalfBody }
}
