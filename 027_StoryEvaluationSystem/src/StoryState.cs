/*
 * A boolean story flag with two copies: a live Value used in play and an evaluationValue rebuilt
 * by replay for rule checks. Each resets to startValue separately.
 */
using UnityEngine;

namespace StoryEvaluationSystem
{
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/StoryState")]
    public class StoryState : ScriptableObject
    {
        public bool _value;
        public bool startValue;

        /// <summary>
        /// Plain access to the live value; it does not touch evaluationValue.
        /// </summary>
        public bool Value { get { return _value; } set { _value = value; } }

        [HideInInspector] public bool evaluationValue;

        public void Reset()
        {
            _value = startValue;
        }

        public void ResetEvaluationValue()
        {
            evaluationValue = startValue;
        }
    }
}
