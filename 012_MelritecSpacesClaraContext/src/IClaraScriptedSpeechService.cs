using System;
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Which context layers ClaraScriptedSpeech includes in the evaluation. Authors pick what
    /// the evaluating LLM may see; the flags just gate optional slices of the runtime context.
    /// Own History is off by default and must be opted into per event.
    /// </summary>
    [Flags]
    public enum ClaraScriptedContextLayers
    {
        /// <summary>
        /// Bit flags, so layers combine with |; keep each a distinct power of two.
        /// </summary>
        None        = 0,
        Session     = 1 << 0,
        Workspace   = 1 << 1,
        Functions   = 1 << 2,
        Objects     = 1 << 3,
        OwnHistory  = 1 << 4
    }

    /// <summary>
    /// Field names use snake_case to match an external slot naming; renaming them changes
    /// serialized keys.
    /// </summary>
    [Serializable]
    public class ContextSlices
    {
        public string user_context;
        public string session_context;
        public string object_list;
        public string[] object_ids;
        public string[] object_descriptions;
        public string event_stream;
        public string recent_visits;
        public string[] lecture_indices;
        public string[] lecture_titles;
        public string[] lecture_descriptions;
    }

    /// <summary>
    /// Request handed to IClaraScriptedSpeechService.Speak. Deliberately free of Unity-Clara
    /// platform types so the SDK-side implementation can build a pure TTS/chat payload.
    /// </summary>
    public class ClaraScriptedSpeechRequest
    {
        /// <summary>
        /// Callers drop requests whose instruction is empty or whitespace before building them.
        /// </summary>
        public string Instruction;
        /// <summary>DynamicData set on the component</summary>
        public string DynamicData;
        /// <summary>Optional rendered NPC conversation context (from scene conversation sources), null if none</summary>
        public string NpcConversationsContext;
        public ClaraScriptedContextLayers Layers;
        /// <summary>
        /// The world position of the triggering component, usable for routing such as
        /// ISpeechClipRouter.
        /// </summary>
        public Vector3 SourcePosition;
        /// <summary>If true, use Clara's default system prompt (persona + tool description) instead of the instruction-first default. Defaults to false; NPC targets always use their own persona.</summary>
        public bool IncludeDefaultSystemPrompt;
        /// <summary>Whether the Clara chat panel should open when the speech is delivered, so the response is visible even with the avatar hidden. Only effective in the Clara path; NPC targets handle their own chat visibility. Defaults to true.</summary>
        public bool OpenChat = true;
    }

    /// <summary>
    /// Implementations are found by scanning scene MonoBehaviours, so they must be components on an
    /// active object.
    /// </summary>
    public interface IClaraScriptedSpeechService
    {
        /// <summary>Sends the request and animates the response asynchronously; the host updates the log and TTS.</summary>
        void Speak(ClaraScriptedSpeechRequest request);
    }
}
