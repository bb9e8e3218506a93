using System;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>The anonymous id of this installation, sent to the gateway as X-User-Id.</summary>
    public static class ClaraUserIdentity
    {
        private const string PlayerPrefsKey = "Clara.UserId";

        /// <summary>The stored id; made and saved on first use.</summary>
        public static string GetOrCreate()
        {
            string id = PlayerPrefs.GetString(PlayerPrefsKey, "");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                PlayerPrefs.SetString(PlayerPrefsKey, id);
                PlayerPrefs.Save();
            }
            return id;
        }
    }
}
