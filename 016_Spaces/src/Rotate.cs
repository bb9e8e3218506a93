/*
 * Spins the object each frame by speed, in degrees per second about its local axes.
 */
using UnityEngine;

public class Rotate : MonoBehaviour
{
    public Vector3 speed;

    void Start()
    {
        
    }

    void Update()
    {
        transform.Rotate(speed * Time.deltaTime);
    }
}
