/*
 * When the room loads, spawns a networked quiz at each QuizHolder, parents it there and feeds it
 * the holder's quiz data; a single quiz popup is created if none exists.
 */
using Fusion;
using Melritec.Spaces.Utils;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
    public class QuizSpawner : MonoBehaviour
    {
        [SerializeField] 
        private GameObject quizPrefab;

        [SerializeField]
        private GameObject quizPopupPrefab;

        void Start()
        {
            FindObjectOfType<RoomController>().OnRoomLoaded += SpawnQuiz;
        }

        public void SpawnQuiz(string roonName)
        {
            var runner = FindObjectOfType<NetworkRunner>();

            var holders = FindObjectsOfType<QuizHolder>();

            if (holders != null && holders.Length > 0)
            {
                foreach (var holder in holders)
                {
                    // Spawning through the NetworkRunner makes the quiz a networked object rather
                    // than a local copy.
                    var quiz = runner.Spawn(quizPrefab, holder.transform.position,
                        holder.transform.rotation);
                    quiz.transform.SetParent(holder.transform);
                    
                    quiz.GetComponent<QuizHandler>().quizData = holder.quizData;
                    quiz.GetComponent<QuizHandler>().UpdateQuiz();
                }
                
                // The popup is only created when at least one holder exists.
                if (QuizPopup.Instance == null) 
                {
                    Instantiate(quizPopupPrefab);
                }
            }
        }

        void Update()
        {
            
        }
    }
}
