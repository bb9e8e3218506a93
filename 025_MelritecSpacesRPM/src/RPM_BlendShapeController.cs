/*
 * Drives three facial blend shapes on a SkinnedMeshRenderer by resolving their indices once and
 * then writing weights through them. Setup turns each entry's name into an index on the shared
 * mesh and disables the component if any name is missing. Start calls Setup, or a caller can pass
 * a mesh to Setup(mesh). Update runs a blink cycle that closes both eyes every blinkInterval
 * seconds for blinkDuration seconds, and SetMouthOpenValue lets other code set the mouth shape.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.RPM
{
    public class RPM_BlendShapeController : MonoBehaviour
    {
        //Arkit Blendshapes
        public enum BlendShapeTag
        {
            EYELEFTCLOSED,
            EYERIGHTCLOSED,
            MOUTOPEN
        }
        public class BlendShapeData
        {
            public BlendShapeTag tag;
            public string name;
            public int index;

            public BlendShapeData(BlendShapeTag tag, string name, int index = -1)
            {
                this.tag = tag;
                this.name = name;
                this.index = index;
            }
        }

        /// <summary>
        /// Index -1 means unresolved; Setup fills in the real indices, and SetBlendshape skips any
        /// tag still at -1.
        /// </summary>
        public List<BlendShapeData> blendshapes = new List<BlendShapeData>
        {
            new BlendShapeData(BlendShapeTag.EYELEFTCLOSED, "eyeBlinkLeft", -1),
            new BlendShapeData(BlendShapeTag.EYERIGHTCLOSED, "eyeBlinkRight", -1),
            new BlendShapeData(BlendShapeTag.MOUTOPEN, "mouthOpen", -1)
        };
        public SkinnedMeshRenderer blendshapeMesh;

        [Header("Eye Blinking")]
        [SerializeField] private bool enableEyeBlinking = true;
        [Tooltip("Seconds between each blinks.")]
        [SerializeField] private float blinkInterval = 4f;
        [Tooltip("Duration in seconds for how long the eyes are closed")]
        [SerializeField] private float blinkDuration = 0.2f;
        float lastTimeBlinked;
        bool eyesAreOpen = true;

        /// <summary>
        /// The mesh is replaced before indices are resolved because the parameterless Setup reads
        /// blendshapeMesh.
        /// </summary>
        public void Setup(SkinnedMeshRenderer mesh)
        {
            blendshapeMesh = mesh;
            Setup();
        }
        public void Setup()
        {
            foreach (BlendShapeData blendshape in blendshapes)
            {
                blendshape.index = GetBlendshapeIndex(blendshape.name, blendshapeMesh);
                if (blendshape.index == -1)
                {
                    Debug.LogWarning("This avatar is missing some blendshapes. Disable EyeBlinking.", this);
                    // The loop keeps going, so every missing name is logged and keeps -1.
                    // Disabling the component stops Update and therefore blinking, but the public
                    // setters still work.
                    enabled = false;
                }
            }
        }

        int GetBlendshapeIndex(string blendshapeName, SkinnedMeshRenderer mesh)
        {
            // GetBlendShapeIndex returns -1 when the mesh has no shape with that name, which is
            // the value Setup tests for.
            return mesh.sharedMesh.GetBlendShapeIndex(blendshapeName);
        }

        public void SetBlendshape(BlendShapeTag tag, float value)
        {
            // The entry is found by its tag on every call, not by its position in the list.
            int index = blendshapes.Find(x => x.tag == tag).index;
            if (index != -1)
            {
                blendshapeMesh.SetBlendShapeWeight(index, value);
            }
        }
        public float GetBlendshapeWeight(BlendShapeTag tag)
        {
            return blendshapeMesh.GetBlendShapeWeight(blendshapes.Find(x => x.tag == tag).index);
        }

        void Start()
        {
            Setup();
        }

        void Update()
        {
            // Nothing blinks until a mesh has been assigned.
            if (blendshapeMesh != null)
            {
                ManageEyeBlinking();
            }
        }

        private void OnDisable()
        {
            // Reopens the eyes so that a component disabled mid-blink does not leave them shut,
            // and resets the flag so the next enable starts from open.
            SetEyesClosedValue(0);
            eyesAreOpen = true;
            SetEyesClosedValue(0);
        }

        private void ManageEyeBlinking()
        {
            if (!enableEyeBlinking)
            {
                return;
            }
            // Worked example with the defaults: lastTimeBlinked starts at 0, so at Time.time 4 the
            // eyes close and lastTimeBlinked becomes 4. At 4.2 the second branch reopens them, and
            // the next close comes at 8, because the interval is counted from the moment the eyes
            // closed.
            if (eyesAreOpen && Time.time >= lastTimeBlinked + blinkInterval)
            {
                // Weight 100 means closed.
                SetEyesClosedValue(100);
                eyesAreOpen = false;
                lastTimeBlinked = Time.time;
            }
            else if (!eyesAreOpen && Time.time >= lastTimeBlinked + blinkDuration)
            {
                SetEyesClosedValue(0);
                eyesAreOpen = true;
            }
        }

        /// <summary>
        /// Value is passed straight to SetBlendShapeWeight, on the same scale as the 0 and 100 used
        /// above.
        /// </summary>
        private void SetEyesClosedValue(float value)
        {
            SetBlendshape(BlendShapeTag.EYELEFTCLOSED, value);
            SetBlendshape(BlendShapeTag.EYERIGHTCLOSED, value);
        }

        /// <summary>
        /// The value goes straight to SetBlendShapeWeight for the MOUTOPEN entry, on the same scale
        /// as the eye values.
        /// </summary>
        public void SetMouthOpenValue(float value)
        {
            SetBlendshape(BlendShapeTag.MOUTOPEN, value);
        }
    }
}
