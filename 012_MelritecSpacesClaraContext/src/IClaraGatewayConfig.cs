using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Abstraction for the Clara Gateway's global configuration.
    /// Implemented by ClaraConfiguration asset in the project (ScriptableObject).
    /// </summary>
    public interface IClaraGatewayConfig
    {
        /// <summary>The Gateway URL (e.g. http://localhost:3002/api/chat)</summary>
        string ClaraGatewayUrl { get; }

        /// <summary>The Clara Gateway API key (sk_clara_api_*)</summary>
        string ClaraGatewayApiKey { get; }

        /// <summary>Spaces Backend URL (e.g. https://backend.example/api)</summary>
        string SpacesBackendUrl { get; }

        /// <summary>Optional user uuid for non-user bound processes</summary>
        string SpacesUserUuid { get; }

        /// <summary>Optional content id for non-user bound processes</summary>
        string CurrentContentId { get; }

        /// <summary>Optional workspace id for non-user bound processes</summary>
        string CurrentWorkspaceId { get; }
    }
}
