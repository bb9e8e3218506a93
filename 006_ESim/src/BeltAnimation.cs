/*
 * Spins two pulleys and scrolls the belt texture each frame while isAnimating is set, which
 * Animate switches. Rotation rates come from bigPulleyRPM, and the small pulley turns faster by
 * the ratio of the diameters.
 */
using UnityEngine;

public class BeltAnimation : MonoBehaviour
{
    [SerializeField] private SkinnedMeshRenderer beltMeshRenderer;
    [SerializeField] private Transform bigPulley, smallPulley;
    [SerializeField] private float bigDiameter = 1f, smallDiameter = 0.8f;
    [SerializeField] private Vector3 axis = Vector3.right;

    public bool isAnimating;
    public float bigPulleyRPM = 60f;
    public float beltSpeedFactor = 1f;

    Material beltMat;

    void Awake()
    {
        // Reading material gives this renderer its own material instance, so offset changes touch
        // only this belt.
        if(beltMeshRenderer != null)
            beltMat = beltMeshRenderer.material;
    }

    void Update()
    {
        // Belt animation
        if (isAnimating)
        {
            // negative revolution per seconds
            float revolutionBig = -(bigPulleyRPM / 60) * 2 * Mathf.PI;
            // For example, 60 RPM gives -2π rad/s (-360°/s) for the big pulley and, with diameters
            // 1 and 0.8, -450°/s for the small one.
            float revolutionSmall = revolutionBig * (bigDiameter / smallDiameter);

            if (bigPulley != null)
                bigPulley.Rotate(axis, revolutionBig * Time.deltaTime * Mathf.Rad2Deg);
            if (smallPulley != null)
                smallPulley.Rotate(axis, revolutionSmall * Time.deltaTime * Mathf.Rad2Deg);

            if (beltMeshRenderer == null)
                return;
            // belt offset
            var deltaY = (Mathf.PI / 2) * bigDiameter * (bigPulleyRPM / 60) * beltSpeedFactor;
            beltMat.mainTextureOffset += Vector2.up * deltaY * Time.deltaTime;
            // Subtracts one full texture repeat once the offset passes 1, which keeps it from
            // growing without bound.
            if (beltMat.mainTextureOffset.y > 1)
            {
                beltMat.mainTextureOffset -= Vector2.up;
            }
        }
    }

    public void Animate(bool animate)
    {
        Debug.Log("animate!");
        isAnimating = animate;
    }
}
