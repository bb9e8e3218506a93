/*
 * Darkens a fade material while a collider on a chosen layer stays in this object's sphere
 * trigger, based on how near that collider's surface is to this object's position. Start and
 * trigger exit reset it to fully transparent and hide the renderer.
 */
using UnityEngine;

namespace Pritatec
{
	[RequireComponent(typeof(SphereCollider))]
	public class BlackoutTrigger : MonoBehaviour
	{
		public Material fadeMaterial;
		public Renderer fadeRenderer;

		[Tooltip("Starting to fade when player is this distance away of measureCollider.")]
		public float distanceToBlack = 0.1f;
		public float minimumDistance = 0.05f;
		public LayerMask layerMask = 0;


		private float fadeFactor;
		private Vector3 point;
		private float distPlayerToCollider;

		private void Start()
		{
			FadeIn();
		}

		private void OnTriggerStay( Collider other )
		{
			// Passes only when the collider's layer bit is set in layerMask; the default mask of 0
			// ignores every layer.
			if ((layerMask & (1 << other.gameObject.layer)) != (1 << other.gameObject.layer)) { return; }
			if (isActiveAndEnabled)
			{
				var fadeFactor = CalculateFadeFactor(other);
				fadeMaterial.color = new Color(0, 0, 0, 1 - fadeFactor);

				if (fadeRenderer != null)
				{
					fadeRenderer.enabled = fadeFactor < 1.0f;
				}
			}
		}

		private void OnTriggerExit( Collider other )
		{
			if ((layerMask & (1 << other.gameObject.layer)) != (1 << other.gameObject.layer)) { return; }

			FadeIn();
		}

		private float CalculateFadeFactor( Collider col )
		{
			point = Physics.ClosestPoint(transform.position, col, col.transform.position, col.transform.rotation);
			distPlayerToCollider = Vector3.Distance(point, transform.position);
			if (distPlayerToCollider > minimumDistance)
			{
				// Example: minimumDistance 0.05, distanceToBlack 0.1 and distance 0.1 give 0.5, so
				// alpha 0.5; from 0.15 up the clamp gives 1, alpha 0 and a hidden renderer.
				fadeFactor = (distPlayerToCollider - minimumDistance) / distanceToBlack;
			}
			else
			{
				fadeFactor = 0;
			}

			return Mathf.Clamp01(fadeFactor);
		}

		private void FadeIn()
		{
			fadeMaterial.color = new Color(0, 0, 0, 0);
			if (fadeRenderer != null)
			{
				fadeRenderer.enabled = false;
			}
		}
	}
}
