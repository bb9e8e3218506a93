using UnityEngine;

namespace Pritatec
{
	/// <summary>
	/// Deactivates the attached GameObject when the scene starts.
	/// </summary>
	public class DeactivateOnStart : MonoBehaviour
	{
		private void Start()
		{
			// Runs after other components' Awake and OnEnable, so the object initialises once
			// before hiding.
			gameObject.SetActive(false);
		}
	}
}
