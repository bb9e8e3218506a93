using Melritec.Spaces.ClaraContext;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// What the scene's gateway configuration holds until part 005 (whose customization loader implements
    /// IClaraGatewayConfig from the customization asset's claraGatewayUrl/claraGatewayApiKey fields) is in the build.
    /// Host scripts set the two fields to the gateway stand-in, e.g. http://127.0.0.1:5080/clara and local-key.
    /// </summary>
    public class ClaraGatewaySettings : MonoBehaviour, IClaraGatewayConfig
    {
        public string claraGatewayUrl;
        public string claraGatewayApiKey;

        public string ClaraGatewayUrl => claraGatewayUrl;
        public string ClaraGatewayApiKey => claraGatewayApiKey;
        public string SpacesBackendUrl => null;
        public string SpacesUserUuid => null;
        public string CurrentContentId => null;
        public string CurrentWorkspaceId => null;
    }
}
