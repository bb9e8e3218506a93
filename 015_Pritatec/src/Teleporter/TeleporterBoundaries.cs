using UnityEngine;

namespace Pritatec.Teleporter
{
    public class TeleporterBoundaries : MonoBehaviour
    {
        #region Static methods
        private static TeleporterBoundaries teleporterBoundaries;

        /// <summary>
        /// Returns true if there is no boundaries affecting that position
        /// </summary>
        /// <param name="destination"></param>
        /// <returns></returns>
        public static bool ValidateDestination(Vector3 destination)
        {
            // Found once and cached in a static, so only the first TeleporterBoundaries in the
            // scene is ever used.
            FindTeleportBoundaries();

            if (teleporterBoundaries != null)
            {
                // if you're still having trouble finding out what the exclude colliders are, you can turn on the gizmos and see the colliders that are active
                Collider[] excludeBoundaryCollidersCached = teleporterBoundaries.GetExcludeColliders();

                if (excludeBoundaryCollidersCached != null)
                {
                    for (int i = 0; i < excludeBoundaryCollidersCached.Length; i++)
                    {
                        // Null and inactive colliders are skipped, so toggling an exclude zone's
                        // object turns it on or off.
                        if (excludeBoundaryCollidersCached[i] != null && excludeBoundaryCollidersCached[i].gameObject.activeInHierarchy)
                        {
                            // you have to add a check for each collider you want to use for the exclude areas
                            if (excludeBoundaryCollidersCached[i] is BoxCollider boxCollider)
                            {
                                if (PointInOABB(destination, boxCollider))
                                {
                                    return false;
                                }
                            }
                            else if (excludeBoundaryCollidersCached[i] is CapsuleCollider capsuleCollider)
                            {
                                if (PointInOABB(destination, capsuleCollider))
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                Debug.LogError("[TeleporterBoundaries] Not supported Collider type found in " + excludeBoundaryCollidersCached[i].gameObject.name);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Works in the box's local space so rotation and scale are honored; points on a face count
        /// as outside.
        /// </summary>
        private static bool PointInOABB(Vector3 point, BoxCollider box)
        {
            point = box.transform.InverseTransformPoint(point) - box.center;

            float halfX = (box.size.x * 0.5f);
            float halfY = (box.size.y * 0.5f);
            float halfZ = (box.size.z * 0.5f);
            if (point.x < halfX && point.x > -halfX &&
               point.y < halfY && point.y > -halfY &&
               point.z < halfZ && point.z > -halfZ)
                return true;
            else
                return false;
        }

        // approximate check that a point is within a capsule's bounds and radius on the x,z plane
        private static bool PointInOABB(Vector3 point, CapsuleCollider capsule)
        {
            // Cheap world-space bounds test first; only points inside it get the radius check.
            if(!capsule.bounds.Contains(point))
            {
                return false;
            }

            point = capsule.transform.InverseTransformPoint(point) - capsule.center;

            // we're comparing x and z, so that it's comparing on a single plane for testing whether it's inside the capsule radius
            Vector2 pointV2 = new Vector2(point.x, point.z);
            Vector2 capsuleV2 = new Vector2(capsule.center.x, capsule.center.z);
            if (Vector2.SqrMagnitude(pointV2 - capsuleV2) < capsule.radius * capsule.radius)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Finds all Teleport Boundaries in the Scene
        /// </summary>
        private static void FindTeleportBoundaries()
        {
            if (teleporterBoundaries == null)
            {
                teleporterBoundaries = FindObjectOfType<TeleporterBoundaries>();
            }
        }
        #endregion

        #region Private properties
        [SerializeField] private GameObject[] AdditionalColliders;

        // having it as a private variable let's us use an Inspector-friendly array, and a performance-friendly array when finding them in the scene with FindObjectOfType
        private Collider[] excludeBoundaryCollidersCached;
        #endregion

        #region Public methods
        /// <summary>
        /// Gets the Colliders of this instance Excludes
        /// </summary>
        /// <returns></returns>
        public Collider[] GetExcludeColliders()
        {
            // if nothing's cached (i.e. this is the first time we're finding it in the scene), we need to add any possible child colliders
            if ((transform.childCount > 0 || (AdditionalColliders != null && AdditionalColliders.Length > 0)) && excludeBoundaryCollidersCached == null)
            {
                // We add any additonal collider inside a list
                System.Collections.Generic.List<Collider> additionalExcludeColliders = new System.Collections.Generic.List<Collider>();

                for (int i = 0, c = transform.childCount; i < c; i++)
                {
                    // A child without a Collider adds null, which ValidateDestination skips.
                    additionalExcludeColliders.Add(transform.GetChild(i).GetComponent<Collider>());
                }

                // Adds the manually assigned list of colliders to exclude from teleport
                for (int i = 0; i < AdditionalColliders.Length; i++)
                {
                    // Throws if an entry of AdditionalColliders is unassigned.
                    additionalExcludeColliders.Add(AdditionalColliders[i].GetComponent<Collider>());
                }
                // Cast the list of colliders into a Array of Colliders
                excludeBoundaryCollidersCached = additionalExcludeColliders.ToArray();
            }
            return excludeBoundaryCollidersCached;
        }
        #endregion
    }
}
