/*
 * Loads a glTF model into a temporary GameObject, renders it with ThumbnailCamera into
 * TargetRenderTexture and copies the pixels into TextureResult. The model comes either from a
 * media URL fetched for an identifier or from raw binary bytes. CreateNewThumbnail is the entry
 * point: it builds thumbnailObject, the one piece of state shared with DoRender,
 * PrepareThumbnailObject and ClearThumbnailObject. DoRender places the model under ObjectPosition
 * on the "Thumbnail" layer, waits, renders, starts MediaController's upload when an identifier is
 * given, and then destroys the object. The camera is kept inactive from Awake, so it draws only
 * when Render is called.
 */
using System.Collections;
using Cysharp.Threading.Tasks;
using GLTFast;
using Melritec.Spaces.Platform;
using Pritatec;
using Unity.XR.CoreUtils;
using UnityEngine;
using static Melritec.Spaces.Platform.SpacesPlatformClient;

namespace Melritec.Spaces.Utils
{
    public class ThumbnailCreator : MonoBehaviour
    {
        /// <summary>
        /// The readback rectangle starts at 0,0 and uses these sizes, so 256 by 256 copies the
        /// bottom-left 256x256 block of the active render texture.
        /// </summary>
        public int ThumbnailWidth = 256;
        public int ThumbnailHeight = 256;

        /// <summary>
        /// Each render replaces this with a newly created Texture2D.
        /// </summary>
        public Texture2D TextureResult { get; private set; }

        public RenderTexture TargetRenderTexture;
        public Camera ThumbnailCamera;
        
        /// <summary>
        /// Seconds DoRender waits between placing the model and rendering it; with the default of
        /// 1, the capture happens one second after loading finishes.
        /// </summary>
        [SerializeField] private float delay = 1;
        public Transform ObjectPosition;

        /// <summary>
        /// Shared across calls: a second CreateNewThumbnail before the first one renders overwrites
        /// the object the first call's DoRender will use.
        /// </summary>
        private GameObject thumbnailObject;

        private void Awake()
        {
            ThumbnailCamera.gameObject.SetActive(false);
        }

        /// <summary>
        /// Awaited by CreateNewThumbnail as a coroutine through UniTask, so the caller resumes only
        /// after the render and the cleanup have run.
        /// </summary>
        private IEnumerator DoRender(string identifier)
        {
            if(thumbnailObject == null)
            {
                Debug.LogError("No thumbnail object found, abort!");
                yield break;
            }

            PrepareThumbnailObject();
            
            yield return new WaitForSeconds(delay);

            ExecuteRender();
            if (identifier != null)
            {
                // Started on this component and not awaited, so ClearThumbnailObject runs right
                // after the upload begins.
                StartCoroutine(MediaController.Instance.UploadThumbnailRoutine(identifier));
            }
            
            ClearThumbnailObject();
        }

        /// <summary>
        /// Throws InvalidOperationException when the camera or the render texture is unassigned;
        /// otherwise it renders once and reads the result back into a new texture.
        /// </summary>
        private void ExecuteRender()
        {
            // Render the thumbnail texture
            if (ThumbnailCamera == null) throw new System.InvalidOperationException("ThumbnailCamera not found. Please assign one to the ThumbnailGenerator.");
            if (TargetRenderTexture == null) throw new System.InvalidOperationException("RenderTexture not found. Please assign one to the ThumbnailGenerator.");

            ThumbnailCamera.Render();
            // Set back
            if (ThumbnailCamera != null) ThumbnailCamera.targetTexture = TargetRenderTexture;

            Texture2D texture = null;

            // ReadPixels copies from whatever RenderTexture.active is, so this must be set before
            // the read; it stays pointing at TargetRenderTexture afterwards.
            RenderTexture.active = TargetRenderTexture;
                
            texture = new Texture2D(ThumbnailWidth, ThumbnailHeight);
            texture.ReadPixels(new Rect(0, 0, ThumbnailWidth, ThumbnailHeight), 0, 0);
            // Apply uploads the read pixels to the GPU copy so the texture can be displayed.
            texture.Apply();

            TextureResult = texture;
        }

        private void PrepareThumbnailObject()
        {
            // Puts the model on the layer ThumbnailCamera is meant to see.
            thumbnailObject.SetLayerRecursively(LayerMask.NameToLayer("Thumbnail"));
            // Restores the scale that CreateNewThumbnail set to zero while loading.
            thumbnailObject.transform.localScale = Vector3.one;
            // GetChild(0) requires the loader to have created at least one child under
            // thumbnailObject.
            MediaController.LimitMediaObjectSize(thumbnailObject.transform.GetChild(0).gameObject);
            thumbnailObject.transform.SetParent(ObjectPosition);
            thumbnailObject.transform.ResetTransform();
            // Moves the combined mesh centre onto the parent: with the parent at (0,1,2) and the
            // centre at (0,1.5,2) after the reset, the offset (0,-0.5,0) is added.
            thumbnailObject.transform.position += thumbnailObject.transform.parent.position - MediaController.CalculateCombinedMeshCenterWorld(thumbnailObject);
        }

        /// <summary>
        /// Without gltfData, the model is fetched from the media URL for identifier. Returns false
        /// when the URL, load or binary parse fails.
        /// </summary>
        public async UniTask<bool> CreateNewThumbnail(string identifier, byte[] gltfData = null, string name = null)
        {
            if(name == null)
            {
                name = "defaultThumbnail";
            }
            thumbnailObject = new GameObject(name);
            // Zero scale keeps the model invisible while it loads, until PrepareThumbnailObject
            // resets it.
            thumbnailObject.transform.localScale = Vector3.zero;

            if(gltfData == null)
            {
                string url = null;
                // url stays null unless the callback sets it, so a failed request ends in the
                // abort below; the wait polls isDone once per frame.
                var urlRequest = SpacesPlatformClient.instance.GetMediaURL((ApiMessage msg) => { url = msg.media_file_url; }, identifier: identifier);
                await UniTask.WaitUntil(() => urlRequest.isDone);
                if (url == null)
                {
                    Debug.LogError("Could not retrieve url, abort thumbnail creation.");
                    return false;
                }

                
                var gltfAsset = thumbnailObject.AddComponent<GltfAsset>();
                // Prevents the component from starting its own load; the explicit Load below is
                // awaited instead.
                gltfAsset.LoadOnStartup = false;
                gltfAsset.Url = url;
                bool success = await gltfAsset.Load(url);
                if (!success)
                {
                    Debug.LogError("Loading of object failed, abort!", thumbnailObject);
                    return false;
                }
            }
            else
            {
                // Binary path: the bytes are parsed as GLB, and the scene is instantiated under
                // thumbnailObject.
                var gltf = new GltfImport();
                var success = await gltf.LoadGltfBinary(gltfData);
                if (success)
                {
                    await gltf.InstantiateSceneAsync(thumbnailObject.transform);
                }
                else
                {
                    Debug.LogError("Loading mesh from new object failed, abort thumbnail creation.");
                    ClearThumbnailObject();
                    return false;
                }
            }
            await DoRender(identifier);
            return true;
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame; the field is not cleared, but Unity's null
        /// check reports the destroyed object as null afterwards.
        /// </summary>
        private void ClearThumbnailObject()
        {
            if(thumbnailObject != null)
            {
                Destroy(thumbnailObject);
            }
            else
            {
                Debug.Log("No object to delete found", this);
            }
        }

        
    }
}
