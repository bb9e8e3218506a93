/*
 * Image journal entry that keeps a media object ID next to the texture it shows. Setting a texture
 * resizes the RawImage so that its height follows the texture's aspect ratio at the current width.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    public class JournalImageField : JournalEntry
    {
        [SerializeField] private RawImage image;

        private string mediaObjectID;

        public void SetImageID(string mediaObjectID)
        {
            this.mediaObjectID = mediaObjectID;
        }

        public string GetImageID()
        {
            return mediaObjectID;
        }

        public void SetImage(Texture image)
        {
            this.image.texture = image;

            AdjustHeight();
        }

        private void AdjustHeight()
        {
            if (image == null || image.texture == null) return;

            RectTransform rt = image.rectTransform;

            // The cast avoids integer division: a 200x100 texture gives 2, so a width of 300
            // yields a height of 150.
            float aspectRatio = (float)image.texture.width / image.texture.height;
            float fixedWidth = rt.sizeDelta.x;
            float fixedHeight = fixedWidth / aspectRatio;

            rt.sizeDelta = new Vector2(fixedWidth, fixedHeight);

            image.uvRect = new Rect(0, 0, 1, 1);
        }
    }
}
