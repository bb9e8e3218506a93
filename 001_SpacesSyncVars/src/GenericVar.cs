/*
 * Base for assets that hold one value. The live value is reset to the inspector default whenever
 * the asset is enabled, and it is changed only through ChangeValue, which notifies onValueChanged
 * subscribers.
 */
using System;
using UnityEngine;

namespace Spaces.SyncVars
{
    public abstract class GenericVar<TYPE> : ScriptableObject
    {
        // can be set as value from start
        [SerializeField]
        TYPE defaultValue;
        // should be set by code only
        protected TYPE value;
        public TYPE Value
        {
            get
            {
                return this.value;
            }
        }

        public Action<TYPE> onValueChanged;
        public bool isCurrentlySynced;

        void OnEnable()
        {
            value = defaultValue;
        }

        public void ChangeValue(TYPE newValue)
        {
            // Equality uses the type's Equals, so setting the current value again neither logs nor
            // fires listeners.
            if (!newValue.Equals(value))
            {
                this.value = newValue;
                Debug.Log($"<color=red>{name}: Value changed to {value?.ToString()}</color>");
                onValueChanged?.Invoke(value);
            }
        }

        public void SetToDefaultValue()
        {
            ChangeValue(defaultValue);
        }
    }
}
