using System.Collections.Generic;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// AnimCancel provides a critical 'snap back' before animations evaluate. Since
    /// animations are written directly to transforms and can fail to restore the original
    /// value when the animation no longer has control, this ensures nothing is amiss. Using
    /// *forced* and * completely clearing the animation after every evaluation can solve some
    /// of these issues, but produces the jerky stutter when the animation should blend between
    /// controlled transform changes. That is why the AnimCancel exists. :)
    /// </summary>
    [System.Serializable]
    public class AnimCancel
    {
        public Transform bone;
        public Vector3 pos;
        public Quaternion rot;
        public Vector3 scl;

        /// <summary>
        /// Leaves bone null, so Capture and Overwrite throw until a bone is assigned. The stored
        /// pose defaults to zero position, identity rotation and unit scale.
        /// </summary>
        public AnimCancel()
        {
            bone = null;
            pos = Vector3.zero;
            rot = Quaternion.identity;
            scl = Vector3.one;
        }

        /// <summary>
        /// Captures straight away, so bone must be non-null and the snapshot is the bone's local
        /// pose at construction time.
        /// </summary>
        public AnimCancel(Transform bone)
        {
            this.bone = bone;
            Capture();
        }

        /// <summary>
        /// Capture the current pos/rot/scl of the bone.
        /// </summary>
        public void Capture()
        {
            pos = bone.localPosition;
            rot = bone.localRotation;
            scl = bone.localScale;
        }

        /// <summary>
        /// Write the captured pos/rot/scl values to the bone.
        /// </summary>
        public void Overwrite()
        {
            bone.localPosition = pos;
            bone.localRotation = rot;
            bone.localScale = scl;
        }
    }

    [System.Serializable]
    public class ProcTransOffset
    {
        public List<Transform> trans;
        public List<Quaternion> offset;

        public ProcTransOffset()
        {
            trans = new List<Transform>();
            offset = new List<Quaternion>();
        }
    }

    [System.Serializable]
    public class ProcTrans
    {
        public List<Transform> trans;

        public ProcTrans()
        {
            trans = new List<Transform>();
        }
    }

    [System.Serializable]
    public class ProcVecs
    {
        public List<Vector3> vec;

        public ProcVecs()
        {
            vec = new List<Vector3>();
        }
    }

    [System.Serializable]
    public class ProcLLPair
    {
        public Vector3 pos;
        public int pairId;

        public ProcLLPair(Vector3 pos, int pairId)
        {
            this.pos = pos;
            this.pairId = pairId;
        }
    }

    [System.Serializable]
    public class ProcLLPairs
    {
        public List<ProcLLPair> pairs;

        public ProcLLPairs()
        {
            pairs = new List<ProcLLPair>();
        }
    }

    [System.Serializable]
    public class ProcDirection
    {
        public Vector3 vec;
        public Quaternion quat;

        public ProcDirection()
        {
            vec = new Vector3();
            quat = new Quaternion();
        }
    }

    [System.Serializable]
    public class ProcDirections
    {
        public List<ProcDirection> dir;

        public ProcDirections()
        {
            dir = new List<ProcDirection>();
        }
    }

    [System.Serializable]
    public class ProcFloats
    {
        public List<float> amt;

        public ProcFloats()
        {
            amt = new List<float>();
        }
    }
}
