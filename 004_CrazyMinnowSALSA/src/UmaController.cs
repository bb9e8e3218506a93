using System;
using UnityEngine;


namespace CrazyMinnow.SALSA
{
	/// <summary>
	/// Add a uma-uep controller to the Controllers list to create a pose based preset.
	/// </summary>
	public class UmaController : IExpressionController
	{
        /// <value>
        /// The UmaUepProxy reference.
        /// </value>
        public UmaUepProxy umaUepProxy;


        /// <value>
        /// The pose index in the umaUepProxy.
        /// </value>
        public int poseIndex;
		/// <value>
		/// The off state of the pose; the first of the two poses to lerp
		/// from and to.
		/// </value>
		public float min;
		/// <value>
		/// The initial starting value of the last update cycle.
		/// </value>
		private float start;
		/// <value>
		/// The on state value to move to in a fracMax result.
		/// </value>
		public float fullOnValue;
		/// <value>
		/// The last update applied from the delta manager for 
		/// previous update persistence -- and to ensure away setting
		/// is exactly as expected.
		/// </value>
        private float previousValue;
        /// <value>
        /// The actual current/target state during the OFF->ON lerping.
        /// </value>
        private float fracMax;
        /// <value>
        /// This is used to that HasDirtyInfluence() can pass the influence
        /// calculation to GetInfluenceStatus(). The constructor initializes
        /// this as false, and upon calling HasDirtyInfluence, if an influence
        /// is found on the controller's transform, this flag will be flipped
        /// to true; which will again be remedied during the next update cycle.
        /// </value>
        private bool isInfluenced = false;

		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		/// <param name="umaUepProxy">The umaUepProxy that contains the existing poses.</param>
		/// <param name="poseIndex">The index of the pose that you want to 
		/// affect (zero-based).</param>
		/// <param name="fullOnValue">The value to move your pose to when this is ON.</param>
		/// <param name="frac">An optional 'frac' parameter to automatically setup the initial
		/// fracMax variable from the min and max values. Default is 1.</param>
		public UmaController(UmaUepProxy umaUepProxy, int poseIndex, float fullOnValue, float frac = 1f)
        {
            // min is never set here, so it starts at 0 and SetFrac gives fracMax = frac *
            // fullOnValue. For example, fullOnValue 1 with frac 0.6 gives 0.6.
            this.umaUepProxy = umaUepProxy;
            this.poseIndex = poseIndex;
			this.fullOnValue = fullOnValue;
			
			SetFrac(frac);
        }


