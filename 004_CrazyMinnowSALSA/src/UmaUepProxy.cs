using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class UmaUepProxy : MonoBehaviour
    {
        [SerializeField]
        private UepPose[] poses;
        private bool isInitialized = false;

        [HideInInspector]
        public bool isPreviewing = false;

        public UmaUepProxy()
        {
            if (!isInitialized)
            {
                InitializeUmaUepPoses(BuiltInUepPoseDefs);                
            }
        }

        public UepPose[] Poses
        {
            get
            {
#if UNITY_5_0
                Debug.LogWarning("Using UMA UEP with Unity 5.0.#.\nUMA UEP uses a nested prefab/prefab variant structure and Unity support for this in versions earlier than 5.x.5 is somewhat buggy. Version 5.3.5 is known to work, but your mileage may vary.");
#endif
                return poses;
            }
        }

        /// <summary>
        /// Initialize the UMA UEP, populating poses with <named, biDirectional> values.
        /// </summary>
        /// <param name="poseDefs">The UMA UEP pose definitions.</param>
        public void InitializeUmaUepPoses(UepPoseDef[] poseDefs)
        {
            poses = new UepPose[poseDefs.Length];

            for (int i = 0; i < poses.Length; i++)
            {
                poses[i] = new UepPose(poseDefs[i].name, poseDefs[i].isBidirectional, 0f, false);
            }
            
            isInitialized = true;
        }

        /// <summary>
        /// Gets the pose mode ¿is bi-directional?
        /// </summary>
        /// <returns>Bool ¿is bi-directional?.</returns>
        /// <param name="poseIndex">The pose index.</param>
        public bool GetMode(int poseIndex)
        {
            return poses[poseIndex].biDirectional;
        }

        /// <summary>
        /// Gets the pose names.
        /// </summary>
        /// <returns>The pose names.</returns>
        public string[] GetPoseNames()
        {
            string[] poseNames = new string[poses.Length];

            for (int i = 0; i < poses.Length; i++)
            {
                poseNames[i] = poses[i].name;
            }

            return poseNames;
        }

        /// <summary>
        /// Gets the pose index.
        /// </summary>
        /// <returns>The pose index.</returns>
        /// <param name="poseName">Pose name.</param>
        public int GetPoseIndex(string poseName)
        {
            for (int i = 0; i < poses.Length; i++)
            {
                if (poses[i].name == poseName)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Clears the dirty flag on a pose.
        /// </summary>
        /// <param name="poseIndex">Pose index.</param>
        public void ClearDirty(int poseIndex)
        {
            poses[poseIndex].isDirty = false;
        }

        /// <summary>
        /// Sets the pose.
        /// </summary>
        /// <param name="poseIndex">Pose index.</param>
        /// <param name="amount">Pose amount.</param>
        public void SetPose(int poseIndex, float amount)
        {
            poses[poseIndex].amount = amount;
            poses[poseIndex].isDirty = true;
        }

        /// <summary>
        /// Sets the pose, but won't notify the internal UMA mesh builder.
        /// </summary>
        /// <param name="poseIndex">Pose index.</param>
        /// <param name="amount">Pose amount.</param>
        public void LooseSetPose(int poseIndex, float amount)
        {
            poses[poseIndex].amount = amount;
        }

        public class UepPose
        {
            public string name;
            public bool biDirectional;
            public float amount;
            public bool isDirty;

            public UepPose(string name, bool biDirectional, float amount, bool isDirty)
            {
                this.name = name;
                this.biDirectional = biDirectional;
                this.amount = amount;
                this.isDirty = isDirty;
            }
        }

        public class UepPoseDef
        {
            public string name;
            public bool isBidirectional;

            public UepPoseDef(string name, bool isBidirectional = false)
            {
                this.name = name;
                this.isBidirectional = isBidirectional;
            }
        }


        /// <summary>
        /// Built-in UEP poses as list.
        /// </summary>
        public static UepPoseDef[] BuiltInUepPoseDefs = new UepPoseDef[]
        {
#region Legacy UEP v1.10 Poses
            new UepPoseDef("neckUp_Down", true),                // 0
            new UepPoseDef("neckLeft_Right", true),             // 1
            new UepPoseDef("neckTiltLeft_Right", true),         // 2
            new UepPoseDef("headUp_Down", true),                // 3
            new UepPoseDef("headLeft_Right", true),             // 4
            new UepPoseDef("headTiltLeft_Right", true),         // 5
            new UepPoseDef("jawOpen_Close", true),              // 6
            new UepPoseDef("jawForward_Back", true),            // 7
            new UepPoseDef("jawLeft_Right", true),              // 8
            new UepPoseDef("mouthLeft_Right", true),            // 9
            new UepPoseDef("mouthUp_Down", true),               // 10
            new UepPoseDef("mouthNarrow_Pucker", true),         // 11
            new UepPoseDef("tongueOut", false),                 // 12
            new UepPoseDef("tongueCurl", false),                // 13
            new UepPoseDef("tongueUp_Down", true),              // 14
            new UepPoseDef("tongueLeft_Right", true),           // 15
            new UepPoseDef("tongueWide_Narrow", true),          // 16
            new UepPoseDef("leftMouthSmile_Frown", true),       // 17
            new UepPoseDef("rightMouthSmile_Frown", true),      // 18
            new UepPoseDef("leftLowerLipUp_Down", true),        // 19
            new UepPoseDef("rightLowerLipUp_Down", true),       // 20
            new UepPoseDef("leftUpperLipUp_Down", true),        // 21
            new UepPoseDef("rightUpperLipUp_Down", true),       // 22
            new UepPoseDef("leftCheekPuff_Squint", true),       // 23
            new UepPoseDef("rightCheekPuff_Squint", true),      // 24
            new UepPoseDef("noseSneer", false),                 // 25
            new UepPoseDef("leftEyeOpen_Close", true),          // 26
            new UepPoseDef("rightEyeOpen_Close", true),         // 27
            new UepPoseDef("leftEyeUp_Down", true),             // 28
            new UepPoseDef("rightEyeUp_Down", true),            // 29
            new UepPoseDef("leftEyeIn_Out", true),              // 30
            new UepPoseDef("rightEyeIn_Out", true),             // 31
            new UepPoseDef("browsIn", false),                   // 32
            new UepPoseDef("leftBrowUp_Down", true),            // 33
            new UepPoseDef("rightBrowUp_Down", true),           // 34
            new UepPoseDef("midBrowUp_Down", true),             // 35
#endregion
        };
    }
}
