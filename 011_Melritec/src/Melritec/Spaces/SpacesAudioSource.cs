/*
 * Tags the AudioSource it requires with one of four channels.
 */
namespace Melritec.Spaces
{
	using UnityEngine;

	[RequireComponent(typeof(AudioSource))]
	public class SpacesAudioSource : MonoBehaviour
	{
		public AudioChannel audioChannel;

		public enum AudioChannel
		{
			SFX, Ambient, Voice, Music
		}
	}
}
