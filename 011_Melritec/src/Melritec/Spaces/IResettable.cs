/*
 * Declares members to store the current state as original and reset an object.
 */
namespace Melritec.Spaces
{
    public interface IResettable
    {
        public bool IsResetting { get; }

        public void SetCurrentStateAsOriginal();

        public void ResetObject();
    }
}
