/*
 * Humanoid test animation names numbered 0 to 21, each also in ClaraBodyAnimation 100 higher, for
 * example Victory is 12 here and 112 there.
 */
namespace Melritec.Spaces.Clara.Avatar
{
    public enum ClaraHumanoidTestAnimation
    {
        Wave0,
        Wave1,
        Wave2,
        Laughing,
        HeadShake,
        Nod,
        Shrug,
        Stumble,
        ThumbsDown,
        ThumbsDown2,
        ThumbsUp,
        ThumbsUp2,
        Victory,
        Yawn,
        ChickenDance,
        MarschinoStep,
        HipHop1,
        HipHop2,
        HipHop3,
        RumbaDance,
        SambaDance,
        TwistDance
    }
}
