/*
 * Rebuilds a UI list with one button per content entry from ContentListManager. OnEnable
 * subscribes to the manager's update event and builds the list at once. Each rebuild destroys
 * every existing RoomButton child and instantiates a fresh one from RoomButtonPrefab, so after a
 * rebuild the list mirrors the latest GetContentList result.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Melritec.Spaces.Platform;
using Melritec.Spaces;

namespace Melritec.Spaces
{
    public class RoomListManager : MonoBehaviour
    {
        public GameObject RoomButtonPrefab;

        public void OnEnable()
        {
            if (ContentListManager.instance != null)
            {
                ContentListManager.instance.OnContentListUpdate += UpdateButtonList;
            }
            UpdateButtonList();
        }

        public void OnDisable()
        {
            if (ContentListManager.instance != null)
            {
                ContentListManager.instance.OnContentListUpdate -= UpdateButtonList;
            }

            WorkspaceController.OnWorkspacesListUpdated -= UpdateButtonList;
        }

        public void UpdateButtonList()
        {
            Debug.Log("UpdateButtonList");

            LayoutRebuilder.MarkLayoutForRebuild(GetComponent<RectTransform>());
            // Old buttons are cleared before the null check, so with no manager the list ends up
            // empty.
            foreach (RoomButton button in gameObject.GetComponentsInChildren<RoomButton>())
            {
                Destroy(button.gameObject);
            }

            if (ContentListManager.instance == null)
            {
                return;
            }

            SpacesPlatformClient.Content[] contentList = ContentListManager.instance.GetContentList();

            for (int i = 0; i < contentList.Length; i++)
            {
                SpacesPlatformClient.Content content = contentList[i];

                GameObject buttonProto = GameObject.Instantiate(RoomButtonPrefab, transform);
                RoomButton button = buttonProto.GetComponent<RoomButton>();
                // The lambda captures this iteration's content and button, so each button opens
                // the entering popup for its own entry and thumbnail.
                button.SetRoom(content.locationName, content.description, content.singleUserOnly, () =>
                {
                    RoomEnteringPopup.Instance.Show(content, button.Thumbnail);
                });
                button.SetProgress(content.total_completion);

                // Hands the content identifier to the preview component inside the new button.
                buttonProto.GetComponentInChildren<AssetBundlePreview>().SetIdentifier(content.identifier);
            }
            // Marked again after the buttons are added so the layout pass covers the new children.
            LayoutRebuilder.MarkLayoutForRebuild(GetComponent<RectTransform>());
        }
    }
}
