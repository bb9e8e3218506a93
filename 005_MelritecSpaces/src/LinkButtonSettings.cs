/*
 * Keeps a link button's label and target URL in step with its WorkspaceObject, which stores them
 * as textFieldContent and link. On Start it waits one frame and then pushes the stored values
 * through the ButtonText and LinkUrl setters. Later edits go through the same setters. Each setter
 * writes to the WorkspaceObject first and then refreshes either the child TextMeshPro labels or
 * the child UILinkButton's url from that stored value.
 */
using Fusion;
using UnityEngine;
using System.Collections;
using TMPro;
using Battlehub.RTEditor;
using Battlehub.RTCommon;
using System.Collections.Generic;

namespace Melritec.Spaces
{
    public class LinkButtonSettings : MonoBehaviour
    {
        private string buttonText;
        private string linkUrl;
        private WorkspaceObject _wo;

        public string ButtonText
        {
            get => buttonText;
            set
            {
                // Only a real change writes through; assigning the current value touches neither
                // the WorkspaceObject nor the labels.
                if (buttonText != value)
                {
                    buttonText = value;

                    wo.textFieldContent = value;

                    RefreshButtonTextVisuals();
                }
            }
        }

        public void RefreshButtonTextVisuals()
        {
            // Inactive children are included, so every TextMeshProUGUI under this object, hidden
            // or not, gets the text now held by the WorkspaceObject.
            TextMeshProUGUI[] buttonText = GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (TextMeshProUGUI text in buttonText)
            {
                text.text = wo.textFieldContent;
            }
        }

        public string LinkUrl
        {
            get => linkUrl;
            set
            {
                if (linkUrl != value)
                {
                    // The backing field and the WorkspaceObject both receive the corrected form,
                    // not the raw input.
                    string validatedUrl = ValidateUrl(value);
                    linkUrl = validatedUrl;

                    wo.link = validatedUrl;

                    // If the URL was corrected, refresh the inspector to show the updated value
                    if (validatedUrl != value)
                    {
                        Debug.LogWarning($"URL was automatically corrected from '{value}' to '{validatedUrl}'", this);
                        RefreshInspector();
                    }

                    // This runs whether or not the URL was corrected, so the child button gets the
                    // value just stored in wo.link.
                    UpdateURL();
                }
            }
        }

        public void UpdateURL()
        {
            UILinkButton button = GetComponentInChildren<UILinkButton>(true);
            button.url = wo.link;
        }


        /// <summary>
        /// The sibling WorkspaceObject is looked up once and cached; every setter and refresh reads
        /// and writes through it.
        /// </summary>
        private WorkspaceObject wo
        {
            get
            {
                if (_wo == null) 
                {
                    _wo = GetComponent<WorkspaceObject>();
                
                }
                return _wo;

            }
        }

        /// <summary>
        /// Unity runs this as a coroutine. Both backing fields start null, so a non-null stored
        /// value passes the change check and is written back and displayed. A null stored value
        /// leaves the button untouched.
        /// </summary>
        private IEnumerator Start()
        {
            // Wait for the WorkspaceObject to be fully initialized
            yield return null;

            // Load values from WorkspaceObject
            ButtonText = wo.textFieldContent;
            LinkUrl = wo.link;
        }

        /// <summary>
        /// Validates and corrects URLs to ensure they start with "https://", "http://" or "www."
        /// </summary>
        /// <param name="url">The URL to validate</param>
        /// <returns>Corrected URL</returns>
        private string ValidateUrl(string url)
        {
            // Null or empty input is returned unchanged, so the link can be cleared, and OpenLink
            // then refuses to open it.
            if (string.IsNullOrEmpty(url)) return url;

            // Remove any newlines and trim
            url = url.Replace("\n", "").Replace("\r", "").Trim();

            // Check if URL already starts with https://, http:// or www.
            if (url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) || 
                url.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) || 
                url.StartsWith("www.", System.StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            // Add https:// prefix to ensure proper URL format
            return "https://" + url;
        }

        public void OpenLink()
        {
            // The URL is opened through Application.OpenURL only when one is set; otherwise only a
            // warning is logged.
            if (!string.IsNullOrEmpty(LinkUrl))
            {
                Debug.Log($"Opening link: {LinkUrl}", this);
                Application.OpenURL(LinkUrl);
            }
            else
            {
                Debug.LogWarning("LinkUrl is empty. Cannot open link.", this);
            }
        }

        public void RefreshInspector()
        {
            // When IOC returns no runtime editor, nothing happens. Otherwise the inspector window
            // is activated and this component's editor is reloaded so a corrected value shows up.
            IRuntimeEditor editor = IOC.Resolve<IRuntimeEditor>();

            if (editor != null)
            {
                editor.ActivateWindow(RuntimeWindowType.Inspector);

                ExposeToEditor exposeToEditor = GetComponent<ExposeToEditor>();
                exposeToEditor.ReloadComponentEditor(this, true);
            }
        }
    }
}
