/*
 * IsEmulator always returns false.
 */
using UnityEngine;


namespace Melritec.Spaces
{
	public static class SpacesRuntimeData
	{
		public static bool IsEmulator()
		{
			return false;
		}
	}
}
