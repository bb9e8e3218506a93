/*
 * Contract for setting an avatar expression and reading whether it is speaking.
 */
namespace Melritec.Spaces.Clara.Avatar
{
    public interface IClaraAvatarController
    {
        void SetExpression(ClaraExpression expression);
        
        bool IsSpeaking {  get; }
    }
}
