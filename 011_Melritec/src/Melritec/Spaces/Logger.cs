using UnityEngine;

namespace Melritec.Spaces
{
	/// <summary>
	/// Create a simple MonoBehavior component that allows to log to unity debug from unity event systems.
	/// Since unity does not allow to catch exceptions that were thrown from unity event systems, 
	/// this class can be used to circumvent this limitation.
	/// </summary>
	public class Logger : MonoBehaviour
	{
		public void DebugLog(string message)
		{
			Debug.Log(message);
		}

		public void DebugLog(string message, UnityEngine.Object context)
		{
			Debug.Log(message, context);
		}
	}
}
