using UnityEngine;
using UnityEngine.Events;
namespace ESim
{
    /// <summary>
    /// Watches its measure points every frame and switches its GameObjects and events only when the
    /// combined result changes.
    /// </summary>
    public class PowerCheck : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Reference all MeasurePoints and their required phases here, that are needed to activate the GO.")]
        [Header("Powering Conditions:")]
        private MeasurePointCondition[] measurePointsToCheck;

        [Tooltip("The GameObject that will be activated, if the MeasurePoint conditions are met.")]
        [Header("Powering Effects:")]
        [SerializeField]
        private GameObject[] gameObjectsToActivate;
        [SerializeField]
        [Tooltip("True: The GO will be activated, when the conditions are met; False: the GO will be deactivated, when the conditions are met.")]
        private bool gameObjectActivationState;

        [Tooltip("For debug only. Don't change in Inspector.")]
        [SerializeField]
        [Header("Don't change in Editor")]
        private bool _conditionsMet;
        public bool ConditionsMet
        {
            get { return _conditionsMet; }
        }

        [SerializeField]
        [Tooltip("Event that fires when all powering conditions are met.")]
        [Header("")]
        private UnityEvent OnAllPoweringConditionsMet;
        [SerializeField]
        [Tooltip("Event that fires when the powering conditions are no longer met.")]
        private UnityEvent OnPoweringConditionsNotMet;

        // Update is called once per frame
        void Update()
        {
            // Acting only on a change keeps SetActive and the events from firing every frame.
            bool conditionMet = checkPowerConditions();
            // _conditionsMet starts false, so if the conditions already fail on the first frame,
            // nothing is applied until they are met once.
            if (_conditionsMet != conditionMet)
            {
                powerIt(conditionMet);
                // Stored after powerIt so the handlers still see the previous ConditionsMet.
                _conditionsMet = conditionMet;
            }
        }

        /// <summary>
        /// Check the powering conditions of this PowerCheck component. Do not call this method to determine, whether a
        /// GameObject is being powered correctly after it has been activated for the first time. For this purpose, see
        /// <see cref="ConditionsMet"/> instead.
        /// </summary>
        /// <returns>Returns <see langword="true"/>, if all MeasurePoint conditions are being met. Returns <see langword="false"/>,
        /// if not or one of the conditions is not being met.</returns>
        public bool checkPowerConditions()
        {
            // All conditions must match exactly. An empty array returns true, so the objects power
            // up on the first frame.
            foreach(MeasurePointCondition mpc in measurePointsToCheck)
            {
                // Compares the phase by exact equality, so for example NPE does not satisfy a
                // condition that needs N or PE.
                if (mpc.gameObjectPoweringMP.phase != mpc.phaseNeeded)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Toggle the power on and off according to the bool.
        /// </summary>
        /// <param name="power"></param>
        private void powerIt(bool power)
        {
            // gameObjectActivationState flips the meaning: when false, meeting the conditions
            // deactivates the objects and losing them activates them.
            if (power)
            {
                foreach (GameObject go in gameObjectsToActivate)
                {
                    go.SetActive(gameObjectActivationState);
                }
                OnAllPoweringConditionsMet?.Invoke();
            }
            else
            {
                foreach (GameObject go in gameObjectsToActivate)
                {
                    go.SetActive(!gameObjectActivationState);
                }
                OnPoweringConditionsNotMet?.Invoke();
            }
        }
        [System.Serializable]
        public struct MeasurePointCondition
        {
            [Tooltip("The MeasurePoint to check.")]
            public ENode gameObjectPoweringMP;
            [Tooltip("The phase needed for this MeasurePoint to power the GameObject.")]
            public ENode.Phase phaseNeeded;
        }
    }
}
