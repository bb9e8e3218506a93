/*
 * Requests state authority on a NetworkObject, then polls about every millisecond until authority
 * arrives or maxWaitTime seconds of Time.time have passed, and returns whether authority is held.
 */
using System.Threading.Tasks;
using Fusion;
using UnityEngine;

namespace Spaces.Fusion
{
  public static class SharedAuthorityExtensions
  {
    public static async Task<bool> WaitForStateAuthority(this NetworkObject o, float maxWaitTime = 8f)
    {
      float waitStartTime = Time.time;

      o.RequestStateAuthority();

      while (!o.HasStateAuthority && Time.time - waitStartTime < maxWaitTime)
      {
        await Task.Delay(1);
      }

      return o.HasStateAuthority;
    }
  }
}
