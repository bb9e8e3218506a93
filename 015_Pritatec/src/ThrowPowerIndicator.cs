using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace Pritatec
{
	/// <summary>
	/// Shows the exact ball‑throw strength on a small HUD indicator.
	///
	/// - Attach this to a Canvas GameObject inside the room prefab.
	/// - Assign:
	///     * <see cref="powerText"/>  → TMP label that shows the percentage (0‑100 %).
	///     * <see cref="powerBar"/>   → UI RectTransform whose height animates with the bar.
	///     * <see cref="indicator"/>  → The root panel/parent GameObject that should be hidden/shown.
	/// - Hooks up automatically to the local player's <see cref="SYLERIX_Mouse_Controller"/> if one is present.
	///   (The search is repeated every second so that it keeps working even if the local
	///    player object is spawned a little later than the indicator, or respawns.)
	/// </summary>
	public class ThrowPowerIndicator : MonoBehaviour
	{
		#region Private inspector data
		private SYLERIX_Mouse_Controller mouseController;        // Assigned automatically in Start()
		[SerializeField] private TextMeshProUGUI powerText; // Shows the value as text
		[SerializeField] private RectTransform powerBar;   // Scales vertically to mirror thrust
		[SerializeField] private GameObject indicator;     // Whole HUD – hidden when not throwing
		[SerializeField] private AudioSource loopSource;   // Plays a subtle “charge‑up” loop while aiming
		#endregion

		#region Loop audio parameters
		public float maxVolume;  // Max volume for loop source (blended by throw force)
		public float minVolume;  // Min volume for loop source (blended by throw force)
		public float minPitch;   // Min pitch for loop source (blended by throw force)
		public float maxPitch;   // Max pitch for loop source (blended by throw force)
		#endregion

		private float maxHeight; // Height of fully charged bar
		
		/// <summary>
		/// Search period in seconds; the timer starts at zero, so the first missing-controller
		/// frame searches immediately.
		/// </summary>
		private const float controllerSearchInterval = 1.0f;
		private float controllerSearchTimer;
		
		private bool indicatorHidden;

		#region Mono lifecycle
		private void Start()
		{
			// Cache the mouse controller once and early – allows this component to
			// be enabled and disabled independently of any other systems.
			mouseController = FindObjectOfType<SYLERIX_Mouse_Controller>(true);

			// Remember the starting height and collapse the bar to 0 % charge.
			maxHeight = powerBar.rect.height;
			powerBar.sizeDelta = new Vector2(powerBar.sizeDelta.x, 0);

			// Clears the hidden flag's first use: indicatorHidden starts false, so this call
			// really deactivates the panel and stops the loop.
			SetIndicatorHidden();
		}

		private void Update()
		{
			// Keep looking for the mouse controller in case it's instantiated later.
			if (mouseController == null)
			{
				// While no controller exists, FindObjectOfType runs at most once per second rather
				// than every frame.
				controllerSearchTimer -= Time.deltaTime;
				if (controllerSearchTimer <= 0.0f)
				{
					controllerSearchTimer = controllerSearchInterval;
					mouseController = FindObjectOfType<SYLERIX_Mouse_Controller>(true);
				}

				if (mouseController == null)
				{
					SetIndicatorHidden();
					return;
				}
			}

			// If we haven't found a valid controller or the system isn't enabled, hide the HUD.
			if (!mouseController.isActiveAndEnabled || mouseController.ThrowForce <= 0)
			{
				SetIndicatorHidden();
				return;
			}

			// Reactivates only on the hidden-to-shown transition, so SetActive is not called every
			// frame.
			if (indicatorHidden)
			{
				indicatorHidden = false;
				indicator.SetActive(true);
			}

			if (!loopSource.isPlaying)
			{
				loopSource.Play();
			}

			// -----------------------------------------------------------------
			// Compute the percentage 0‑100.
			// -----------------------------------------------------------------
			var currentValue =
				mouseController.ThrowForce / mouseController.maxThrowForce * 100.0f;

			// F0 rounds to a whole percent, e.g. a force of 7.5 with a maximum of 10 gives 75 and
			// shows "75%".
			powerText.text = currentValue.ToString("F0") + "%";

			// Scale the bar height proportionally between 0 → full height.
			powerBar.sizeDelta = new Vector2(powerBar.sizeDelta.x,
			currentValue * 0.01f * maxHeight);

			// -----------------------------------------------------------------
			// Audio feedback – scaled by the current value.
			// -----------------------------------------------------------------
			loopSource.volume =
				Mathf.Lerp(minVolume, maxVolume, currentValue * 0.01f);
			// Volume and pitch use the same 0 to 1 fraction, e.g. 75 % with pitch 0.8 to 1.2 gives
			// 1.1.
			loopSource.pitch =
				Mathf.Lerp(minPitch, maxPitch, currentValue * 0.01f);
		}
		#endregion
		
		/// <summary>
		/// Idempotent: after the first call it returns early, so hiding every frame does not
		/// restart or re-stop the audio.
		/// </summary>
		private void SetIndicatorHidden()
		{
			if (indicatorHidden)
			{
				return;
			}

			indicatorHidden = true;
			indicator.SetActive(false);
			loopSource.Stop();
		}
	}
}
