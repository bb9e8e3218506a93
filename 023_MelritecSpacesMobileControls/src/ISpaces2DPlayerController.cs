/*
 * Read-only contract for a 2D player controller: movement and posture state, a motion reset, and
 * four events that pass the controller itself as their argument.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces.MobileControls
{
	public interface ISpaces2DPlayerController
	{ 
		bool IsMoving { get; }
		bool IsOnGround { get; }
		bool IsCrouching { get; }
		bool IsSprinting { get; }
		Vector3 Velocity { get; }
		Vector2 MotionInput { get; }

		void ResetMotion();

		event Action<ISpaces2DPlayerController> IsOnGroundChanged;
		event Action<ISpaces2DPlayerController> CrouchChanged;
		event Action<ISpaces2DPlayerController> SprintChanged;
		event Action<ISpaces2DPlayerController> Jumped;
	}
}
