namespace Spaces.Utils
{
    /// <summary>
    /// The log helper some files alias Debug to (using Debug = Spaces.Utils.Debug); they log
    /// through UnityEngine.Debug directly, so it has no members of its own.
    /// </summary>
    public static class Debug
    {
    }
}
