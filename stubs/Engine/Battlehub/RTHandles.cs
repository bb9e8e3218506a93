// Stand-in for the runtime editor's scene window component (Battlehub.RTHandles): where its camera stands.
using UnityEngine;

namespace Battlehub.RTHandles
{
    public partial class RuntimeSceneComponent : MonoBehaviour
    {
        [SerializeField] Camera m_Camera;
        [SerializeField] Vector3 m_CameraPosition;

        /// <summary>The scene camera's position; setting it moves the camera there.</summary>
        public Vector3 CameraPosition
        {
            get => m_Camera != null ? m_Camera.transform.position : m_CameraPosition;
            set { m_CameraPosition = value; if (m_Camera != null) m_Camera.transform.position = value; }
        }
    }
}
