/*
 * Exposes the delete countdown canvas and its fillable progress image.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    public class DeleteHandler : MonoBehaviour
    {
        public GameObject Canvas;
        public Image progressCircle;
    }
}
