/*
 * Maps a media type to the sprite shown as a button's generic thumbnail, with one
 * inspector-assigned sprite per listed type.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces
{
    [Serializable]
    public class MediaThumbnailManager
    {
        public Sprite _3D;
        public Sprite PNG;
        public Sprite JPG;
        public Sprite GLB;
        public Sprite PDF;

        public Sprite GetThumbnail(MediaController.MediaType type)
        {
            switch (type)
            {
                case MediaController.MediaType.glb:
                    return GLB;
                case MediaController.MediaType.png:
                    return PNG;
                case MediaController.MediaType.jpg:
                    return JPG;
                case MediaController.MediaType.pdf:
                    return PDF;
                // Every type not listed above, including other, gets the _3D sprite.
                default:
                    return _3D;
            }
        }
    }
}
