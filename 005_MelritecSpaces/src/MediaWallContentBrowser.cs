/*
 * Empty MonoBehaviour; neither Start nor Update has a body.
 */
using UnityEngine;
using Fusion;

namespace Melritec.Spaces
{
    public class MediaWallContentBrowser : MonoBehaviour
    {
        void Start()
        {
            
        }


        void Update()
        {

        }
    }
}
