using System.Collections.Generic;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Interface for executing parsed Clara function calls.
    /// Implementations translate function calls into scene interactions.
    /// </summary>
    public interface IClaraFunctionExecutor
    {
        /// <summary>
        /// Execute a single function call
        /// </summary>
        void Execute(ClaraFunctionCall function);

        /// <summary>
        /// Execute multiple function calls in order
        /// </summary>
        void ExecuteAll(IEnumerable<ClaraFunctionCall> functions);

        /// <summary>
        /// Stop all active functions (e.g., pointing, animations)
        /// </summary>
        void StopAll();
    }
}
