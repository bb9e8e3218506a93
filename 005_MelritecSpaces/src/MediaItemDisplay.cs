/*
 * Serializable label-and-URL pair that the inspector edits in place of MediaItem.
 */
namespace Melritec.Spaces
{
    [System.Serializable]
    public class MediaItemDisplay
    {
        public string displayName;
        public string url;

        public MediaItemDisplay(string displayName = "", string url = "")
        {
            this.displayName = displayName;
            this.url = url;
        }
    }
}
