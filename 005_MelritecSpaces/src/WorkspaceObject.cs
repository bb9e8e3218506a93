/*
 * Keeps the shared state of a Photon Fusion workspace item and turns it into a plain snapshot.
 * WorkspaceObjectProperties is that snapshot, and its Equals compares two snapshots with small
 * tolerances for floats. GetProperties fills a snapshot from networked values, the transform and,
 * for drawing lines and sticky notes, from those components. The static handlers take Fusion
 * Changed<WorkspaceObject> arguments and push new values into the name, scale, media loading,
 * media wall, portal, link button, interactability and colour components on the same GameObject.
 * Spawned and Despawned register and unregister the object with WorkspaceController.
 */
using Newtonsoft.Json;
using Melritec.Spaces.Drawing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Scripting;

namespace Melritec.Spaces
{
    /// <summary>
    /// Serializable snapshot of one workspace object, built by WorkspaceObject.GetProperties and
    /// compared field by field in Equals.
    /// </summary>
    [Serializable]
    public class WorkspaceObjectProperties
    {
        public string name;
        public uint id;
        public WorkspaceObject.WorkspaceObjectType type;
        public string identifier;
        public MediaController.MediaType mediumType;
        /// <summary>
        /// Position, rotation and scale default to an untransformed object, so a snapshot built
        /// without GetProperties still compares meaningfully.
        /// </summary>
        public Vector3 position = Vector3.zero;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 scale = Vector3.one;
        public bool isInteractable = true;

        public Color color;
        public Color defaultColor;
        public bool hasColorProperty;
        public DrawProperties drawProperties;
        public StickyNoteProperties noteProperties;
        /// <summary>
        /// Same default of 20 as the networked activation radius backing field.
        /// </summary>
        public float activationRadius = 20f;
        /// <summary>
        /// The array fields start empty rather than null. Equals treats a null array and an empty
        /// one as different.
        /// </summary>
        public string[] mediaWallImageIds = new string[0];
        public string[] mediaWallURLs = new string[0];
        public string portalWSIdentifier = "";
        public string portalTitle = "";
        public bool portalAllowPublicAccess = true;
        public string textFieldContent = "";
        public string link = "";

        /// <summary>
        /// Strings, ids, type, flags and colour must match exactly. Position and rotation may
        /// differ by under 0.0001 per component, scale by under 0.001, and the activation radius is
        /// checked with Mathf.Approximately. mediumType, defaultColor and hasColorProperty take no
        /// part in the comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Exact type comparison, so a derived instance never equals a base instance even with
            // identical fields.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // In the combined check, nested draw or note properties count as equal when both are
            // null, or when this side is non-null and its Equals accepts the other. If this side
            // is null and the other is not, the result is false.
            WorkspaceObjectProperties other = (WorkspaceObjectProperties)obj;

            // Compare basic properties
            if (name != other.name ||
                id != other.id ||
                identifier != other.identifier ||
                type != other.type ||
                !CompareVector3(position, other.position, 0.0001f) ||
                !CompareQuaternion(rotation, other.rotation, 0.0001f) ||
                !CompareVector3(scale, other.scale, 0.001f) ||
                isInteractable != other.isInteractable ||
                color != other.color ||
                !Mathf.Approximately(this.activationRadius, other.activationRadius) ||
                (drawProperties != null || other.drawProperties != null) &&
                (drawProperties == null || !drawProperties.Equals(other.drawProperties)) ||
                (noteProperties != null || other.noteProperties != null) &&
                (noteProperties == null || !noteProperties.Equals(other.noteProperties)) ||
                this.portalTitle != other.portalTitle ||
                this.portalWSIdentifier != other.portalWSIdentifier ||
                this.portalAllowPublicAccess != other.portalAllowPublicAccess ||
                this.textFieldContent != other.textFieldContent ||
                this.link != other.link)
            {
                return false;
            }

