/*
 * Marks a teleport target that, while hovered is set, pulses its scale and shows the hover color,
 * otherwise restoring the size and color captured in Awake.
 */
using UnityEngine;

namespace Pritatec.Teleporter {
	public class TeleportPoint : MonoBehaviour {

		void Awake() {
			// Only the x scale is kept, so a non-uniform start scale is restored as uniform.
			startSize = transform.localScale.x;

			ren = GetComponentInChildren<Renderer>();
			startColor = ren.material.color;
		}

		public Transform destination;
		public bool useDestinationHeight;

		public bool hovered;
		public Color colorOnHover;
		private Color startColor = Color.green;
		private float startSize;
		private float counter;

		private Renderer ren;

		public void Hide()
		{
			if (ren != null) {
				ren.enabled = false;
			}
		}

		public void Show()
		{
			if (ren != null) {
				ren.enabled = true;
			}
		}



		
		void Update() {

			if (hovered) {
				counter += Time.deltaTime;
				// counter*2 makes one full pulse per second; at counter 0.25, PingPong gives 0.5,
				// so size 0.25.
				float size = Mathf.Lerp(0.2f, 0.3f, Mathf.PingPong((counter*2), 1));
				transform.localScale = new Vector3(size, size, size);
				if (ren != null) {
					ren.material.color = colorOnHover;
				}
			}
			else {
				if (ren != null) {
					ren.material.color = startColor;
				}
				transform.localScale = new Vector3(startSize, startSize, startSize);
			}
		}
	}

}
