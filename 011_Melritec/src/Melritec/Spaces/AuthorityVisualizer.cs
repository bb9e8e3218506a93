using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// This class implements some debugging capabilities that helps to identify objects that are currently have authority.
    /// It changes the color of the objects (using a material) when authority is removed or gained by a player.
    ///
    /// Whenever a player gains authority of an object, the material is changed.
    /// Whenever a player loses authority of an object, the material is reset or changed to default.
    /// 
    /// </summary>
    public class AuthorityVisualizer : MonoBehaviour
    {        
        [SerializeField]
        private Material material;
        private MeshRenderer renderer;
        private Material defaultMaterial;
        private SpacesNetworkIdentity identity;

        // Start is called before the first frame update
        void Start()
        {
            identity = GetComponent<SpacesNetworkIdentity>();
            renderer = GetComponentInChildren<MeshRenderer>();
            // Reading renderer.material makes a per-renderer instance, and the swap compares
            // against that instance.
            defaultMaterial = renderer.material;
        }

        // Update is called once per frame
        void Update()
        {
            // The material is only assigned when authority changes, so the material is not
            // reassigned every frame.
            if(identity.HasAuthority && renderer.material == defaultMaterial)
            {
                renderer.material = material;
            }
            else if (!identity.HasAuthority && renderer.material != defaultMaterial)
            {
                renderer.material = defaultMaterial;
            }
        }
    }
}
