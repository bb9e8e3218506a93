/*
 * Serializable holder for one flag that records whether a workspace was initialized.
 */
using System;

namespace Melritec.Spaces
{
    [Serializable]
    public class AdditionalWorkspaceProperties
    {
        public bool isInitialized;
    }
}