		/// <summary>
		/// Gets the instance identifier of the Expression controller. The format of the
		/// ID depends on the type of Expression Controller that this is.
		/// </summary>
		/// <returns>The identifier.</returns>
		public int GetID()
		{
			return SalsaUtil.GetSignedID(umaUepProxy.GetInstanceID() * 1000, poseIndex);
		}
		/// <summary>
		/// Enacts a change in the Expression controller.
		/// </summary>
		/// <param name="lerper">A value greater than zero indicating the increment in 
		/// the given direction.</param>
		/// <param name="isActivating">The direction for the increment.</param>
		public void SetLerp(float lerper, bool isActivating)
		{
			if (isActivating)
            {
                // previousValue keeps the value written, so HasDirtyInfluence can spot a pose
                // amount changed by another source.
                previousValue = Mathf.Lerp(start, fracMax, lerper);
            }
			else
            {
                previousValue = Mathf.Lerp(this.min, start, lerper);
            }
            // The pose amount is written as is, without the 100 scale ShapeController uses.
            umaUepProxy.SetPose(poseIndex, previousValue);
		}
		/// <summary>
		/// Forces an influence status to the Expression controller.
		/// </summary>
		/// <param name="isInfluenced">The bool state to element to set this controller to.</param>
		/// <param name="lerper">The lerper to go with the influence status.</param>
		public void ProcessInfluence(bool isInfluenced, float lerper)
		{
            this.isInfluenced = isInfluenced;
			// The amount left by the outside source becomes the off state until GetMinExtent
			// resets it to 0.
			min = umaUepProxy.Poses[poseIndex].amount;
            SetLerp(lerper, false);
		}
		/// <summary>
		/// Determines whether the Expression controller has an influence conflict.
		/// </summary>
		/// <returns><c>true</c> if the controller has influence conflict; otherwise,
		/// <c>false</c>.</returns>
		public bool HasDirtyInfluence()
		{	// if there's a conflict, set flag
			// Compares the live amount with the last value this controller wrote.
			isInfluenced = !Mathf.Approximately(umaUepProxy.Poses[poseIndex].amount, previousValue);
			return isInfluenced;
		}
		/// <summary>
		/// Gets the influence status stored during the last check against HasDirtyInfluence function.
		/// </summary>
		/// <returns>The influence status.</returns>
		public bool GetInfluenceStatus()
		{	// return stored flag
			return isInfluenced;
		}
		/// <summary>
		/// Gets the new delta for the Expression controller for conflict resolution.
		/// </summary>
		/// <returns>The new delta.</returns>
		/// <param name="isActive">If set to <c>true</c> then the controller is activating.</param>
		/// <param name="isPersistent">If set to <c>true</c> then the controller is in persistent mode.</param>
		public float GetNewDelta(bool isActive, bool isPersistent)
		{
			// save state as start for conflict resolution/new calculation
			if (isPersistent) { start = previousValue; } 
			else { start = umaUepProxy.Poses[poseIndex].amount; }

			// start was just set from previousValue in persistent mode or from the live pose
			// amount otherwise. The return is the lerper to begin from: 1 for OFF and 0 for ON.
			if (!isActive) { return 1f; }
			else { return 0f; }
		}
		/// <summary>
		/// Gets the previous delta data of the Expression controller.
		/// </summary>
		/// <returns>The previous delta data.</returns>
		public ControllerData GetPreviousDeltaData()
		{
			// Poses use only the float slot.
			return new ControllerData(new TformBase(), previousValue);
		}
		/// <summary>
		/// Sets the previous delta data of the Expression controller.
		/// </summary>
		/// <param name="controllerData">Controller data.</param>
		public void SetPreviousDeltaData(ControllerData controllerData)
		{
			previousValue = controllerData.floatData;
		}
		/// <summary>
		/// Sets the fraction multiplier to be used as the multiple of transition between
		/// the default max value (100%) and the off state values.
		/// </summary>
		/// <param name="frac">The fraction multiplier to use.</param>
		public void SetFrac(float frac)
        {
            // Uses the current min, so a frac set while an outside off state is in place scales
            // from that amount rather than from 0.
            fracMax = Mathf.Lerp(min, fullOnValue, frac);
        }
		/// <summary>
		/// Checks equality of the Expression controller to another for dupplicate checks.
		/// </summary>
		/// <param name="other">The Expression controller to check against.</param>
		/// <returns><c>true</c> if the controllers are equal; otherwise, <c>false</c>.</returns>
		public bool Equals(IExpressionController other)
		{
			UmaController o = other as UmaController;
			if (o != null && this.umaUepProxy.GetInstanceID() == o.umaUepProxy.GetInstanceID() 
				&& this.poseIndex == o.poseIndex)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Gets the max range of the Expression controller. Useful for stacking state
		/// checkes.
		/// </summary>
		/// <returns>The max extent.</returns>
		public float GetMaxExtent()
		{
			return 1f;
		}
		/// <summary>
		/// Gets the minium extent of the Expression controller. Useful for stacking state
		/// checkes.
		/// </summary>
		/// <returns>The minium extent.</returns>
		public float GetMinExtent()
		{	// reset the off state in case an outside source drove the min value
			isInfluenced = false;
			// No original min is stored, so the off state always returns to 0, the same as the
			// constructor's default. The influence flag is cleared as well.
			min = 0f;
			return min;
		}

		/// <summary>
		/// Gets the owner object.
		/// </summary>
		/// <returns>The object.</returns>
		public GameObject GetObject()
		{
			return umaUepProxy.gameObject;
		}
		/// <summary>
		/// Determines whether the Expression controller has invalid Expression controller.
		/// </summary>
		/// <returns><c>true</c> if this instance is invalid; otherwise, <c>false</c>.</returns>
		public bool HasInvalidController()
		{
			// Unity's overloaded == also reports a destroyed proxy as null.
			return (umaUepProxy == null);
		}

		/// <summary>
		/// A low level function that allows indivdual values to be set for the target end 
		/// state from off to on (the full on state fracMax). If you use this directly rather
		/// than the SetFrac function, you must provide the appropriate values.
		/// </summary>
		/// <param name="tform">The full-on-state target float (fracMax) that you want the
		/// controller's pose to transition to before transitioning back to the off state.</param>
		/// <param name="frac">No real need to use it here. The controller uses the pos.x value
		/// from the passed TformBase.</param>
		public void SetTarget(TformBase tform, float frac = 1f)
		{
			// low level fracMax changes (highest priority over Lerp functions)
			fracMax = tform.pos.x;

		}
		/// <summary>
		/// Sets the delta value. Not used by pose controllers.
		/// </summary>
		/// <param name="delta">The delta value to store.</param>
		public void SetDelta(float delta)
		{
			// do nothing
		}

		/// <summary>
		/// Logs the Expression controller's type. Used for runtime troubleshooting.
		/// </summary>
		public void LogType()
		{
			Debug.Log("Type of UmaController: " + umaUepProxy);
		}
	}
}
