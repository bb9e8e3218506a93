using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
	[RequireComponent(typeof(HighlightController))]
	[RequireComponent(typeof(SpacesNetworkIdentity))]
	public class SpacesNetworkHighlightController : SpacesNetworkComponent, IResettable
	{
		private HighlightController _highlightController;
		public HighlightController highlightController
		{
			get
			{
				if (_highlightController == null)
					Setup();

				return _highlightController;
			}
			private set => _highlightController = value;
		}

		// ---------------------------------------------------------------
		// Synchronized state
		//
		// Two fields because the color override on the HighlightController can be null.
		// We encode the nullable with `hasMarkedColor` + a non-null color field.
		// ---------------------------------------------------------------

		/// <summary>
		/// [Networked] Mirror of HighlightController.IsMarked. Synced across clients.
		/// </summary>
		[Tooltip("[Networked] Mirror of HighlightController.IsMarked. Synced across clients.")]
		public bool isMarked;

		/// <summary>
		/// [Networked] Whether the marked state uses a color override (MarkObject(Color)).
		/// </summary>
		[Tooltip("[Networked] Whether the marked state uses a color override (MarkObject(Color)).")]
		public bool hasMarkedColor;

		/// <summary>
		/// [Networked] The marked color override. Only used when hasMarkedColor is true.
		/// </summary>
		[Tooltip("[Networked] The marked color override. Only used when hasMarkedColor is true.")]
		public Color markedColor = Color.white;

		// Snapshot for ResetObject.
		private bool isMarkedOriginal;
		/// <summary>
		/// Second field encodes whether the nullable color override had a value.
		/// </summary>
		private bool hasMarkedColorOriginal;
		private Color markedColorOriginal;

		#region IResettable
		private bool _isResetting = false;
		public bool IsResetting => _isResetting;
		#endregion

		public void Awake()
		{
			Setup();
			CaptureFromLive();
			SetCurrentStateAsOriginal();
		}

		public void OnEnable()
		{
			ApplyToLive();
		}

		private void Setup()
		{
			if (_highlightController != null)
				return;

			_highlightController = GetComponent<HighlightController>();
		}

		public void LateUpdate()
		{
			// The owner pushes changes; a non-owner that sees a local edit first asks for
			// authority and sends on a later frame.
			if (identity.HasAuthority)
			{
				if (ChangedLocally())
				{
					CaptureFromLive();
					sendUpdateDelegate?.Invoke();
				}

				// Unless pinned, authority is released every frame it is held; the release only
				// takes effect if nothing pins it first.
				if (!identity.KeepAuthority)
					identity.ReleaseAuthority();
			}
			else if (ChangedLocally())
			{
				identity.RequestAuthority();
			}
		}
		public bool ChangedLocally()
		{
			var currentColor = highlightController.MarkedColorOverride;
			bool currentHasColor = currentColor.HasValue;

			if (highlightController.IsMarked != isMarked) return true;
			if (currentHasColor != hasMarkedColor) return true;
			// Color is compared only when an override exists, so a stale markedColor is ignored.
			if (currentHasColor && currentColor.Value != markedColor) return true;

			return false;
		}

		// Snapshot current HighlightController state into the network fields.
		private void CaptureFromLive()
		{
			var currentColor = highlightController.MarkedColorOverride;
			isMarked = highlightController.IsMarked;
			hasMarkedColor = currentColor.HasValue;
			// markedColor keeps its last value when there is no override, matching how
			// ChangedLocally ignores it.
			if (hasMarkedColor)
				markedColor = currentColor.Value;
		}

		// ---------------------------------------------------------------
		// Network apply (called when remote data arrives)
		// ---------------------------------------------------------------
		public void NetworkToLocal()
		{
			ApplyToLive();
		}

		// Drives HighlightController to match the network state. Must be idempotent — also
		// called from OnEnable.
		private void ApplyToLive()
		{
			var currentColor = highlightController.MarkedColorOverride;
			bool currentHasColor = currentColor.HasValue;

			// Equal state — no-op.
			if (highlightController.IsMarked == isMarked &&
			    currentHasColor == hasMarkedColor &&
			    (!hasMarkedColor || currentColor.Value == markedColor))
			{
				return;
			}

			// Unmarking clears the override too, so hasMarkedColor is not looked at.
			if (!isMarked)
			{
				highlightController.UnmarkObject();
				return;
			}

			if (hasMarkedColor)
				highlightController.MarkObject(markedColor);
			else
				highlightController.MarkObject();
		}

		// ---------------------------------------------------------------
		// IResettable
		// ---------------------------------------------------------------
		public void SetCurrentStateAsOriginal()
		{
			isMarkedOriginal = isMarked;
			hasMarkedColorOriginal = hasMarkedColor;
			markedColorOriginal = markedColor;
		}

		public void ResetObject()
		{
			_isResetting = true;

			isMarked = isMarkedOriginal;
			hasMarkedColor = hasMarkedColorOriginal;
			markedColor = markedColorOriginal;

			ApplyToLive();
			
			// Push the restored state to peers when we hold authority.
			if (identity.HasAuthority)
				sendUpdateDelegate?.Invoke();

			_isResetting = false;
		}
	}
}
