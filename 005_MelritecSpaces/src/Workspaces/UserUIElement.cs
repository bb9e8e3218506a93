using Melritec.Spaces.Platform;
using UnityEngine;
using TMPro;

namespace Melritec.Spaces.Workspaces
{
    /**
     * This class defines an element in the displayed user list of an
     * add / access / edit workspace menu.
     */
    public class UserUIElement : MonoBehaviour
    {
        private SpacesPlatformClient.AppUser userInfo;
        [SerializeField] private TMP_Text nameField;
        [SerializeField] private TMP_Text idField;

        /// <summary>
        /// Null until SetUserInfo(AppUser) is called; the string overload alone does not set it.
        /// </summary>
        public SpacesPlatformClient.AppUser UserInfo { get { return userInfo; } }

        /**
         * Set the UI elements values from the given UserInfo struct.
         */
        public void SetUserInfo(SpacesPlatformClient.AppUser user)
        {
            userInfo = user;
            // The GameObject is renamed with both names so rows are easy to tell apart in the
            // hierarchy.
            SetUserInfo(user.username, user.unique_username);
        }

        /**
         * Set the UI elements values to the display name and id values.
         */
        public void SetUserInfo(string username, string uniqueUsername)
        {
            nameField.text = username;
            idField.text = uniqueUsername;
            gameObject.name = $"User {username}, {uniqueUsername} - UI Element";
        }
    }
}
