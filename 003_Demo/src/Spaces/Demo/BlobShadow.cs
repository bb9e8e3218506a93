/*
 * Keeps a shadow object under a caster. The shadow follows the caster horizontally but stays at
 * its own starting height, shrinks as the caster rises, and fades in from a transparent toward an
 * opaque material once the caster falls below a threshold fraction of its height range. Start
 * records the height and the range, and Update repositions, rescales and re-levels the shadow each
 * frame.
 */
using UnityEngine;

namespace Spaces.Demo
{
    public class BlobShadow : MonoBehaviour
    {
        [Tooltip("Represents a threshold between the minimum and maximum height of the caster."
            +" The BlobShadow will start to blend in, when its caster is below this value.")]
        [SerializeField]
        [Range(0, 1)]
        private float alphaBlendingThreshold = 0.5f;

        [SerializeField]
        private GameObject caster;
        [Tooltip("If the pivot point of the caster is not centered, use the center of its BoxCollider instead.")]
        [SerializeField]
        private bool useBoxColliderCenter;

        [SerializeField]
        private float minScale;
        [SerializeField]
        private float maxScale;

        [SerializeField]
        private float casterMinHeight;
        [SerializeField]
        private float casterMaxHeight;

        [SerializeField]
        private Material trasparentMat;
        [SerializeField]
        private Material opaqueMat;

        private float yCoord;
        private float totalHeight;
        private Vector3 pos;
        private MeshRenderer MeshRenderer;
        private BoxCollider coll;


        void Start()
        {
            // casterMaxHeight must be greater than casterMinHeight, or the ratio below divides by
            // zero or runs backwards.
            totalHeight = casterMaxHeight - casterMinHeight;

            //Memorize own height
            yCoord = transform.position.y;

            //Correct height
            pos = caster.transform.position;
            pos.y = yCoord;
            transform.position = pos;

            if (useBoxColliderCenter)
            {
                coll = caster.GetComponent<BoxCollider>();
            }

            MeshRenderer = GetComponent<MeshRenderer>();

        }

        void Update()
        {
            if (useBoxColliderCenter)
            {
                // TransformPoint converts the collider's local center to world space, which
                // applies the caster's rotation and scale.
                pos = caster.transform.TransformPoint(coll.center);
            }
            else {
                pos = caster.transform.position;
            }

            pos.y = yCoord;
            transform.position = pos;

            transform.localScale = calculateScaleAndSetAlpha();

            // Resets the world rotation every frame, so the shadow stays aligned with the world
            // axes whatever the caster does.
            transform.rotation = Quaternion.identity;
        }

        public Vector3 calculateScaleAndSetAlpha()
        {
            // Height is taken from the caster's pivot even when useBoxColliderCenter is set.
            // Example: min 0, max 2, threshold 0.5, caster at y = 0.5 gives height 0.5, ratio 0.25
            // and blendout 1 − 0.5/1 = 0.5.
            float height = caster.transform.position.y - casterMinHeight;

            float ratio = height / totalHeight;
            float blendout = 1.0f - height / (totalHeight * alphaBlendingThreshold);

            if (ratio > alphaBlendingThreshold)
            {
                // Above the threshold, the transparent material is assigned outright.
                MeshRenderer.material = trasparentMat;
            }
            else
            {
                // blendout is 0 at the threshold and 1 at casterMinHeight, so the material moves
                // toward opaque as the caster comes down.
                MeshRenderer.material.Lerp(trasparentMat, opaqueMat, blendout);
            }

            // Ratio 0 gives maxScale and ratio 1 gives minScale. Vector3.Lerp clamps t, so heights
            // outside the range hold those limits.
            return Vector3.Lerp(Vector3.one * maxScale, Vector3.one * minScale, ratio);
        }
    }
}
