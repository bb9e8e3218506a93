using System;
using UnityEngine;


namespace CrazyMinnow.SALSA
{
	/// <summary>
	/// This provides the mapping for the GenericController interface to allow
	/// Mecanim based Animator s the ability to interact with SALSA through a
	/// standard controller.
	/// </summary>
	public class AnimatorController : GenericController
    {
		/// <value>
		/// The animator controller to interact with
		/// </value>
		public Animator controller;
		/// <value>
		/// The animatorParameter (from the AnimatorControllerParameter list)
		/// to be interacted with.
		/// </value>
		public AnimatorControllerParameter animatorParameter;
		/// <value>
		/// Whether a trigger parameter is also fired/reset on the OFF transition.
		/// </value>
		public bool isTriggerBiDirectional;
		/// <value>
		/// The index in the AnimatorControllerParameter list for the animatorParameter
		/// </value>
		private int parameterIndex;
		/// <value>
		/// The max fraction (fracMax always being 1 in a Generic controller)
		/// </value>
		private float fracMax = 1f;

		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		/// <param name="controller">The Animator Controller to interact with.</param>
		/// <param name="animatorParameter">The animatorParameter (from the AnimatorControllerParameter list) to be interacted with.</param>
		/// <param name="isTriggerBiDirectional">Whether a trigger parameter is also fired/reset on the OFF transition.</param>
		/// <param name="parameterIndex">The index in the AnimatorControllerParameter list for the animatorParameter.</param>
		public AnimatorController (Animator controller, AnimatorControllerParameter animatorParameter, int parameterIndex, bool isTriggerBiDirectional)
		{
			// parameterIndex is used only for identity. The animator is always addressed by
			// animatorParameter.name.
			this.controller = controller;
			this.animatorParameter = animatorParameter;
			this.parameterIndex = parameterIndex;
			this.isTriggerBiDirectional = isTriggerBiDirectional;
		}

		/// <summary>
		/// Gets the instance identifier of the Expression controller. The format of the
		/// ID depends on the type of Expression Controller that this is.
		/// </summary>
		/// <returns>The identifier.</returns>
		public override int GetID()
		{
			// The type fills the thousands digit and parameterIndex the rest, so a float at index
			// 5 gives 2005. An index of 1000 or more would overlap the next type's range.
			int icType = 0;
			if (animatorParameter.type == AnimatorControllerParameterType.Bool)
            {
                icType = 1; // BOOL
            }
            if (animatorParameter.type == AnimatorControllerParameterType.Float)
            {
                icType = 2; // FLOAT
            }
            if (animatorParameter.type == AnimatorControllerParameterType.Int)
            {
                icType = 3; // INT
            }
            if (animatorParameter.type == AnimatorControllerParameterType.Trigger)
            {
                icType = 4; // TRIGGER
            }

			// The animator's instance ID is scaled by 10000 to leave room for the four-digit type
			// and index code.
			return SalsaUtil.GetSignedID(controller.GetInstanceID() * 10000,
				(icType * 1000) + parameterIndex);
		}
		/// <summary>
		/// Enacts a change in the Expression controller.
		/// </summary>
		/// <param name="lerper">A value greater than zero indicating the increment in 
		/// the given direction.</param>
		/// <param name="isActivating">The direction for the increment.</param>
		public override void SetLerp(float lerper, bool isActivating)
		{ // called in both conditions

            // Only the float state is lerped here; the other parameter types
            // are handled in the ON/OFF start/finish overrides.
            if (animatorParameter.type == AnimatorControllerParameterType.Float)
            {
                // Float parameters run from 0 to fracMax with no captured start, so outside
                // changes to them are overwritten. For example, fracMax 0.8 and lerper 0.5 write
                // 0.4.
                float result = Mathf.Lerp(0f, fracMax, lerper);
                controller.SetFloat(animatorParameter.name, result);
            }

			// The base then runs the phase hooks, after the float has been written.
			base.SetLerp(lerper, isActivating);
		}
		/// <summary>
		/// A low level function that allows indivdual values to be set for the target end 
		/// state from off to on. This overrides the base class.
		/// </summary>
		/// <param name="frac">The value between 0-1f to QP QM trigger.</param>
		public override void SetFrac(float frac)
        {
            // Only float parameters are scaled by this value.
            fracMax = frac;
        }

