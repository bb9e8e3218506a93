// Stand-in for the expression library's core data: pose data (TformBase), controller data, expressions, their components and inspector helper data.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CrazyMinnow.SALSA
{
    /// <summary>A local pose. A struct, so the default carries an all-zero (non-unit) rotation.</summary>
    [Serializable]
    public partial struct TformBase
    {
        public Vector3 pos;
        public Quaternion rot;
        public Vector3 scale;

        public TformBase(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            this.pos = pos;
            this.rot = rot;
            this.scale = scale;
        }
    }

    /// <summary>A controller's saved state: the pose slot for bones, the float slot for values.</summary>
    public partial class ControllerData
    {
        public TformBase tformData;
        public float floatData;

        public ControllerData() { }

        public ControllerData(TformBase tformData, float floatData)
        {
            this.tformData = tformData;
            this.floatData = floatData;
        }
    }

    /// <summary>A named expression: its components and, index for index, the inspector data they are built from.</summary>
    [Serializable]
    public partial class Expression
    {
        public string name;
        public bool inspFoldout;
        public List<ExpressionComponent> components = new List<ExpressionComponent>();
        public List<InspectorControllerHelperData> controllerVars = new List<InspectorControllerHelperData>();
    }

    /// <summary>One part of an expression: its timing, easing and the controller it drives.</summary>
    [Serializable]
    public partial class ExpressionComponent
    {
        public enum ControlType { Shape, Bone, Sprite, UguiSprite, Material, Texture, UMA, Animator, Event }
        public enum ExpressionType { Lipsync }
        public enum ExpressionHandler { OneWay }

        public string name;
        /// <summary>Built at run time from the inspector data (SalsaUtil.RuntimeUpdateExpressionController).</summary>
        [NonSerialized] public IExpressionController controller;
        public ControlType controlType;
        public float durationDelay;
        public float durationOn;
        public float durationHold;
        public float durationOff;
        public bool isPersistent;
        public ExpressionType expressionType;
        public LerpEasings.EasingType easing;
        public ExpressionHandler expressionHandler;
        public bool isAnimatorControlled;
        public bool useOffset;
        public bool useOffsetFollow;
        public bool inspFoldout;

        public ExpressionComponent() { }

        public ExpressionComponent(string name, float durationOn, float durationHold, float durationOff,
            ExpressionType expressionType, LerpEasings.EasingType easing, ExpressionHandler expressionHandler)
        {
            this.name = name;
            this.durationOn = durationOn;
            this.durationHold = durationHold;
            this.durationOff = durationOff;
            this.expressionType = expressionType;
            this.easing = easing;
            this.expressionHandler = expressionHandler;
        }
    }

    /// <summary>What the inspector holds for one component, for every control type; the flip-book frames are lists.</summary>
    [Serializable]
    public partial class InspectorControllerHelperData
    {
        public SkinnedMeshRenderer smr;
        public int blendIndex;
        public float minShape;
        public float maxShape;
        public Transform bone;
        public TformBase startTform;
        public TformBase endTform;
        public bool fracPos;
        public bool fracRot;
        public bool fracScl;
        public SpriteRenderer spriteRenderer;
        public Image uguiRenderer;
        public List<Sprite> sprites = new List<Sprite>();
        public OnState onState;
        public bool isRestNull;
        public Renderer materialRenderer;
        public List<Material> materials = new List<Material>();
        public Renderer textureRenderer;
        public int materialIndex;
        public List<Texture> textures = new List<Texture>();
        public UmaUepProxy umaUepProxy;
        public float uepAmount;
        public Animator animator;
        public bool isTriggerParameterBiDirectional;
        public string eventIdentityName;
        public GameObject eventSender;

        public InspectorControllerHelperData() { }

        /// <summary>A copy; the frame lists are copied too.</summary>
        public InspectorControllerHelperData(InspectorControllerHelperData other)
        {
            foreach (var f in typeof(InspectorControllerHelperData).GetFields())
                f.SetValue(this, f.GetValue(other));
            sprites = new List<Sprite>(other.sprites);
            materials = new List<Material>(other.materials);
            textures = new List<Texture>(other.textures);
        }

        public Sprite[] GetSprites() => sprites.ToArray();
        public Material[] GetMaterials() => materials.ToArray();
        public Texture[] GetTextures() => textures.ToArray();
    }
}
