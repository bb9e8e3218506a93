/*
 * Once the room has loaded, replaces every LinkButton placeholder in the scene with a 3D or UI
 * button prefab instance and copies the placeholder's url, label and colors onto it.
 */
using Melritec.Spaces.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    public class LinkButtonSpawner : MonoBehaviour
    {
        [SerializeField]
        GameObject VRButtonPrefab;

        [SerializeField]
        GameObject UIButtonPrefab;

        void Start()
        {
            // Requires a RoomController in the scene at Start.
            FindObjectOfType<RoomController>().OnRoomLoaded += SpawnButtons;
        }

        private void SpawnButtons(string roomName)
        {
            var holders = FindObjectsOfType<LinkButton>();

            if(holders != null && holders.Length > 0)
            {
                foreach (var holder in holders)
                {
                    GameObject buttonObject;

                    if (holder.type == LinkButton.ButtonType._3D)
                    {
                        buttonObject = Instantiate(VRButtonPrefab, holder.transform.position, holder.transform.rotation);
                        // SetParent appends the button as the last child, so index 0 still refers
                        // to the holder's original first child, which must exist.
                        buttonObject.transform.SetParent(holder.transform);

                        Destroy(holder.transform.GetChild(0).gameObject);

                        InitValues(buttonObject, holder);
                    }
                    else
                    {
                        buttonObject = Instantiate(UIButtonPrefab, holder.transform.position, holder.transform.rotation);
                        buttonObject.transform.SetParent(holder.transform);
                        // Parenting keeps the world scale, so resetting the local scale to one
                        // makes the UI button take the holder's scale instead.
                        buttonObject.transform.localScale = Vector3.one;
                        
                        Destroy(holder.transform.GetChild(0).gameObject);

                        InitValues(buttonObject, holder);
                    }
                }
            }
        }

        private void InitValues(GameObject go, LinkButton content)
        {
            // VRLinkButton and UILinkButton both derive from OpenLink, so this finds either; the
            // type checks below pick which fields to fill.
            var button = go.GetComponent<OpenLink>();
            button.url = content.url;

            VRLinkButton ws;
            if (button.TryGetComponent(out ws))
            {
                // The 3D button's background is the SpriteRenderer on its first child.
                ws.transform.GetChild(0).GetComponent<SpriteRenderer>().color = content.backgroundColor;
                
                ws.label.text = content.label;
                ws.label.color = content.labelColor;
            }
            else
            {
                UILinkButton ui;
                if (button.TryGetComponent(out ui))
                {
                    ui.buttonImage.color = content.backgroundColor;
                    // Only the UI variant applies useBackground and useLabel; the 3D branch leaves
                    // visibility unchanged.
                    ui.buttonImage.enabled = content.useBackground;

                    ui.label.text = content.label;
                    ui.label.color = content.labelColor;
                    ui.label.enabled = content.useLabel;
                }
            }
        }
    }
}
