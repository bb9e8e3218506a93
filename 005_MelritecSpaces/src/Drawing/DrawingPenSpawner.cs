/*
 * Replaces scene-placed DrawingPen objects with networked pens each time the RoomController
 * reports a new room. For each one, a prefab is picked from its colour-change flag and mode and
 * spawned through the scene's Fusion NetworkRunner at its pose. InitPen then copies the source
 * pen's scale and colour onto the spawned pen. Start must subscribe before a room loads, or that
 * room's pens are not spawned.
 */
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    public class DrawingPenSpawner : MonoBehaviour
    {
        [SerializeField]
        private GameObject _2DPenPrefab;

        [SerializeField]
        private GameObject _3DPenPrefab;

        [SerializeField]
        private GameObject _2DPenColorChangeablePrefab;

        [SerializeField]
        private GameObject _3DPenColorChangeablePrefab;

        [SerializeField]
        private Material colorMaterial;

        private void Start()
        {
            // The handler runs on every later room-load event, not just once.
            FindObjectOfType<RoomController>().OnNewRoomLoaded += SpawnDrawingPens;
        }

        private void SpawnDrawingPens()
        {
            DrawingPen[] pens = FindObjectsOfType<DrawingPen>();
            if(pens != null && pens.Length > 0)
            {
                foreach(DrawingPen pen in pens)
                {
                    Fusion.NetworkRunner runner = FindObjectOfType<Fusion.NetworkRunner>();

                    GameObject prefab;
                    // The colour-change flag and the mode together pick one of four prefabs;
                    // _2D selects the 2D variants.
                    if (pen.allowColorChange)
                        prefab = pen.mode == DrawingPen.Mode._2D ? _2DPenColorChangeablePrefab : _3DPenColorChangeablePrefab;
                    else
                        prefab = pen.mode == DrawingPen.Mode._2D ? _2DPenPrefab : _3DPenPrefab;

                    if (prefab == null)
                    {
                        Debug.LogError("No prefab for drawing pen found, abort.");
                        // Returning rather than continuing ends the whole pass, so pens after this
                        // one are left unspawned.
                        return;
                    }
                    // Only position and rotation go into Spawn; scale is copied afterwards in
                    // InitPen.
                    Fusion.NetworkObject networkedPen = runner.Spawn(prefab, pen.transform.position, pen.transform.rotation);

                    if (networkedPen == null)
                    {
                        Debug.LogError("Could not spawn drawing pen, abort.");
                        return;
                    }

                    InitPen(networkedPen, pen);
                }
            }
        }

        /// <summary>
        /// Expects a Drawer on the spawned object's root, since GetComponent does not search
        /// children.
        /// </summary>
        private void InitPen(Fusion.NetworkObject pen, DrawingPen content)
        {
            Drawer penDrawer = pen.GetComponent<Drawer>();
            penDrawer.transform.localScale = content.transform.localScale;
            penDrawer.color = content.color;

            Material materialInstance;

            // A new Material is built so tinting never alters the shared colorMaterial asset;
            // without that asset the URP Lit shader is the fallback.
            if(colorMaterial != null)
                materialInstance = new Material(colorMaterial);
            else
                materialInstance = new Material(Shader.Find("Universal Render Pipeline/Lit"));

            materialInstance.color = content.color;

            // Passing true includes inactive children, so hidden parts are tinted too.
            Renderer[] renderers = pen.transform.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.materials;
                for(int i = 0; i < renderer.materials.Length; i++)
                {
                    // Unity names per-renderer material copies with an " (Instance)" suffix, so
                    // this matches slots whose source material is named "Pen"; other slots keep
                    // their materials.
                    if (materials[i].name == "Pen (Instance)")
                    {
                        materials[i] = materialInstance;
                        // The array has to be assigned back because renderer.materials hands out a
                        // copy; editing the array alone would not change the renderer.
                        renderer.materials = materials;
                    }
                }
            }
        }

        [ContextMenu("SpawnManually")]
        public void SpawnManually()
        {
            // Spawns one plain 2D pen at the prefab's own pose and skips InitPen, so no scale or
            // colour is copied.
            Fusion.NetworkRunner runner = FindObjectOfType<Fusion.NetworkRunner>();
            if (runner != null)
                runner.Spawn(_2DPenPrefab);
            else
                Debug.LogWarning("DrawingPenSpawner: no NetworkRunner found, cannot spawn pen.");
        }
    }
}
