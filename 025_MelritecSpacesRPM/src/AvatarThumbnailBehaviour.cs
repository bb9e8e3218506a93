/*
 * Shows one avatar thumbnail in one of three display states. AssignThumbnail stores a sprite and
 * moves to PREVIEW, and Select switches between SELECTED and an unselected state.
 * UpdateThumbnailDisplay then turns the loading object and the selection border on or off to
 * match. Each public call sets state first and then redraws, so all three serialized references
 * must be assigned before either public method is called.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.RPM
{
    public class AvatarThumbnailBehaviour : MonoBehaviour
    {
        public enum ThumbnailState
        {
            LOADING,
            PREVIEW,
            SELECTED
        }

        [SerializeField]
        private Image thumbnail = null;
        [SerializeField]
        private GameObject loadingGO = null;
        [SerializeField]
        private GameObject selectionBorder = null;

        /// <summary>
        /// Defaults to LOADING, the first enum value, but nothing is shown for it until a public
        /// method triggers a redraw.
        /// </summary>
        private ThumbnailState state;

        private void Start()
        {
        }

        public void AssignThumbnail(Sprite thumbnail)
        {
            // The parameter shadows the field, so the "this." prefix is what makes the Image
            // component receive the sprite.
            this.thumbnail.sprite = thumbnail;
            state = ThumbnailState.PREVIEW;
            UpdateThumbnailDisplay();
        }
        public void Select(bool showSelectionBorder)
        {
            // Without the border, the state depends on whether a sprite is present: an assigned
            // sprite gives PREVIEW and none gives LOADING.
            state = showSelectionBorder ? ThumbnailState.SELECTED : this.thumbnail.sprite != null ? ThumbnailState.PREVIEW : ThumbnailState.LOADING;
            UpdateThumbnailDisplay();
        }

        void UpdateThumbnailDisplay()
        {
            switch (state)
            {
                case ThumbnailState.LOADING:
                    // Because the sprite is cleared here, a later Select(false) keeps choosing
                    // LOADING until AssignThumbnail runs again.
                    thumbnail.sprite = null;
                    loadingGO.SetActive(true);
                    selectionBorder.SetActive(false);
                    break;
                case ThumbnailState.PREVIEW:
                    loadingGO.SetActive(false);
                    selectionBorder.SetActive(false);
                    break;
                case ThumbnailState.SELECTED:
                    loadingGO.SetActive(false);
                    selectionBorder.SetActive(true);
                    break;
                default:
                    loadingGO.SetActive(false);
                    selectionBorder.SetActive(false);
                    break;
            }
        }
    }
}
