// Stand-in for the expression library's inspector helper data, bone part: flags for authored start/end poses and capture of the bone's current pose.
using System;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public partial class InspectorControllerHelperData
    {
        public bool inspIsSetStart;
        public bool inspIsSetEnd;
        /// <summary>The bone's pose when StoreBoneBase ran: the rest pose an offset is worked out from.</summary>
        [NonSerialized] public TformBase boneBase;

        public void StoreBoneBase()
        {
            if (bone != null) boneBase = Capture(bone);
        }

        /// <summary>The bone's current local pose becomes the start pose.</summary>
        public void StoreStartTform()
        {
            if (bone != null) startTform = Capture(bone);
        }

        static TformBase Capture(Transform t) => new TformBase(t.localPosition, t.localRotation, t.localScale);
    }
}
