// Stand-in for Animator (parameters and states are stored, nothing is animated), legacy Animation and clips.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6, Spine = 7, Chest = 8, Neck = 9, Head = 10,
        LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18,
        LeftToes = 19, RightToes = 20, LeftEye = 21, RightEye = 22, Jaw = 23,
        LeftThumbProximal = 24, LeftThumbIntermediate = 25, LeftThumbDistal = 26, LeftIndexProximal = 27, LeftIndexIntermediate = 28, LeftIndexDistal = 29,
        LeftMiddleProximal = 30, LeftMiddleIntermediate = 31, LeftMiddleDistal = 32, LeftRingProximal = 33, LeftRingIntermediate = 34, LeftRingDistal = 35,
        LeftLittleProximal = 36, LeftLittleIntermediate = 37, LeftLittleDistal = 38, RightThumbProximal = 39, RightThumbIntermediate = 40, RightThumbDistal = 41,
        RightIndexProximal = 42, RightIndexIntermediate = 43, RightIndexDistal = 44, RightMiddleProximal = 45, RightMiddleIntermediate = 46, RightMiddleDistal = 47,
        RightRingProximal = 48, RightRingIntermediate = 49, RightRingDistal = 50, RightLittleProximal = 51, RightLittleIntermediate = 52, RightLittleDistal = 53,
        UpperChest = 54, LastBone = 55
    }

    public partial class Motion : Object { public virtual float averageDuration => 0; public bool isLooping { get; set; } }

    public sealed partial class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
        public string stringParameter { get; set; }
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
    }

    public sealed partial class AnimationClip : Motion
    {
        [SerializeField] float m_Length = 1f;
        [SerializeField] float m_FrameRate = 60f;
        [SerializeField] bool m_Legacy;
        public float length { get => m_Length; set => m_Length = value; }
        public float frameRate { get => m_FrameRate; set => m_FrameRate = value; }
        public bool legacy { get => m_Legacy; set => m_Legacy = value; }
        public WrapMode wrapMode { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
        public override float averageDuration => m_Length;
        public AnimationClip() { Engine.AssetCreated(this); }
        /// <summary>
        /// This is an empty body here, so the object is not posed. Unity's SampleAnimation poses
        /// the GameObject at the given time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    /// <summary>A controller asset: the parameters and clips it declares (filled by whoever makes it, as the editor would).</summary>
    public partial class RuntimeAnimatorController : Object
    {
        public List<AnimatorControllerParameter> declaredParameters = new List<AnimatorControllerParameter>();
        public List<AnimationClip> declaredClips = new List<AnimationClip>();
        public AnimationClip[] animationClips => declaredClips.ToArray();
    }
    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<string, AnimationClip> overrides = new Dictionary<string, AnimationClip>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public AnimationClip this[string name] { get => overrides.TryGetValue(name, out var c) ? c : null; set => overrides[name] = value; }
        public AnimationClip this[AnimationClip clip] { get => this[clip.name]; set => this[clip.name] = value; }
        public int overridesCount => overrides.Count;
    }

    public partial class Avatar : Object
    {
        public bool isHuman { get; set; } = true;
        public bool isValid { get; set; } = true;
    }

    public struct AnimatorStateInfo
    {
        internal string m_Name;
        internal int m_Hash;
        internal float m_NormalizedTime, m_Length;
        internal bool m_Loop;
        public bool IsName(string name) => name == m_Name || Animator.StringToHash(name) == m_Hash || (m_Name != null && m_Name.EndsWith("." + name));
        /// <summary>
        /// This always returns false here. Unity's IsTag returns true when the state's tag matches.
        /// </summary>
        public bool IsTag(string tag) => false;
        public int fullPathHash => m_Hash;
        /// <summary>
        /// fullPathHash, shortNameHash and nameHash all give the hash of the same stored name here.
        /// In Unity, fullPathHash hashes the layer-qualified path while shortNameHash hashes only
        /// the state name.
        /// </summary>
        public int shortNameHash => m_Hash;
        public int nameHash => m_Hash;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => 1f;
        public bool loop => m_Loop;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public partial class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController m_Controller;
        [SerializeField] Avatar m_Avatar;
        [SerializeField] bool m_ApplyRootMotion;
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly Dictionary<int, string> names = new Dictionary<int, string>();
        readonly HashSet<int> triggers = new HashSet<int>();
        readonly Dictionary<int, (string state, double start)> layerStates = new Dictionary<int, (string, double)>();
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        readonly Dictionary<AvatarIKGoal, (Vector3 pos, Quaternion rot, float posW, float rotW)> ik = new Dictionary<AvatarIKGoal, (Vector3, Quaternion, float, float)>();

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set => m_Controller = value; }
        public Avatar avatar { get => m_Avatar; set => m_Avatar = value; }
        public bool applyRootMotion { get => m_ApplyRootMotion; set => m_ApplyRootMotion = value; }
        public bool isHuman => m_Avatar != null && m_Avatar.isHuman;
        public bool isInitialized => isActiveAndEnabled && m_Controller != null;
        public bool hasBoundPlayables => m_Controller != null;
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool logWarnings { get; set; } = true;
        public bool fireEvents { get; set; } = true;
        /// <summary>
        /// Here the layer count comes from the highest layer index given to SetLayerWeight, plus
        /// one. Unity's count comes from the controller's layers.
        /// </summary>
        public int layerCount => Math.Max(1, layerWeights.Count == 0 ? 1 : layerWeights.Keys.Max() + 1);
        /// <summary>
        /// Root motion is not simulated, so deltaPosition, deltaRotation and velocity stay zero or
        /// identity here. Unity derives them from the animation.
        /// </summary>
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;
        public Vector3 velocity => Vector3.zero;
        public Vector3 bodyPosition { get; set; }
        public Quaternion bodyRotation { get; set; } = Quaternion.identity;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return h;
            }
        }

        int Key(string name) { int h = StringToHash(name); names[h] = name; return h; }
        T Get<T>(int id, T fallback)
        {
            if (values.TryGetValue(id, out var v) && v is T t) return t;
            var p = m_Controller?.declaredParameters.FirstOrDefault(x => x.nameHash == id);
            if (p != null)
            {
                object d = p.type == AnimatorControllerParameterType.Float ? (object)p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : (object)p.defaultBool;
                if (d is T dt) return dt;
            }
            return fallback;
        }

        public void SetFloat(string name, float value) => values[Key(name)] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        /// <summary>
        /// The damped overloads set the value at once and ignore dampTime. Unity's overloads move
        /// the parameter toward the value over time.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => Get(Key(name), 0f);
        public float GetFloat(int id) => Get(id, 0f);
        public void SetBool(string name, bool value) => values[Key(name)] = value;
        public void SetBool(int id, bool value) => values[id] = value;
        public bool GetBool(string name) => Get(Key(name), false);
        public bool GetBool(int id) => Get(id, false);
        public void SetInteger(string name, int value) => values[Key(name)] = value;
        public void SetInteger(int id, int value) => values[id] = value;
        public int GetInteger(string name) => Get(Key(name), 0);
        public int GetInteger(int id) => Get(id, 0);
        public void SetTrigger(string name) => triggers.Add(Key(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(Key(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        /// <summary>Whether a trigger was set and not yet reset (there is no state machine here to consume it).</summary>
        public bool IsTriggerSet(string name) => triggers.Contains(StringToHash(name));
        public bool IsParameterControlledByCurve(string name) => false;

        /// <summary>The controller's parameters, plus any the code set that it does not declare.</summary>
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>(m_Controller?.declaredParameters ?? new List<AnimatorControllerParameter>());
                foreach (var kv in values)
                    if (!list.Any(p => p.nameHash == kv.Key) && names.TryGetValue(kv.Key, out var n))
                        list.Add(new AnimatorControllerParameter { name = n, type = kv.Value is float ? AnimatorControllerParameterType.Float : kv.Value is int ? AnimatorControllerParameterType.Int : AnimatorControllerParameterType.Bool });
                foreach (var t in triggers)
                    if (!list.Any(p => p.nameHash == t) && names.TryGetValue(t, out var n))
                        list.Add(new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Trigger });
                return list.ToArray();
            }
        }
        public int parameterCount => parameters.Length;
        public AnimatorControllerParameter GetParameter(int index) => parameters[index];

        public void Play(string stateName) => Play(stateName, -1, 0f);
        public void Play(string stateName, int layer) => Play(stateName, layer, 0f);
        public void Play(string stateName, int layer, float normalizedTime)
        {
            int l = Math.Max(0, layer);
            layerStates[l] = (stateName, Time.timeAsDouble - normalizedTime * ClipLength(stateName));
        }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) => Play(names.TryGetValue(stateNameHash, out var n) ? n : "#" + stateNameHash, layer, normalizedTime);
        /// <summary>
        /// Each CrossFade switches the state at once, and IsInTransition always reports false.
        /// Unity blends over the transition duration and reports true while it does.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => Play(stateName, layer);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) => Play(stateName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(stateName);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => Play(stateName, layer);
        /// <summary>The state the code last played on the layer ("" when none).</summary>
        public string CurrentStateName(int layer = 0) => layerStates.TryGetValue(layer, out var s) ? s.state : "";

        float ClipLength(string state)
        {
            var clip = m_Controller?.declaredClips.FirstOrDefault(c => c.name == state);
            return clip != null ? clip.length : 1f;
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!layerStates.TryGetValue(layerIndex, out var s)) return new AnimatorStateInfo { m_Name = "", m_Length = 1f };
            float len = ClipLength(s.state);
            return new AnimatorStateInfo { m_Name = s.state, m_Hash = StringToHash(s.state), m_Length = len, m_NormalizedTime = (float)((Time.timeAsDouble - s.start) * speed / len) };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_Name = "" };
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var clip = layerStates.TryGetValue(layerIndex, out var s) ? m_Controller?.declaredClips.FirstOrDefault(c => c.name == s.state) : null;
            return clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = clip, weight = 1f } };
        }
        /// <summary>
        /// HasState always returns true here, even for unknown IDs. Unity returns false for a state
        /// the layer lacks.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => true;
        /// <summary>
        /// Unlike Unity, which looks the name up in the controller's layers, GetLayerIndex here
        /// always gives -1, and GetLayerName gives a made-up "Layer n".
        /// </summary>
        public int GetLayerIndex(string layerName) => -1;
        public string GetLayerName(int layerIndex) => "Layer " + layerIndex;
        public float GetLayerWeight(int layerIndex) => layerWeights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;
        public void Rebind() { values.Clear(); triggers.Clear(); layerStates.Clear(); }
        public void Update(float deltaTime) { }
        public void StopPlayback() { }
        public void WriteDefaultValues() { }

        /// <summary>A bone of the humanoid rig: the descendant named after the bone (also "prefix:Bone"), or a mapped name.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string bone = humanBoneId.ToString();
            BoneNames.TryGetValue(humanBoneId, out var alias);
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                int colon = n.LastIndexOf(':');
                if (colon >= 0) n = n.Substring(colon + 1);
                if (n == bone || (alias != null && n == alias)) return t;
            }
            return null;
        }
        /// <summary>Other names rigs give the humanoid bones (e.g. the avatar library's "Spine2").</summary>
        public static readonly Dictionary<HumanBodyBones, string> BoneNames = new Dictionary<HumanBodyBones, string>
        {
            { HumanBodyBones.Chest, "Spine1" }, { HumanBodyBones.UpperChest, "Spine2" }, { HumanBodyBones.LeftUpperArm, "LeftArm" }, { HumanBodyBones.RightUpperArm, "RightArm" },
            { HumanBodyBones.LeftLowerArm, "LeftForeArm" }, { HumanBodyBones.RightLowerArm, "RightForeArm" }, { HumanBodyBones.LeftUpperLeg, "LeftUpLeg" }, { HumanBodyBones.RightUpperLeg, "RightUpLeg" },
            { HumanBodyBones.LeftLowerLeg, "LeftLeg" }, { HumanBodyBones.RightLowerLeg, "RightLeg" }, { HumanBodyBones.LeftToes, "LeftToeBase" }, { HumanBodyBones.RightToes, "RightToeBase" },
        };

        public void SetLookAtPosition(Vector3 lookAtPosition) { LookAtPosition = lookAtPosition; }
        public void SetLookAtWeight(float weight) { LookAtWeight = weight; }
        public void SetLookAtWeight(float weight, float bodyWeight) { LookAtWeight = weight; }
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight) { LookAtWeight = weight; }
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight) { LookAtWeight = weight; }
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) { LookAtWeight = weight; }
        /// <summary>The last look-at target and weight the code set (IK is not solved here).</summary>
        public Vector3 LookAtPosition { get; private set; }
        public float LookAtWeight { get; private set; }
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { var e = IK(goal); ik[goal] = (goalPosition, e.rot, e.posW, e.rotW); }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { var e = IK(goal); ik[goal] = (e.pos, goalRotation, e.posW, e.rotW); }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { var e = IK(goal); ik[goal] = (e.pos, e.rot, value, e.rotW); }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { var e = IK(goal); ik[goal] = (e.pos, e.rot, e.posW, value); }
        public Vector3 GetIKPosition(AvatarIKGoal goal) => IK(goal).pos;
        public Quaternion GetIKRotation(AvatarIKGoal goal) => IK(goal).rot;
        (Vector3 pos, Quaternion rot, float posW, float rotW) IK(AvatarIKGoal goal) => ik.TryGetValue(goal, out var e) ? e : (Vector3.zero, Quaternion.identity, 0f, 0f);
    }

    public sealed partial class AnimationState : TrackedReference
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float normalizedTime { get; set; }
        public float length => clip != null ? clip.length : 0f;
        public float weight { get; set; } = 1f;
        public bool enabled { get; set; }
        public WrapMode wrapMode { get; set; }
    }
    public partial class TrackedReference { }

    /// <summary>Legacy Animation: plays its clips for their length in game time.</summary>
    public sealed partial class Animation : Behaviour, IEnumerable
    {
        [SerializeField] AnimationClip m_Clip;
        [SerializeField] bool m_PlayAutomatically = true;
        readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
        string m_Playing;
        double m_Start;

        public AnimationClip clip { get => m_Clip; set => m_Clip = value; }
        public bool playAutomatically { get => m_PlayAutomatically; set => m_PlayAutomatically = value; }
        public WrapMode wrapMode { get; set; }
        public int GetClipCount() => clips.Count + (m_Clip != null && !clips.ContainsValue(m_Clip) ? 1 : 0);
        public void AddClip(AnimationClip clip, string newName) => clips[newName] = clip;
        public void RemoveClip(string clipName) => clips.Remove(clipName);
        /// <summary>
        /// Each lookup returns a new AnimationState. Setting speed, time or weight on it therefore
        /// does not change playback here, unlike Unity's persistent states.
        /// </summary>
        public AnimationState this[string name] => new AnimationState { name = name, clip = Clip(name) };
        AnimationClip Clip(string name) => name == null ? m_Clip : clips.TryGetValue(name, out var c) ? c : (m_Clip != null && m_Clip.name == name ? m_Clip : null);
        public bool Play() => Play(null);
        public bool Play(PlayMode mode) => Play(null);
        public bool Play(string animation) { var c = Clip(animation); if (c == null) return false; m_Playing = animation ?? c.name; m_Start = Time.timeAsDouble; return true; }
        public bool Play(string animation, PlayMode mode) => Play(animation);
        public void CrossFade(string animation) => Play(animation);
        public void CrossFade(string animation, float fadeLength) => Play(animation);
        public void Stop() { m_Playing = null; }
        public void Stop(string name) { if (m_Playing == name) m_Playing = null; }
        public bool isPlaying
        {
            get
            {
                if (m_Playing == null) return false;
                var c = Clip(m_Playing) ?? m_Clip;
                if (c == null || (c.wrapMode != WrapMode.Loop && wrapMode != WrapMode.Loop && Time.timeAsDouble - m_Start >= c.length)) { m_Playing = null; return false; }
                return true;
            }
        }
        public bool IsPlaying(string name) => isPlaying && m_Playing == name;
        public void Sample() { }
        internal override void EngineEnable() { if (m_PlayAutomatically && m_Clip != null) Play(); }
        public IEnumerator GetEnumerator() => clips.Keys.Select(k => this[k]).GetEnumerator();
    }
}
