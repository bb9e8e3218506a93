// Stand-in for the Fusion XR Shared addon's authority helper: request state authority and wait for it.
using System.Threading.Tasks;
using UnityEngine;

namespace Fusion.XR.Shared
{
    public static class SharedAuthorityExtensions
    {
        /// <summary>Requests state authority and waits (frame by frame) until it is held or maxWaitTime seconds passed.</summary>
        public static async Task<bool> WaitForStateAuthority(this NetworkObject o, float maxWaitTime = 8)
        {
            float start = Time.time;
            o.RequestStateAuthority();
            while (!o.HasStateAuthority && Time.time - start < maxWaitTime) await Task.Yield();
            return o.HasStateAuthority;
        }
    }
}
