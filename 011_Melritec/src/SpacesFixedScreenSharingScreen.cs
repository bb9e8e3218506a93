/*
 * Deactivates its own GameObject on Start. It also holds a size, fixed base dimensions and a
 * button transform.
 */
using UnityEngine;
using Melritec.Spaces;

public class SpacesFixedScreenSharingScreen : MonoBehaviour
{
    public float size = 1f;
    private readonly Vector2 baseDimensions = new(2.88f, 1.62f);
    public Transform vrStartButton;

    private void Start()
    {
        gameObject.SetActive(false);
    }
}
