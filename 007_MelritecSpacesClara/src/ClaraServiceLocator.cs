using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>Finds the services Clara works with by the interface their component implements.</summary>
    public static class ClaraServiceLocator
    {
        /// <summary>The first active MonoBehaviour in the scene that implements T, or null.</summary>
        public static T FindByInterface<T>() where T : class
        {
            foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (mb is T service)
                {
                    return service;
                }
            }
            return null;
        }
    }
}
