using System;
using UnityEngine;


namespace CrazyMinnow.SALSA
{
	/// <summary>
	/// Add a blendshape controller to the Controllers list to create a blendshape based preset.
	/// </summary>
	public class ShapeController : IExpressionController
	{
        /// <value>
        /// The skinned mesh renderer reference.
        /// </value>
        public SkinnedMeshRenderer smr;


        /// <value>
        /// The index of the blendshape.
        /// </value>
        public int blendIndex;
		/// <value>
		/// The off state of the shape; the first of the two shapes to lerp
		/// from and to.
		/// </value>
		public float min;
		/// <value>
		/// The stored off state of the shape in case the min value was 
		/// driven by an outside source.
		/// </value>
		public float minOriginal;
		/// <value>
		/// The on state of the shape; the second of the two shapes to
		/// lerp from and to.
		/// </value>
		public float max;
        /// <value>
        /// The actual current/target state during the OFF->ON lerping.
        /// </value>
        private float fracMax;
        /// <value>
        /// The start state of the shape. Set on initial call to Lerp as 
        /// Lerp will recognize a mouth OFF state when fracMax is not currently
        /// equal to total range.
        /// </value>
        private float start;
		/// <value>
		/// The storage place for the current blendshape weight.
		/// </value>
		private float current;
        /// <value>
        /// The last applied result of the SetLerp function; This is persisted 
        /// for initial ON targeting.
        /// </value>
        private float previous;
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
		/// <param name="smr">The SkinnedMeshRenderer that contains the existing blendshapes.</param>
		/// <param name="blendIndex">The index of the blendshape that you want to 
		/// affect. This will start with the first blendshape being 0 (zero-based).</param>
		/// <param name="min">The 'off' state of the blendshape (usually zero).</param>
		/// <param name="max">The 'on' state of the blendshape.</param>
		/// <param name="frac">An optional 'frac' parameter to automatically setup the initial
		/// fracMax variable from the min and max values. Default is 1.</param>
		public ShapeController(SkinnedMeshRenderer smr, int blendIndex, float min, float max, float frac = 1f)
        {
            // min and max are in 0..1 units; SetLerp scales them by 100 when it writes the weight.
            this.smr = smr;
            this.blendIndex = blendIndex;
			this.min = min;
			this.max = max;
			// previous starts at the off state, so the first HasDirtyInfluence compares the mesh
			// against min.
			this.previous = min;
			
			SetFrac(frac);
			// Taken after SetFrac, from the constructor's min, so GetMinExtent can undo an off
			// state adopted in ProcessInfluence.
			minOriginal = min;
        }


		/// <summary>
		/// Gets the instance identifier of the Expression controller. The format of the
		/// ID depends on the type of Expression Controller that this is.
		/// </summary>
		/// <returns>The identifier.</returns>
		public int GetID()
		{
			return SalsaUtil.GetSignedID(smr.GetInstanceID() * 1000, blendIndex);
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
                // previous keeps the value written, so HasDirtyInfluence can spot a weight changed
                // by another source.
                previous = Mathf.Lerp(start, fracMax, lerper);
            }
			else
            {
                previous = Mathf.Lerp(this.min, start, lerper);
            }
            // Weights use a 0..100 scale, so a controller value of 0.35 is written as 35. Every
            // read in this class divides by 100 to match.
            smr.SetBlendShapeWeight(blendIndex, previous * 100f);
		}

