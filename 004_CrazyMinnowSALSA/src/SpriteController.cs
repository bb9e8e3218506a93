using System;
using UnityEngine;


namespace CrazyMinnow.SALSA
{
	/// <summary>
	/// Used to control sprite changes as facial expressions.
	/// </summary>
	public class SpriteController : Switcher
	{
		/// <title>Sprite Presets</title>
		/// Expressions animated with sprites contain all the frames needed in the sprite
		/// sheet; so just populate the inspector to match your particular flip-book setup.

		/// <value>
		/// The SpriteRenderer to affect.
		/// </value>
		private readonly SpriteRenderer renderer;
		/// <value>
		/// The flip-book animation frames. The first frame is used as the
		/// rest state unless the rest state is null.
		/// </value>
		readonly Sprite[] animationFrames;


		#region Class Defaults


		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		/// <param name="renderer">The sprite renderer to change.</param>
		/// <param name="animationFrames">Array of sprites to sequence in through the lerper increment.</param>
		/// <param name="onState">Onstate of the controller. See Switcher.cs</param>
		/// <param name="isRestNull">Null state. See Switcher.cs</param>
		public SpriteController(SpriteRenderer renderer, Sprite[] animationFrames, OnState onState, bool isRestNull = false)
		{
			// At least one frame is needed. SetOff reads animationFrames[0], and with no frames
			// SetOn's index clamps to -1.
			this.renderer = renderer;
			this.animationFrames = animationFrames;
			this.onState = onState;
			this.isRestNull = isRestNull;

			// lerper span covered by each flip-book frame
			this.frame = 1f / animationFrames.Length;
		}


		#endregion


		/// <summary>
		/// Gets the controllers ID.
		/// </summary>
		/// <returns>The identifier.</returns>
		public override int GetID()
		{
			// ID and Equals both use the renderer alone, so two controllers on the same renderer
			// count as duplicates.
			return renderer.GetInstanceID();
		}


		#region Lerp Control


		/// <summary>
		/// Sets the on state of the expression controller.
		/// </summary>
		/// <param name="lerper">The lerper value used to pick the sprite frame.</param>
		protected override void SetOn(float lerper)
		{
			// For example, 4 frames give frame 0.25. Lerper 0.6 gives 2.4, so index 2, and lerper
			// 1 gives 4, clamped to the last index 3.
			int index = Mathf.Clamp((int)(lerper / frame), 0, animationFrames.Length - 1);
						
			// just do a straight swap
			renderer.sprite = animationFrames[index];
			currentDelta = lerper;
		}
		/// <summary>
		/// Sets the off or null state of the expression controller.
		/// </summary>
		protected override void SetOff()
		{
			if (isRestNull)
			{
				// rest state is no sprite at all
				renderer.sprite = null;
			}
			else
			{
				// Normal off state for Sprites; reset the flip book to it's
				// first state
				renderer.sprite = animationFrames[0];
			}

			currentDelta = 0f;
		}


		#endregion


		/// <summary>
		/// Determine whether this instance is equal to the specified other.
		/// </summary>
		/// <param name="other">The object to compare.</param>
		/// <returns>true if other equals this instance. Otherwise, false.</returns>
		public override bool Equals(IExpressionController other)
		{
			SpriteController o = other as SpriteController;
			if (o != null && this.renderer == o.renderer)
			{
				return true;
			}

			return false;
		}
		/// <summary>
		/// Gets the object attached the expression controller's.
		/// </summary>
		/// <returns>The Unity object.</returns>
		public override GameObject GetObject()
		{
			return renderer.gameObject;
		}
		/// <summary>
		/// Determines whether the controller is invalid i.e its attached object does not exist
		/// </summary>
		/// <returns><c>true</c> if this instance is invalid; otherwise, <c>false</c>.</returns>
		public override bool HasInvalidController()
		{
			// Unity's overloaded == also reports a destroyed renderer as null.
			return (renderer == null);
		}
		/// <summary>
		/// Log the type of the controller
		/// </summary>
		public override void LogType()
		{
			Debug.Log("Type of SpriteController: " + renderer);
		}
	}
}
