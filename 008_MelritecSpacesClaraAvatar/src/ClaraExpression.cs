/*
 * Facial expression names, numbered implicitly from 0 (Neutral) to 9 (Love).
 */
namespace Melritec.Spaces.Clara.Avatar
{
    public enum ClaraExpression
    {
        Neutral,
        Happy,
        Sad,
        Distrust,
        Wonder,
        Sleep,
        Disgust,
        Mischievous,
        Cry,
        Love 
    }
}
