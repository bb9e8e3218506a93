/*
 * Stores an event name and an array of exercise name and content-identifier pairs, and reads them
 * by count or by index. An index outside 0 to GetExerciseCount() - 1 makes the getters throw.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    public class EventInfo : MonoBehaviour
    {
        [System.Serializable]
        public class ExerciseData
        {
            public string exerciseName;
            public string exerciseContentIdentifer;
        }

        [Header("This contains data about the current Event.\nYou can setup your info here for testing in the editor.\nWhen loaded in Spaces, it will be replaced with the actual Event Data.\n")]
        public string eventName;
        public ExerciseData[] exercises;

        public int GetExerciseCount()
        {
            return exercises.Length; 
        }
        public string GetExerciseName(int n)
        {
            return exercises[n].exerciseName;
        }
        public string GetExerciseContentIdentifier(int n)
        {
            return exercises[n].exerciseContentIdentifer;
        }
    }

}
