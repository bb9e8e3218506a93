using UnityEngine;
using UnityEngine.UI;

namespace StoryEvaluationSystem
{
    [RequireComponent(typeof(Toggle))]
    public class ShowStateAsUIToggle : MonoBehaviour
    {
        public StoryState state;
        Toggle toggle;
        // Start is called before the first frame update
        void Start()
        {
            toggle = GetComponent<Toggle>();
        }

        // Update is called once per frame
        void Update()
        {
            toggle.isOn = state.Value;
        }
    }
}