		/// <summary>
		/// Forces an influence status to the Expression controller.
		/// </summary>
		/// <param name="isInfluenced">The bool state to element to set this controller to.</param>
		/// <param name="lerper">The lerper to go with the influence status.</param>
		public void ProcessInfluence(bool isInfluenced, float lerper)
		{
            this.isInfluenced = isInfluenced;
            // The weight left by the outside source becomes the off state until GetMinExtent
            // restores minOriginal.
            min = smr.GetBlendShapeWeight(blendIndex) / 100f;
            SetLerp(lerper, false);
		}
		/// <summary>
		/// Determines whether the Expression controller has an influence conflict.
		/// </summary>
		/// <returns><c>true</c> if the controller has influence conflict; otherwise,
		/// <c>false</c>.</returns>
		public bool HasDirtyInfluence()
		{	// if there's a conflict, set flag
			// For example, a weight of 42 reads as 0.42 and counts as influenced unless previous
			// is approximately 0.42.
			isInfluenced = !Mathf.Approximately(smr.GetBlendShapeWeight(blendIndex) / 100f, previous);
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
			current = smr.GetBlendShapeWeight(blendIndex) / 100f;
			// Persistent mode resumes from the last value written. Otherwise it starts from the
			// live weight, including outside changes.
			if (isPersistent) { start = previous; } 
			else { start = current; }

			// The lerper to start from: 1 for OFF, whose lerp begins at start, and 0 for ON.
			if (!isActive) { return 1f; }
			else { return 0f; }
		}
		/// <summary>
		/// Gets the previous delta data of the Expression controller.
		/// </summary>
		/// <returns>The previous delta data.</returns>
		public ControllerData GetPreviousDeltaData()
		{
			// Shapes use only the float slot.
			return new ControllerData(new TformBase(), previous);
		}
		/// <summary>
		/// Sets the previous delta data of the Expression controller.
		/// </summary>
		/// <param name="controllerData">Controller data.</param>
		public void SetPreviousDeltaData(ControllerData controllerData)
		{
			previous = controllerData.floatData;
		}
		/// <summary>
		/// Sets the fraction multiplier to be used as the multiple of transition between
		/// the default max value (100%) and the off state values.
		/// </summary>
		/// <param name="frac">The fraction multiplier to use.</param>
		public void SetFrac(float frac)
        {
            // Uses the current min, so a frac set while an outside off state is in place scales
            // from that value. For example, min 0, max 0.8 and frac 0.5 give 0.4.
            fracMax = Mathf.Lerp(this.min, max, frac);
        }
		/// <summary>
		/// Checks equality of the Expression controller to another for dupplicate checks.
		/// </summary>
		/// <param name="other">The Expression controller to check against.</param>
		/// <returns><c>true</c> if the controllers are equal; otherwise, <c>false</c>.</returns>
		public bool Equals(IExpressionController other)
		{
			ShapeController o = other as ShapeController;
			if (o != null && this.smr.GetInstanceID() == o.smr.GetInstanceID()
				&& this.blendIndex == o.blendIndex)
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

		{	// restore the original off state in case an outside
			// source drove the min value
			isInfluenced = false;
			// Reading the min extent has side effects: it clears the influence flag and restores
			// the constructor's off state.
			min = minOriginal;
			return min;
		}

		/// <summary>
		/// Gets the owner object.
		/// </summary>
		/// <returns>The object.</returns>
		public GameObject GetObject()
		{
			return smr.gameObject;
		}
		/// <summary>
		/// Determines whether the Expression controller has invalid Expression controller.
		/// </summary>
		/// <returns><c>true</c> if this instance is invalid; otherwise, <c>false</c>.</returns>
		public bool HasInvalidController()
		{
			// Unity's overloaded == also reports a destroyed renderer as null.
			return (smr == null);
		}

		/// <summary>
		/// A low level function that allows indivdual values to be set for the target end 
		/// state from off to on (the full on state fracMax). If you use this directly rather
		/// than the SetFrac function, you must provide the appropriate values.
		/// </summary>
		/// <param name="tform">The full-on-state target float (fracMax) that you want the
		/// controller's blendshape to transition to before transitioning back to the off state.
		/// This should be a 0-1f value.</param>
		/// <param name="frac">No real need to use it here. The controller uses the pos.x value
		/// from the passed TformBase.</param>
		public void SetTarget(TformBase tform, float frac = 1f)
		{
			// low level fracMax changes (highest priority over Lerp functions)
			fracMax = tform.pos.x;

		}
		/// <summary>
		/// Sets the delta value. Not used by blendshape controllers.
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
			Debug.Log("Type of ShapeController: " + smr);
		}
	}
}
