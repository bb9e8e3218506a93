/*
 * Shows one template as a clickable tile with a name, an optional thumbnail and a border whose
 * color marks selection. SetupTemplateButtons stores the template and wires the click to an action
 * the caller supplies, while Select sets the border and raises OnSelected only when selecting.
 */
using System;
using Melritec.Spaces.Platform;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Melritec.Spaces.Workspaces
{
    /**
     * This class defines a selectable element, that represents a Template.
     */
    public class TemplateButton : MonoBehaviour
    {
        private Platform.SpacesPlatformClient.Template template;

        /// <summary>
        /// Color takes components from 0 to 1, so these values are given as bytes through Color32
        /// and converted.
        /// </summary>
        [SerializeField] private Color selectedColor = new Color32(245, 245, 184, 255);
        /// <summary>
        /// Border color when not selected; Awake applies it at start.
        /// </summary>
        [SerializeField] private Color defaultColor = new Color32(25, 30, 35, 255);

        [SerializeField] [Header("Template fields")] private Button templateButton;
        [SerializeField] private Image thumbnail;
        [SerializeField] private TMP_Text nameText;

        [SerializeField] [Header("Selection fields")] private Image border;

        private bool isSelected;

        public Platform.SpacesPlatformClient.Template Template => template;
        public string TemplateName => template.name;
        public string AssetBundleID => template.asset_bundle_identifier;
        public string Description => template.description;

        public bool IsSelected => isSelected;

        /// <summary>
        /// Raised only by Select(true), passing this button; deselecting raises nothing.
        /// </summary>
        public event Action<TemplateButton> OnSelected;

        void Awake()
        {
            // Starts unselected with the default border; no event fires, since OnSelected is
            // raised only on selection.
            Select(false);
        }

        public void SetupTemplateButtons(Platform.SpacesPlatformClient.Template template, UnityAction OnSelection,
            Sprite thumbnail = null)
        {
            this.template = template;
            nameText.text = template.name;
            // Without a thumbnail, the Image keeps the sprite it already has.
            if (thumbnail != null)
            {
                this.thumbnail.sprite = thumbnail;
            }
            templateButton.onClick.AddListener(OnSelection);
        }

        public void Select(bool isSelected)
        {
            this.isSelected = isSelected;
            border.color = isSelected ? selectedColor : defaultColor;
            if (isSelected)
            {
                OnSelected?.Invoke(this);
            }
        }
    }
}
