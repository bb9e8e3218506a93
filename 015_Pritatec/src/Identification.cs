using UnityEngine;

namespace Pritatec
{
	/// <summary>
	/// Used to identify systems that need to run differently depending on which instance of the system is present.
	/// </summary>
	public class Identification : MonoBehaviour
	{
		/// <summary>
		/// Public field; the setter lets code assign it without the inspector.
		/// </summary>
		public IdentificationTag ID;
		public void SetIdentificationTag( IdentificationTag id )
		{
			ID = id;
		}
	}
}
