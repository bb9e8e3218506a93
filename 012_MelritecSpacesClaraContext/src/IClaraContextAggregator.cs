using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Abstraction over the runtime context aggregator, so callers don't depend
    /// on the concrete aggregator type.
    /// </summary>
    public interface IClaraContextAggregator
    {
        /// <summary>Registers an event stream provider with the aggregator</summary>
        void RegisterContextProvider(ClaraContextProvider provider);

        /// <summary>Unregisters an event stream provider from the aggregator</summary>
        void UnregisterContextProvider(ClaraContextProvider provider);

        /// <summary>Builds the complete runtime context string for Clara</summary>
        string BuildRuntimeContext();

        /// <summary>Returns the single text parts (world/situation/tools), e.g. for separate deployment</summary>
        RuntimeContextParts BuildRuntimeContextParts();

        /// <summary>Returns the context sliced into named channels for flexible deployment (env vars / external LLM templates)</summary>
        ContextSlices GetContextSlices();
    }

    /// <summary>
    /// The channel-separable parts of the runtime context.
    /// </summary>
    public struct RuntimeContextParts
    {
        /// <summary>Available tools/LLM functions for the reasoning loop</summary>
        public string LocalFunctionTools;

        /// <summary>World facts: user context, session, workspace/lectures, object list</summary>
        public string World;

        /// <summary>Situation: focus, gaze, deictic resolution, event stream</summary>
        public string Situation;
    }
}
