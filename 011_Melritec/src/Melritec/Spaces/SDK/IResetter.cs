/*
 * Declares reset providers with immediate or delayed DoReset, and resetters that also list their
 * objects.
 */
namespace Melritec.Spaces.SDK
{
    public interface IResetProvider
    {
        public void DoReset();

        public void DoReset(float delay);

        public bool IsResetting { get; }
    }

    public interface IResetter : IResetProvider
    {
        public object[] ObjectsToReset { get; }
    }
}
