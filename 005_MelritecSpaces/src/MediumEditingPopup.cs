using Melritec.Spaces.Platform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// Details of a medium chosen in the media list: its name, description and thumbnail, for a
    /// medium of the platform or a built-in one.
    /// </summary>
    public class MediumEditingPopup : MonoBehaviour
    {
        private static MediumEditingPopup instance;

        /// <summary>The popup of the scene, found also while it is hidden.</summary>
        public static MediumEditingPopup Instance
        {
            get
            {
                if (instance == null)
                    instance = FindObjectOfType<MediumEditingPopup>(true);
                return instance;
            }
        }

        [SerializeField] private TMP_Text mediumName;
        [SerializeField] private TMP_Text mediumDescription;
        [SerializeField] private Image thumbnail;
        [SerializeField] private Button closeButton;

        private void Awake()
        {
            instance = this;
            closeButton.onClick.AddListener(Close);
        }

        public void Show(BuiltInMediaProperties properties)
        {
            Fill(properties.name, properties.Description,
                properties.Thumbnail != null ? MediaController.CreateThumbnailSpriteFromTexture(properties.Thumbnail) : null);
        }

        public void Show(SpacesPlatformClient.MediaObject mediaObject, Image thumbnailSource)
        {
            Fill(mediaObject.name, mediaObject.description, thumbnailSource != null ? thumbnailSource.sprite : null);
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }

        private void Fill(string name, string description, Sprite sprite)
        {
            mediumName.text = name;
            mediumDescription.text = description;
            thumbnail.sprite = sprite;
            thumbnail.enabled = sprite != null;
            gameObject.SetActive(true);
        }
    }
}
