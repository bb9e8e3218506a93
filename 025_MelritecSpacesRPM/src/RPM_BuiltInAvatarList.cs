/*
 * Asset created from the Spaces/RPM_BuiltInAvatarList menu that holds a list of built-in avatars.
 * The list is edited in the Inspector through the serialized field and exposed through the
 * getter-only BuiltInAvatars property, alongside a Ready Player Me BodyType that defaults to
 * HalfBody.
 */
using System.Collections.Generic;
using UnityEngine;
using ReadyPlayerMe.Core;

namespace Melritec.Spaces.RPM
{
    [CreateAssetMenu(fileName = "RPM_BuiltInAvatarList", menuName = "Spaces/RPM_BuiltInAvatarList")]
    public class RPM_BuiltInAvatarList : ScriptableObject
    {
        public List<BuiltInAvatar> BuiltInAvatars { get { return builtInAvatar; } }
        [SerializeField] List<BuiltInAvatar> builtInAvatar = new List<BuiltInAvatar>();
        public BodyType bodyType = BodyType.HalfBody;
    }
}
