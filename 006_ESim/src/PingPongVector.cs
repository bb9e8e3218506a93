/*
 * Moves the object back and forth between its start and start plus direction; at speed 1 each leg
 * takes one second.
 */
using UnityEngine;

public class PingPongVector : MonoBehaviour
{
    public float speed = 1f;
    public Vector3 direction = Vector3.up;

    private Vector3 startPos;

    void Start()
    {
        startPos = transform.position;
    }

    void Update()
    {
        transform.position = startPos + Mathf.PingPong(Time.time * speed, 1) * direction;
    }
}
