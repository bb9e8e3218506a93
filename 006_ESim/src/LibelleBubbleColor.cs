using UnityEngine;

public class LibelleBubbleColor : MonoBehaviour
{
    [SerializeField] Renderer meshRenderer;
    [SerializeField] Material greenBubbleMaterial;
    [SerializeField] Material defaultMaterial;
    
    public float targetAngle = 15;
    public float tolerance = 1.5f;
    

    public void SetBubbleColor(float angle)
    {
        // Both bounds are exclusive; with 15 and 1.5 the bubble turns green only between 13.5 and
        // 16.5.
        if (angle < tolerance + targetAngle && angle > targetAngle-tolerance )
        {
            meshRenderer.material = greenBubbleMaterial;
        }
        else
        {
            meshRenderer.material = defaultMaterial;
        }
    }
}
