using UnityEngine;
using Pritatec; 

public class Kettenantriebe_StehlagerDisplacement : MonoBehaviour
{
    [SerializeField] private KinematicPullable stehlagerPullable;
    
    private void Start()
    {
        if (stehlagerPullable == null)
        {
            stehlagerPullable = GetComponent<KinematicPullable>();
        }
    }

    // Determine if the KinematicPullable is being pulled and then released
    public bool CheckIfPulledAndReleased()
    {
        // Check if the KinematicPullable was being pulled and then released
        if (stehlagerPullable.IsGrabbed == false && stehlagerPullable.maxDistance == stehlagerPullable.distance)
        {
            // The KinematicPullable was being pulled and then released
            return true;
        }
        
        // The KinematicPullable was not being pulled and released
        return false;
    }
    
}
