/*
 * Enumerations naming avatar animation states and body animations, with ClaraBodyAnimation split
 * into two numbered ranges.
 */
namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Three states, where the default value 0 is Idle.
    /// </summary>
    public enum ClaraAnimationState
    {
        Idle,
        Moving,
        Talking,
    }

    public enum ClaraBodyAnimation
    {
        Angry,
        Cry,
        Thumb,
        Win,
        DontKnow,
        Hello,
        Laught,
        LookingFor,
        No,
        Reset,
        Pointing,
        Dance0,
        Dance1,
        Talk,
        Hit,
        Jump,
        FallFront,
        FallBack,
        /// <summary>
        /// Starts the second range, so Wave0 is 100 and TwistDance is 121, each 100 above the same
        /// name in ClaraHumanoidTestAnimation.
        /// </summary>
        Wave0 = 100,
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
        TwistDance,
    }
}
