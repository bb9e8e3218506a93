/*
 * Acts as one row in the modifiable object list, bound to a single ModifiableObject by Init. The
 * row's hide, lock and delete controls forward to that object, and turning the row on sets the
 * runtime editor selection. The object calls SetSelected on editor select and unselect, which
 * drives isSelected and the row's highlight and button states. Any gamemode change clears that
 * state.
 */
using System;
using Battlehub.RTCommon;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    public class ModifiableObjectListEntry : MonoBehaviour
    {
        public Image background;
        [SerializeField] TextMeshProUGUI nameObject;
        [SerializeField] Toggle listObjectToggle;
        [SerializeField] Toggle visibilityToggle;
        [SerializeField] Toggle lockToggle;
        [SerializeField] Button deleteButton;
        private ModifiableObject modObject;
        /// <summary>
        /// Reset to false on every gamemode change.
        /// </summary>
        private bool isSelected; //keep track of state across visits to MetaData-State


        /// <summary>
        /// Call once, right after instantiation, with every toggle and the button assigned; later
        /// lines dereference them without checks.
        /// </summary>
        public void Init(ModifiableObject modObject)
        {
            this.modObject = modObject;
            modObject.SetListEntry(this);

            // Also registers this row's Toggle with the parent ToggleGroup, so at most one row is
            // on at a time.
            GamemodeManager.Instance.OnGamemodeChanged += GamemodeChanged;

            //transform.parent is the toggle group 
            transform.parent.GetComponent<ToggleGroup>().RegisterToggle(GetComponent<Toggle>());

            //Register Listeners for list and toggle buttons
            listObjectToggle?.onValueChanged.AddListener(OnListSelectionChanged);
            visibilityToggle?.onValueChanged.AddListener(OnHideButton);
            lockToggle?.onValueChanged.AddListener(OnLockButton);
            deleteButton?.onClick.AddListener(OnDeleteButton);

            //initial state
            visibilityToggle.interactable = false;
            // Row controls stay disabled until the row is selected.
            lockToggle.interactable = false;
            deleteButton.interactable = false;
            
            string _name = modObject.gameObject.name;
            
            // Strips the suffix Unity adds to instantiated names: "Chair(Clone)" becomes "Chair".
            if (_name.Contains("(Clone)"))
            {
                _name = _name.Replace("(Clone)", "");
            }
            
            SetName(_name);
            
            // Mirrors Interactable.IsInteractable, or false without one. Setting isOn can fire the
            // lock listener added above, which calls SetLocked and writes the value into the
            // WorkspaceObject.
            SetLockToggle(modObject.Interactable != null ? modObject.Interactable.IsInteractable : false);
        }

        public void OnHideButton(bool hidden)
        {
            modObject.SetHidden(hidden);
        }

        public void OnLockButton(bool locked)
        {
            modObject.SetLocked(locked);
        }

        public void OnDeleteButton()
        {
            MediaController.Instance.DestroyModifiableObject(modObject);
        }

        private void OnDestroy()
        {
            Debug.Log("### OnDestroy " + name + "...", this);
            // Unsubscribes from the GamemodeManager instance so it no longer calls a destroyed
            // row.
            GamemodeManager.Instance.OnGamemodeChanged -= GamemodeChanged;
            
            transform.parent.GetComponent<ToggleGroup>().UnregisterToggle(GetComponent<Toggle>());
            
            //Deregister Listeners
            listObjectToggle?.onValueChanged.RemoveListener(OnListSelectionChanged);
            visibilityToggle?.onValueChanged.RemoveListener(modObject.SetHidden);
            lockToggle?.onValueChanged.RemoveListener(modObject.SetLocked);
            deleteButton?.onClick.RemoveListener(OnDeleteButton);

            // Logs how many gamemode subscribers remain and their targets.
            if (GamemodeManager.Instance != null)
            {
                Debug.Log(string.Format("### OnDestroy, GamemodeChangeCount = \n{0}, {1}",
                    GamemodeManager.Instance.OnGamemodeChanged.GetInvocationList().Length,
                    GetCallbacks(GamemodeManager.Instance.OnGamemodeChanged)));
            }
        }

        private void GamemodeChanged(GamemodeManager.Gamemode mode)
        {
            isSelected = false;
            UpdateListButtonInteractability();
        }

        //Set object interactable in Edit mode
        private void UpdateListButtonInteractability()
        {
            // SetIsOnWithoutNotify keeps OnListSelectionChanged from firing and reselecting the
            // object.
            if (listObjectToggle.isOn != isSelected)
            {
                listObjectToggle.SetIsOnWithoutNotify(isSelected);
                
            }
            visibilityToggle.interactable = isSelected;
            lockToggle.interactable = isSelected;
            deleteButton.interactable = isSelected;
            // The Image on this row acts as the selection highlight.
            GetComponent<Image>().enabled = isSelected;
        }

        /// <summary>
        /// Only the on state changes the editor selection; turning the row off does not deselect.
        /// </summary>
        public void OnListSelectionChanged(bool state)
        {
            if (state)
            {
                IOC.Resolve<IRTE>().Selection.objects = new GameObject[] { modObject.gameObject };
            }
        }

        public void SetSelected(bool isSelected)
        {
            this.isSelected = isSelected;
            UpdateListButtonInteractability();
        }

        public void SetName(string newName)
        {
            // Renames the row GameObject as well as the label.
            name = newName;
            nameObject.text = newName;
        }

        public void SetLockToggle(bool state)
        {
            lockToggle.isOn = state;
        }

        /// <summary>
        /// Lists the Target of each subscriber, one per line, for the OnDestroy log.
        /// </summary>
        public string GetCallbacks(Action<GamemodeManager.Gamemode> action)
        {
            string callbacks = "callbacks: \n";
            foreach (Delegate callback in action.GetInvocationList())
            {
                callbacks = callbacks + callback.Target.ToString() + "\n";
            }
            return callbacks;
        }
    }
}
