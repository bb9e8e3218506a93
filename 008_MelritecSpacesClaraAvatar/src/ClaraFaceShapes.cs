/*
 * Enumerations of mouth and eye shapes for the avatar's face, in unprefixed and Humanoid-prefixed
 * sets that each number their values from zero on their own.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.Avatar
{
  
    public enum ClaraMouth
    {
        NormalSmile,
        BigSmileOpen,
        Frown,
        HorizontalLine,
        Circle,
        FrownTongue,
        WaveyLine,
        AngryJagged,
        SadWavey,
        OpenMouth,
    }

    public enum ClaraEyes
    {
        Dots,
        HalfCirclesTop,
        HalfCirclesBottom,
        HorizontalLines,
        Circles,
        X,
        Angry,
        AngryEyebrows,
        Sad,
        Hearts
    }

    /// <summary>
    /// Separate from ClaraMouth: OMouth is 3 here while 3 there is HorizontalLine, so a numeric
    /// value does not carry across sets.
    /// </summary>
    public enum ClaraHumanoidMouth
    {
        ClosedSmile,
        SlightlyOpenSmile,
        OpenSmile,
        OMouth,
        LippsPressed,
        BigOpenSmile,
        WWMouth,
        CircleMouth
    }

    public enum ClaraHumanoidEyes
    {
        BothOpen,
        BothClosed,
        RightWink,
        LeftWink,
        Cute,
        Hearts,
        SquintEyes,
        CircleEyes
    }

}
