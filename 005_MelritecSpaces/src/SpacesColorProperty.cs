/*
 * Paints one colour onto every material under this object and keeps each material's own colour so
 * it can be restored. Sprite renderers and TextMeshPro objects are left alone. Awake records the
 * materials and registers with the WorkspaceObject. The colour setter reports to the
 * WorkspaceObject and then repaints the materials. OnDestroy restores the colours and unregisters.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Melritec.Spaces
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(WorkspaceObject))]
    public class SpacesColorProperty : MonoBehaviour
    {
        [System.Serializable]
        public class MaterialColor
        {
            /// <summary>
            /// Only materialInstance and originalColor are read. The renderer and index are
            /// recorded alongside them.
            /// </summary>
            public Renderer renderer;
            public int materialIndex;
            public Material materialInstance;
            public Color originalColor;
        }

        /// <summary>
        /// Filled once in Awake, so materials added later are never tinted or restored.
        /// </summary>
        private List<MaterialColor> originalMaterialColors = new List<MaterialColor>();

        private Color _color;
        public Color color
        {
            get { return _color; }
            set
            {
                // There is no change check, so every assignment, even of the same colour, notifies
                // the WorkspaceObject and rewrites all materials.
                _color = value;
                NotifyColorChanged();
                UpdateMaterials();
            }
        }
        public Color mainOriginalColor
        {
            get
            {
                // The first recorded material stands for the object's original colour. White is
                // returned when no material was found.
                if (originalMaterialColors.Count > 0)
                {
                    return originalMaterialColors[0].originalColor;
                }
                return Color.white;
            }
        }

        void Awake()
        {
            SaveOriginalColors();
            GetComponent<WorkspaceObject>().OnColorPropertyAdded(this);
        }

        void OnDestroy()
        {
            // Each material gets its own original colour back after the setter paints them all
            // alike. For example, with one red and one blue material, the setter paints both red
            // and the reset returns the second to blue.
            color = mainOriginalColor;
            ResetToOriginalColors();
            GetComponent<WorkspaceObject>().OnColorPropertyRemoved();
        }

        void SaveOriginalColors()
        {
            // Get all renderers on this GameObject and its children
            Renderer[] renderers = GetComponentsInChildren<Renderer>();

            foreach (Renderer renderer in renderers)
            {
                if (renderer is SpriteRenderer || renderer.GetComponent<TextMeshPro>() != null) continue;

                // Renderer.materials gives this renderer its own material instances, so tinting
                // does not change shared assets.
                Material[] materials = renderer.materials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    // Check if we already have this material instance
                    if (!originalMaterialColors.Exists(m => m.materialInstance == material))
                    {
                        MaterialColor color = new MaterialColor
                        {
                            renderer = renderer,
                            materialIndex = i,
                            materialInstance = material,
                            originalColor = material.color
                        };
                        originalMaterialColors.Add(color);
                    }
                }
            }
        }

        public void ResetToOriginalColors()
        {
            foreach (var materialColor in originalMaterialColors)
            {
                // Destroyed materials compare equal to null in Unity and are skipped.
                if (materialColor.materialInstance != null)
                {
                    materialColor.materialInstance.color = materialColor.originalColor;
                }
            }
        }

        public void NotifyColorChanged()
        {
            GetComponent<WorkspaceObject>().SetColor(color);
        }

        public void UpdateMaterials()
        {
            foreach (var materialColor in originalMaterialColors)
            {
                if (materialColor.materialInstance != null)
                {
                    materialColor.materialInstance.color = color;
                }
            }
        }
    }

    public class SpacesColorPropertyDescriptor : Battlehub.RTEditor.ComponentDescriptorBase<SpacesColorProperty>
    {
        public override Battlehub.RTEditor.PropertyDescriptor[] GetProperties(Battlehub.RTEditor.ComponentEditor editor, object converter)
        {
            // Exposes the colour property, so editor changes go through the setter and reach the
            // WorkspaceObject and the materials.
            var colorProp = Battlehub.Utils.Strong.MemberInfo<SpacesColorProperty, Color>(x => x.color
            );
            return new Battlehub.RTEditor.PropertyDescriptor[]
            {
                new Battlehub.RTEditor.PropertyDescriptor("Color", editor.Components, colorProp),

            };
        }
    }

}
