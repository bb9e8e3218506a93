/*
 * Gives motion modes an active flag whose setter calls OnActivate or OnDeactivate only when the
 * value actually changes, and each of those raises isActiveChanged.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces.MobileControls
{
	public abstract class MotionMode : MonoBehaviour
	{
		public event Action<MotionMode> isActiveChanged;

		private bool _active = false;
		public bool IsActive
		{ 
			get => _active; 
			set
			{
				if (value == _active)
					return;

				_active = value;

				if (value)
					OnActivate();
				else
					OnDeactivate();
			}
		}

		protected virtual void OnActivate()
		{
			isActiveChanged?.Invoke(this);
		}

		protected virtual void OnDeactivate()
		{
			isActiveChanged?.Invoke(this);
		}
	}

	public abstract class MotionMode<T> : MotionMode where T : MotionMode<T>
	{
		/// <summary>
		/// Hides the base event with a T-typed one; since base.OnActivate runs first, both events
		/// fire, the untyped one first.
		/// </summary>
		public new event Action<T> isActiveChanged;

		protected override void OnActivate()
		{
			base.OnActivate();
			isActiveChanged?.Invoke(this as T);
		}

		protected override void OnDeactivate()
		{
			base.OnDeactivate();
			isActiveChanged?.Invoke(this as T);
		}
	}
}
