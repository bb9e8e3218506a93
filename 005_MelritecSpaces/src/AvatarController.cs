/*
 * Loads the built-in avatar list once, caches it in a static field, and answers lookups by ID
 * against it. An avatar's ID is the name of its thumbnail. The list comes from the
 * CustomizationLoader singleton's setting when that is available, and otherwise from a Resources
 * asset.
 */
using Melritec.Spaces.Customization;
using Melritec.Spaces.RPM;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Melritec.Spaces
{
    public class AvatarController : MonoBehaviour
    {
        private static RPM_BuiltInAvatarList builtInAvatarList;
        public static List<BuiltInAvatar> BuiltInAvatars
        {
            get
            {
                // A failed load leaves the cache null, so the next access tries both sources again
                // and logs the error again.
                if (builtInAvatarList == null)
                {
                    if (Utils.Singleton<CustomizationLoader>.Instance != null)
                    {
                        builtInAvatarList = Utils.Singleton<CustomizationLoader>.Instance.customizationSetting.builtinAvatarList;
                    }

                    if (builtInAvatarList == null)
                    {
                        builtInAvatarList = Resources.Load<RPM_BuiltInAvatarList>("RPM_BuiltInAvatarList_FullBody");
                    }

                    if (builtInAvatarList == null)
                    {
                        Debug.LogError("Built in avatar List could not be loaded!");
                        return null;
                    }
                }
                return builtInAvatarList.BuiltInAvatars;
            }
        }

        public static bool IsBuiltInAvatar(string avatarID)
        {
            return BuiltInAvatars.Any(x => x.thumbnail.name == avatarID);
        }
        public static string RandomBuiltinAvatarID()
        {
            // Random.Range with floats can return its upper bound, so subtracting 0.001 keeps the
            // truncated index below Count. With 4 avatars the value falls in 0 to 3.999, and the
            // cast gives 0 to 3.
            return BuiltInAvatars[(int)UnityEngine.Random.Range(0, BuiltInAvatars.Count - 0.001f)].thumbnail.name;
        }
        public static BuiltInAvatar BuiltInAvatarById(string id)
        {
            return BuiltInAvatars.Find(x => x.thumbnail.name == id);
        }

        void Start()
        {

        }

        void Update()
        {

        }
    }
}
