/*
 * Plays the first clip whenever a collision's relative speed exceeds 0.3, with pitch varied
 * randomly by up to 30% and volume scaled by impact speed against maxCollisionSpeed.
 */
using UnityEngine;

public class CollisionSoundController : MonoBehaviour
{
    [SerializeField]
    private AudioSource source;
    [SerializeField]
    private AudioClip[] clips;
    [SerializeField]
    private float maxCollisionSpeed;

    private float volumeBuffer;
    private float pitchBuffer;

    // Start is called before the first frame update
    void Start()
    {
        volumeBuffer = source.volume;
        pitchBuffer = source.pitch;
    }

    void OnCollisionEnter(Collision collision)
    {
        if (collision.relativeVelocity.magnitude > 0.3)
        {
            // The values saved in Start are restored first, so the random pitch and the speed
            // scaling don't build up over successive hits.
            source.volume = volumeBuffer;
            source.pitch = pitchBuffer;
            source.pitch *= (1f + Random.Range(-0.3f, 0.3f)); //+/- 30% randomization
            // Example: impact speed 5 with maxCollisionSpeed 10 gives half the base volume; any
            // speed at or above 10 gives the full base volume.
            source.volume *= Mathf.Clamp(collision.relativeVelocity.magnitude, 0f, maxCollisionSpeed) / maxCollisionSpeed; //Scale velocity to volume
            source.PlayOneShot(clips[0]);
        }
    }
}