            // Both arrays being null means they are equal, so only compare otherwise.
            bool imageIdsBothNull = this.mediaWallImageIds == null && other.mediaWallImageIds == null;
            if (!imageIdsBothNull)
            {
                if (this.mediaWallImageIds == null || other.mediaWallImageIds == null)
                {
                    // One array is null and the other is not, so they are not equal.
                    return false;
                }
                if (this.mediaWallImageIds.Length != other.mediaWallImageIds.Length)
                {
                    // The arrays have different lengths, so they are not equal.
                    return false;
                }
                // Ordinal element-by-element comparison, so order matters: ["a","b"] and ["b","a"]
                // are unequal.
                for (int i = 0; i < this.mediaWallImageIds.Length; i++)
                {
                    if (this.mediaWallImageIds[i] != other.mediaWallImageIds[i])
                    {
                        return false;
                    }
                }
            }

            // Returning true here is correct only because every other field has already been
            // checked above. Any new field must be compared before this point.
            if (this.mediaWallURLs == null && other.mediaWallURLs == null)
            {
                // Both arrays are null, so we can consider them equal.
                return true;
            }
            if (this.mediaWallURLs == null || other.mediaWallURLs == null)
            {
                // One array is null and the other is not, so they are not equal.
                return false;
            }
            if (this.mediaWallURLs.Length != other.mediaWallURLs.Length)
            {
                // The arrays have different lengths, so they are not equal.
                return false;
            }
            for (int i = 0; i < this.mediaWallURLs.Length; i++)
            {
                if (this.mediaWallURLs[i] != other.mediaWallURLs[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses a strict less-than, so a difference exactly equal to precision counts as unequal.
        /// Example: x of 1.0 against 1.00005 differs by 0.00005, which is under 0.0001 and passes.
        /// </summary>
        private bool CompareVector3(Vector3 a, Vector3 b, float precision)
        {
            return Mathf.Abs(a.x - b.x) < precision &&
                   Mathf.Abs(a.y - b.y) < precision &&
                   Mathf.Abs(a.z - b.z) < precision;
        }

        /// <summary>
        /// Compares raw components, so a quaternion and its negation count as different even though
        /// they describe the same rotation.
        /// </summary>
        private bool CompareQuaternion(Quaternion a, Quaternion b, float precision)
        {
            return Mathf.Abs(a.x - b.x) < precision &&
                   Mathf.Abs(a.y - b.y) < precision &&
                   Mathf.Abs(a.z - b.z) < precision &&
                   Mathf.Abs(a.w - b.w) < precision;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    [Fusion.NetworkBehaviourWeaved(1367)]
    public partial class WorkspaceObject : Fusion.NetworkBehaviour, Fusion.IStateAuthorityChanged
    {
        /// <summary>
        /// Member order fixes the integer values, and MediaObject is 0, which is also
        /// default(WorkspaceObjectType). Reordering or inserting members changes the numbers stored
        /// for existing objects.
        /// </summary>
        [JsonConverter(typeof(EnumAsIntConverter))]
        public enum WorkspaceObjectType { MediaObject, BuiltIn, DrawLine2D, DrawLine3D, StickyNote }

        /// <summary>
        /// Inspector-serialized backing values for the networked properties.
        /// CopyBackingFieldsToState and CopyStateToBackingFields copy them in each direction.
        /// NetworkString&lt;_32&gt; holds at most 32 characters, _64 holds 64 and _512 holds 512.
        /// </summary>
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("isPersisted", 0, 1)] private Fusion.NetworkBool _isPersisted;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("workspaceObjectName", 1, 33)] private Fusion.NetworkString<Fusion._32> _workspaceObjectName;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("workspaceObjectId", 34, 1)] private uint _workspaceObjectId;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("mediaObjectId", 35, 33)] private Fusion.NetworkString<Fusion._32> _mediaObjectId;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("mediaObjectType", 68, 1)] private MediaController.MediaType _mediaObjectType;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("mediaObjectScale", 69, 3)] private UnityEngine.Vector3 _mediaObjectScale = UnityEngine.Vector3.one;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("color", 72, 4)] private UnityEngine.Color _color;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("hasColorProperty", 76, 1)] private Fusion.NetworkBool _hasColorProperty;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("mediumIsInteractable", 77, 1)] private Fusion.NetworkBool _mediumIsInteractable;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("workspaceObjectType", 78, 1)] private WorkspaceObjectType _workspaceObjectType;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("mediaWallActivationRadius", 79, 1)] private float _mediaWallActivationRadius = 20f;
        /// <summary>
        /// Both media wall arrays travel as JSON text in a 512-character network string. The
        /// brackets, quotes and commas count toward that limit.
        /// </summary>
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("mediaWallImageIdsJson", 80, 513)] private Fusion.NetworkString<Fusion._512> _mediaWallImageIdsJson;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("mediaWallURLsJson", 593, 513)] private Fusion.NetworkString<Fusion._512> _mediaWallURLsJson;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("portalWSIdentifierNet", 1106, 65)] private Fusion.NetworkString<Fusion._64> _portalWSIdentifierNet;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("portalTitleNet", 1171, 65)] private Fusion.NetworkString<Fusion._64> _portalTitleNet;
        /// <summary>
        /// Starts true, matching the default in WorkspaceObjectProperties.
        /// </summary>
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("portalAllowPublicAccessNet", 1236, 1)] private Fusion.NetworkBool _portalAllowPublicAccessNet = true;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("textFieldContentNet", 1237, 65)] private Fusion.NetworkString<Fusion._64> _textFieldContentNet;
        [UnityEngine.SerializeField][Fusion.DefaultForProperty("linkNet", 1302, 65)] private Fusion.NetworkString<Fusion._64> _linkNet;



        /// <summary>
        /// Each read parses the stored JSON into a new array, so editing the returned array changes
        /// nothing networked. To change the contents, assign a whole new array.
        /// </summary>
        public string[] mediaWallImageIds
        {
            get
            {
                return DeserializeStringArray(mediaWallImageIdsJson.ToString());
            }
            set
            {
                // A null or empty array is stored as an empty string, and both read back as an
                // empty array.
                mediaWallImageIdsJson = SerializeStringArray(value);
            }
        }
        public string[] mediaWallURLs
        {
            get
            {
                return DeserializeStringArray(mediaWallURLsJson.ToString());
            }
            set
            {
                mediaWallURLsJson = SerializeStringArray(value);
            }
        }

        /// <summary>
        /// Thin wrappers that turn the fixed-size network strings into ordinary strings. A value
        /// longer than 64 characters does not fit the backing network string.
        /// </summary>
        public string portalWSIdentifier
        {
            get { return portalWSIdentifierNet.ToString(); }
            set { portalWSIdentifierNet = value; }
        }
        public string portalTitle
        {
            get { return portalTitleNet.ToString(); }
            set { portalTitleNet = value; }
        }
        public bool portalAllowPublicAccess
        {
            get { return portalAllowPublicAccessNet; }
            set { portalAllowPublicAccessNet = value; }
        }

        public string textFieldContent
        {
            get { return textFieldContentNet.ToString(); }
            set { textFieldContentNet = value; }
        }
        public string link
        {
            get { return linkNet.ToString(); }
            set { linkNet = value; }
        }

        /// <summary>
        /// Example: {"id1","id2"} becomes ["id1","id2"], which is 13 characters. Null and empty
        /// input give "" instead of "[]", which saves network string space.
        /// </summary>
        private string SerializeStringArray(string[] array)
        {
            if (array == null || array.Length == 0)
            {
                return "";
            }
            return JsonConvert.SerializeObject(array);
        }

        /// <summary>
        /// Malformed JSON is swallowed and yields an empty array, so the property getters never
        /// throw on bad replicated text.
        /// </summary>
        private string[] DeserializeStringArray(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return new string[0];
            }
            try
            {
                return JsonConvert.DeserializeObject<string[]>(json);
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Invoked by MediumInteractabilityChanged with the new flag. Only code in the same
        /// assembly can assign it.
        /// </summary>
        public System.Action<bool> OnInteractabilityChanged { get; internal set; }

        /// <summary>
        /// Takes world position and rotation but local scale. drawProperties is set only for line
        /// types and noteProperties only for sticky notes; for every other type they stay null.
        /// </summary>
        public WorkspaceObjectProperties GetProperties()
        {
            WorkspaceObjectProperties props = new WorkspaceObjectProperties()
            {
                name = GetWorkspaceObjectName(),
                id = workspaceObjectId,
                type = workspaceObjectType,
                identifier = mediaObjectId.ToString(),
                mediumType = mediaObjectType,
                position = transform.position,
                rotation = transform.rotation,
                scale = transform.localScale,

                color = this.color,
                hasColorProperty = hasColorProperty,
                isInteractable = mediumIsInteractable,
                activationRadius = mediaWallActivationRadius,
                mediaWallImageIds = this.mediaWallImageIds,
                mediaWallURLs = this.mediaWallURLs,
                portalWSIdentifier = this.portalWSIdentifier,
                portalTitle = this.portalTitle,
                portalAllowPublicAccess = this.portalAllowPublicAccess,
                textFieldContent = this.textFieldContent,
                link = this.link,
            };

            if (workspaceObjectType == WorkspaceObjectType.DrawLine2D || workspaceObjectType == WorkspaceObjectType.DrawLine3D)
            {
                props.drawProperties = GetDrawProperties(this);
            }
            if (workspaceObjectType == WorkspaceObjectType.StickyNote)
            {
                props.noteProperties = GetStickyNoteProperties(this);
            }

            // When a SpacesNetworkIdentity is present, its netId replaces workspaceObjectId in the
            // snapshot, so the snapshot id is not always the networked id.
            var sni = GetComponent<SpacesNetworkIdentity>();
            if (sni != null)
            {
                props.id = sni.netId;
            }

            return props;
        }

        /// <summary>
        /// Set once Spawned runs. SetColor ignores calls made before that point.
        /// </summary>
        private bool spawnedCalled = false;
        /// <summary>
        /// Applies replicated state that may already exist when the object appears on this peer:
        /// the GameObject name, local scale and interactability. It then registers the object with
        /// WorkspaceController.
        /// </summary>
        public override void Spawned()
        {
            spawnedCalled = true;
            if (!string.IsNullOrEmpty(workspaceObjectName.ToString()))
            {
                gameObject.name = workspaceObjectName.ToString();
            }

            // Scale is replicated through mediaObjectScale rather than the transform, so the
            // transform is brought in line here and again in MediumScaleChanged.
            if (transform.localScale != mediaObjectScale)
            {
                transform.localScale = mediaObjectScale;
            }

            // Trigger initialization of interactable states
            GetComponent<ModifiableObject>()?.InteractabilityChanged(mediumIsInteractable);

            // An id of 0 means no id is assigned yet. Such objects are registered later, when
            // WorkspaceObjectIdChanged fires.
            if (workspaceObjectId != 0)
            {
                WorkspaceController.Instance.RegisterWorkspaceObject(this);
            }
        }

        // When object is instantiated by player on input authority, we set the workspaceObjectId afterwards. Thus we need to register here again.
        [Preserve]
        protected static void WorkspaceObjectIdChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            Debug.Log("WorkspaceObjectIdChanged");
            // Registers on every id change, including changes that follow a registration already
            // made in Spawned.
            WorkspaceController.Instance.RegisterWorkspaceObject(changed.Behaviour);
        }


        public override void Despawned(Fusion.NetworkRunner runner, bool hasState)
        {
            // Unregisters without checking the id, so objects that kept id 0 also reach
            // UnregisterWorkspaceObject.
            WorkspaceController.Instance.UnregisterWorkspaceObject(this);
        }

        /// <summary>
        /// Called by Fusion through IStateAuthorityChanged. It only forwards the event to a
        /// ModifiableObject, if one is attached.
        /// </summary>
        public void StateAuthorityChanged()
        {
            if (TryGetComponent<ModifiableObject>(out ModifiableObject modifiableObject))
            {
                modifiableObject.StateAuthorityChanged();
            }
        }

        [Preserve]
        protected static void WorkspaceObjectNameChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            Debug.Log("WorkspaceObjectNameChanged to: " + changed.Behaviour.workspaceObjectName.ToString());
            // Keeps the GameObject name equal to the networked name, which also clears it to an
            // empty string when the networked name is empty.
            changed.Behaviour.gameObject.name = changed.Behaviour.workspaceObjectName.ToString();
        }

        [Preserve]
        protected static void WorkspaceObjectTypeChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            Debug.Log("WorkspaceObjectTypeChanged");
        }

        [Preserve]
        protected static void MediumIdChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            // Shows the indicator, then starts loading. The success callback destroys it, after
            // which the loadingIndicator reference compares equal to null under Unity rules, and
            // that ends the wait in DisplayColorChangesRoutine.
            if (changed.Behaviour.loadingIndicator != null)
            {
                changed.Behaviour.loadingIndicator.SetActive(true);
            }
            MediaController.Instance.LoadMediaContentForWorkspaceObject(changed.Behaviour, () => {
                if (changed.Behaviour.loadingIndicator != null)
                {
                    Destroy(changed.Behaviour.loadingIndicator);
                }
            },
            () => {
                // On failure the indicator is left in place, so any pending colour routine waits
                // out its full 10-second limit.
                Debug.LogError("Loading failed, abort", changed.Behaviour);
            });

        }

        [Preserve]
        protected static void MediumTypeChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            Debug.Log("MediumTypeChanged to: " + changed.Behaviour.mediaObjectType.ToString());
        }

        [Preserve]
        protected static void MediumScaleChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            if (changed.Behaviour.transform.localScale != changed.Behaviour.mediaObjectScale)
            {
                changed.Behaviour.transform.localScale = changed.Behaviour.mediaObjectScale;
            }
        }

        [Preserve]
        protected static void MediaWallActivationRadiusChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            if (changed.Behaviour.TryGetComponent<MediaWallContentManager>(out MediaWallContentManager mediaWallContentManager))
            {
                mediaWallContentManager.ActivationRadius = changed.Behaviour.mediaWallActivationRadius;
            }
        }

        [Preserve]
        protected static void MediaWallImageIdsChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            if (changed.Behaviour.TryGetComponent<MediaWallContentManager>(out MediaWallContentManager mediaWallContentManager))
            {
                // Only peers without state authority rebuild the wall from the replicated arrays.
                // The state-authority peer is skipped here.
                if (!changed.Behaviour.Object.HasStateAuthority)
                {
                    mediaWallContentManager.UpdateContentLocal();
                }
            }
        }
        [Preserve]
        protected static void MediaWallURLsChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            if (changed.Behaviour.TryGetComponent<MediaWallContentManager>(out MediaWallContentManager mediaWallContentManager))
            {
                // Same rule as for image ids: only peers without state authority refresh from the
                // replicated URLs.
                if (!changed.Behaviour.Object.HasStateAuthority)
                {
                    mediaWallContentManager.UpdateContentLocal();
                }
            }
        }

        [Preserve]
        protected static void PortalWSIdentifierChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            // Portal handlers do nothing on objects that have no PortalSettings.
            if (changed.Behaviour.TryGetComponent<PortalSettings>(out PortalSettings portalSettings))
            {
                portalSettings.RefreshIdentifier();
            }
        }

        [Preserve]
        protected static void PortalTitleChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            if (changed.Behaviour.TryGetComponent<PortalSettings>(out PortalSettings portalSettings))
            {
                portalSettings.RefresNameVisuals();
            }
        }

        [Preserve]
        protected static void PortalAllowPublicAccessChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            if (changed.Behaviour.TryGetComponent<PortalSettings>(out PortalSettings portalSettings))
            {
                portalSettings.RefreshAllowPublicAccess();
            }
        }


        [Preserve]
        protected static void TextFieldContentChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            // Link button handlers do nothing on objects that have no LinkButtonSettings.
            if (changed.Behaviour.TryGetComponent<LinkButtonSettings>(out LinkButtonSettings linkButtonSettings))
            {
                linkButtonSettings.RefreshButtonTextVisuals();
            }
        }

        [Preserve]
        protected static void LinkChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            if (changed.Behaviour.TryGetComponent<LinkButtonSettings>(out LinkButtonSettings linkButtonSettings))
            {
                linkButtonSettings.UpdateURL();
            }
        }

        /// <summary>
        /// Set in the inspector. It is destroyed once media loads, or its reference is cleared when
        /// the colour routine times out.
        /// </summary>
        [UnityEngine.SerializeField] private UnityEngine.GameObject loadingIndicator;

        /// <summary>
        /// Writes the networked colour and flag, then starts the display at once rather than
        /// waiting for the change handlers, which may start it again.
        /// </summary>
        public void SetColor(Color color)
        {
            if (!spawnedCalled)
            {
                return;
            }
            this.color = color;
            hasColorProperty = true;
            DisplayColorChanges();
        }

        /// <summary>
        /// Only the first colour property seeds the colour. If the flag is already set, the
        /// existing networked colour is kept.
        /// </summary>
        public void OnColorPropertyAdded (SpacesColorProperty colorProperty)
        {
            if (!hasColorProperty)
            {
                hasColorProperty = true;
                color = colorProperty.mainOriginalColor;
            }
        }

        public void OnColorPropertyRemoved() 
        {
            hasColorProperty = false;
        }

        [Preserve]
        protected static void ColorChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            // Colour changes are ignored while hasColorProperty is false.
            if (changed.Behaviour.hasColorProperty)
            {
                changed.Behaviour.DisplayColorChanges();
            }
        }

        [Preserve]
        protected static void HasColorPropertyChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            if (changed.Behaviour.hasColorProperty)
            {
                changed.Behaviour.DisplayColorChanges();
            } 
            else 
            {
                // If the color property is removed, we should also remove the visible colour component, which is holding the current color values
                if (changed.Behaviour.TryGetComponent<SpacesColorProperty>(out SpacesColorProperty spacesColorProperty))
                {
                    // Removing the component drops the local colour display once the networked
                    // flag turns false.
                    GameObject.Destroy(spacesColorProperty);
                }
            }
        }

        private void DisplayColorChanges()
        {
            StartCoroutine(DisplayColorChangesRoutine());
        }

        /// <summary>
        /// Waits while the loading indicator still exists, counting frame time down from 10
        /// seconds. At 60 frames per second that is about 600 frames.
        /// </summary>
        private IEnumerator DisplayColorChangesRoutine()
        {
            // Wait for loadingIndicator to be lost to make sure the mediaContentHandlers are set
            float maxTime = 10f;
            while (loadingIndicator != null && maxTime > 0f)
            {
                yield return null;
                maxTime -= Time.deltaTime;
            }
            // On timeout the reference is cleared, so later runs skip the wait. The indicator
            // GameObject itself is not destroyed here.
            if (maxTime <= 0f)
            {
                // Loading Indicator did not disappear in time
                loadingIndicator = null;
                Debug.LogWarning("Loading Indicator did not disappear after 10 seconds. Aborting.", gameObject);
            }
            // Color handling
            if (workspaceObjectType == WorkspaceObjectType.BuiltIn || workspaceObjectType == default(WorkspaceObjectType)) // default when it's not set 
            {
                SpacesColorProperty colorProperty;
                // A missing SpacesColorProperty is added only while hasColorProperty is true. An
                // existing one is updated either way.
                if (!TryGetComponent<SpacesColorProperty>(out colorProperty))
                {
                    if (hasColorProperty)
                    {
                        colorProperty = gameObject.AddComponent<SpacesColorProperty>();
                    }
                }
                if (colorProperty != null)
                {
                    // Assigns only when the colour actually differs from the one already shown.
                    if (!colorProperty.color.Equals(color))
                    {
                        colorProperty.color = color;
                    }
                }
            }
        }

        [Preserve]
        protected static void MediumInteractabilityChanged(Fusion.Changed<WorkspaceObject> changed)
        {
            // Same call Spawned makes, repeated on every change so the ModifiableObject follows
            // the networked flag. The result is then passed on to any subscriber.
            changed.Behaviour.GetComponent<ModifiableObject>()?.InteractabilityChanged(changed.Behaviour.mediumIsInteractable);
            if (changed.Behaviour.OnInteractabilityChanged != null)
            {
                changed.Behaviour.OnInteractabilityChanged.Invoke(changed.Behaviour.mediumIsInteractable);
            }
        }

        /// <summary>
        /// Falls back to the GameObject name with the "(Clone)" suffix removed, which Unity appends
        /// to instantiated copies. Example: "Chair(Clone)" becomes "Chair".
        /// </summary>
        private string GetWorkspaceObjectName()
        {
            string name = "";
            if (!string.IsNullOrEmpty(workspaceObjectName.ToString()))
            {
                name = workspaceObjectName.ToString();
            }
            else
            {
                name = gameObject.name.ToString().Replace("(Clone)", "");
            }

            return name;
        }

        /// <summary>
        /// With a Draw component, it copies the colour as "#RRGGBBAA" (opaque red gives
        /// "#FF0000FF") and copies PointCount points. Without one, it returns a default
        /// DrawProperties whose isInitialized is left unset.
        /// </summary>
        private DrawProperties GetDrawProperties(WorkspaceObject workspaceObject)
        {
            DrawProperties drawProps = new DrawProperties();
            if (workspaceObject.TryGetComponent<Draw>(out Draw draw))
            {
                drawProps.isInitialized = true;
                drawProps.CurrentColor = "#" + ColorUtility.ToHtmlStringRGBA(draw.CurrentColor);
                drawProps.PointCount = draw.PointCount;
                drawProps.DrawPoints = new DrawPoint[draw.PointCount];
                Array.Copy(draw.DrawPoints.ToArray(), drawProps.DrawPoints, draw.PointCount);
            }
            return drawProps;
        }

        /// <summary>
        /// Reads text, colour and size from the StickyNote. Without one, it returns
        /// default-constructed note properties.
        /// </summary>
        private StickyNoteProperties GetStickyNoteProperties(WorkspaceObject workspaceObject)
        {
            if (workspaceObject.TryGetComponent<StickyNote>(out StickyNote stickyNote))
            {
                return new StickyNoteProperties(stickyNote.textObject.text, stickyNote.color, stickyNote.size);
            }
            else
            {
                return new StickyNoteProperties();
            }
        }

        public void RequestAuthority()
        {
            // A successful change of authority later arrives through StateAuthorityChanged.
            Object.RequestStateAuthority();
        }

        /// <summary>
        /// Pushes the inspector-serialized backing fields into the networked properties. The
        /// firstTime flag is not consulted, and every field listed here needs a matching line in
        /// CopyStateToBackingFields.
        /// </summary>
        public override void CopyBackingFieldsToState(bool firstTime)
        {
            isPersisted = _isPersisted;
            workspaceObjectName = _workspaceObjectName;
            workspaceObjectId = _workspaceObjectId;
            mediaObjectId = _mediaObjectId;
            mediaObjectType = _mediaObjectType;
            mediaObjectScale = _mediaObjectScale;
            color = _color;
            hasColorProperty = _hasColorProperty;
            mediumIsInteractable = _mediumIsInteractable;
            workspaceObjectType = _workspaceObjectType;
            mediaWallActivationRadius = _mediaWallActivationRadius;
            mediaWallImageIdsJson = _mediaWallImageIdsJson;
            mediaWallURLsJson = _mediaWallURLsJson;
            portalWSIdentifierNet = _portalWSIdentifierNet;
            portalTitleNet = _portalTitleNet;
            portalAllowPublicAccessNet = _portalAllowPublicAccessNet;
            textFieldContentNet = _textFieldContentNet;
            linkNet = _linkNet;
        }

        /// <summary>
        /// Reverse of CopyBackingFieldsToState: it copies the current networked values back into
        /// the serialized fields.
        /// </summary>
        public override void CopyStateToBackingFields()
        {
            _isPersisted = isPersisted;
            _workspaceObjectName = workspaceObjectName;
            _workspaceObjectId = workspaceObjectId;
            _mediaObjectId = mediaObjectId;
            _mediaObjectType = mediaObjectType;
            _mediaObjectScale = mediaObjectScale;
            _color = color;
            _hasColorProperty = hasColorProperty;
            _mediumIsInteractable = mediumIsInteractable;
            _workspaceObjectType = workspaceObjectType;
            _mediaWallActivationRadius = mediaWallActivationRadius;
            _mediaWallImageIdsJson = mediaWallImageIdsJson;
            _mediaWallURLsJson = mediaWallURLsJson;
            _portalWSIdentifierNet = portalWSIdentifierNet;
            _portalTitleNet = portalTitleNet;
            _portalAllowPublicAccessNet = portalAllowPublicAccessNet;
            _textFieldContentNet = textFieldContentNet;
            _linkNet = linkNet;
        }
    }
}
