/*
 * Declares two release styles, NoChange and ShortEstimation, without behaviour.
 */
namespace Spaces.Demo
{
    public enum ReleaseStyle
    {
        NoChange,
        ShortEstimation
    }
}