		/// <summary>
		/// Sets the animator parameter when the ON lerp starts -- remember that SetLerp
		/// is called in both the QP and QM states!
		/// </summary>
		protected override void ON_Start()
		{ // when the QP starts to lerp
			base.ON_Start();

			switch (animatorParameter.type)
            {
            case AnimatorControllerParameterType.Bool:
                controller.SetBool(animatorParameter.name, true);
                break;
            case AnimatorControllerParameterType.Int:
                // An int parameter reads 0 while ON is under way, 1 once ON has finished, and 0
                // again when OFF finishes.
                controller.SetInteger(animatorParameter.name, 0);
                break;
            case AnimatorControllerParameterType.Trigger:
				controller.SetTrigger(animatorParameter.name);
				break;
            }
		}
		/// <summary>
		/// Sets the animator parameter when the ON lerp finishes -- remember that SetLerp
		/// is called in both the QP and QM states!
		/// </summary>
		protected override void ON_Finish()
		{ // when the QP has suposedly completed (may call multiple times)
			base.ON_Finish();

			switch (animatorParameter.type)
            {
			case AnimatorControllerParameterType.Int:
                controller.SetInteger(animatorParameter.name, 1);
				break;
			case AnimatorControllerParameterType.Trigger:
				// Resetting at ON finish clears the trigger if the animator has not consumed it
				// yet.
				controller.ResetTrigger(animatorParameter.name);
				break;
			}
		}
		/// <summary>
		/// Sets the animator parameter when the OFF lerp starts -- remember that SetLerp
		/// is called in both the QP and QM states!
		/// </summary>
		protected override void OFF_Start()
		{ // when the QM starts to lerp
			base.OFF_Start();

			switch (animatorParameter.type)
            {
			case AnimatorControllerParameterType.Bool:
                controller.SetBool(animatorParameter.name, false);
				break;
            case AnimatorControllerParameterType.Trigger:
				// Non-bidirectional triggers fire only on ON.
				if (isTriggerBiDirectional)
				{
					controller.SetTrigger(animatorParameter.name);
				}
				break;
			}
		}
		/// <summary>
		/// Sets the animator parameter when the OFF lerp finishes -- remember that SetLerp
		/// is called in both the QP and QM states!
		/// </summary>
		protected override void OFF_Finish()
		{ // when the QM has suposedly completed (may call multiple times)
			base.OFF_Finish();

			switch (animatorParameter.type)
            {
			case AnimatorControllerParameterType.Int:
				controller.SetInteger(animatorParameter.name, 0);
				break;
			case AnimatorControllerParameterType.Trigger:
				if (isTriggerBiDirectional)
				{
					controller.ResetTrigger(animatorParameter.name);
				}
				break;
			}
		}
		/// <summary>
		/// Checks equality of the Expression controller to another for dupplicate checks.
		/// </summary>
		/// <param name="other">The Expression controller to check against.</param>
		/// <returns><c>true</c> if the controllers are equal; otherwise, <c>false</c>.</returns>
		public override bool Equals(IExpressionController other)
		{
			AnimatorController o = other as AnimatorController;
			// Identity is the animator plus parameterIndex, matching GetID.
			if (o != null && this.controller.GetInstanceID() == o.controller.GetInstanceID() &&
				this.parameterIndex == o.parameterIndex)
			{
				return true;
			}

			return false;
		}
		/// <summary>
		/// Gets the owner object.
		/// </summary>
		/// <returns>The object.</returns>
		public override GameObject GetObject()
		{
			return controller.gameObject;
		}
		/// <summary>
		/// Determines whether the Expression controller is valid.
		/// </summary>
		/// <returns><c>true</c> if this instance is invalid; otherwise, <c>false</c>.</returns>
		public override bool HasInvalidController()
		{
			return (controller == null);
		}
		/// <summary>
		/// Logs the Expression controller's type. Used for runtime troubleshooting.
		/// </summary>
		public override void LogType()
		{
			Debug.Log("Type of AnimatorController: " + controller);
		}
	}
}
