/*
 * Each frame, speaker playback is mapped to a volume of 1, and silence to 0. That volume then
 * picks one sprite from an array split into equal slices, and the sprite is shown on the renderer.
 */
using UnityEngine;

namespace Melritec.Spaces.Voice
{
    public class SpacesVoiceVisualizer : MonoBehaviour {
        [SerializeField] Sprite[] sprites;
        [SerializeField] SpriteRenderer spriteRenderer;
        private float MicVolume;
        [SerializeField] Photon.Voice.Unity.Speaker speaker;

        void Awake()
        {
            // The renderer stays hidden until the first Update assigns a sprite and enables it.
            spriteRenderer.enabled = false;
        }
        // Start is called before the first frame update
        void Start()
        {
        }

        // Update is called once per frame
        void Update()
        {
            if (speaker.IsPlaying) {
                MicVolume = 1.0f;
            }
            else {
                MicVolume = 0.0f;
            }
            UpdateSpriteOnSpriteRenderer();
        }

        void UpdateSpriteOnSpriteRenderer()
        {
            spriteRenderer.sprite = GetSpriteByNormalizedVolume(MicVolume);
            spriteRenderer.enabled = true;
        }

        Sprite GetSpriteByNormalizedVolume(float volume)
        {
            // Each sprite covers an equal slice of 0..1. With four sprites, volume 0 returns
            // sprites[0] and volume 1 returns sprites[3].
            float spriteNormalizedSize = 1.0f / sprites.Length;

            for (int i = 0; i < sprites.Length; i++)
            {
                if (volume <= (i + 1) * spriteNormalizedSize) return sprites[i];
            }
            // Catches any volume the loop does not match, such as values above 1.
            return sprites[sprites.Length - 1];
        }
    }
}
