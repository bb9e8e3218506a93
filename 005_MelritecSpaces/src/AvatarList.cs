/*
 * Holds an editor-created asset of named avatar portraits and maps a name to its position in that
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    [CreateAssetMenu(fileName = "AvatarList", menuName = "Spaces/AvatarList", order = 1)]
    public class AvatarList : ScriptableObject
    {
        [System.Serializable]
        public struct AvatarEntity
        {
            public string name;
            public Sprite portrait;
        }

        public List<AvatarEntity> avatars;

        /// <summary>
        /// Linear scan that returns the first matching index, so with duplicate names the earlier
        /// entry wins, and -1 when none matches.
        /// </summary>
        public int GetAvatarEntityIdByName(string name)
        {
            for (int i = 0; i < avatars.Count; i++)
            {
                if (avatars[i].name == name)
                    return i;
            }
            return -1;
        }
    }
}
