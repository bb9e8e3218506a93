using UnityEngine;


namespace CrazyMinnow.SALSA
{
	/// <summary>
	/// This provides a base implementation for all overriding partial implementations of 
	/// the IExpressionController interface
	/// </summary>
	public abstract class GenericController : IExpressionController
    {
		/// <value>
		/// Tells us whether the animator has Started(ON)
		/// </value>
		private bool hasStartedON = false;
		/// <value>
		/// Tells us whether the animator has Finished(ON)
		/// </value>
		private bool hasFinishedON = false;
		/// <value>
		/// Tells us whether the animator has Started(OFF)
		/// </value>
		private bool hasStartedOFF = false;
		/// <value>
		/// Tells us whether the animator has Finished(OFF)
		/// </value>
		private bool hasFinishedOFF = false;


		/// <summary>
		/// Gets the instance identifier of the Expression controller. The format of the
		/// ID depends on the type of Expression Controller that this is.
		/// </summary>
		/// <returns>The identifier.</returns>
		public abstract int GetID();
		/// <summary>
		/// Determines whether the Expression controller is valid.
		/// </summary>
		/// <returns><c>true</c> if this instance is invalid; otherwise, <c>false</c>.</returns>
		public abstract bool HasInvalidController();
		/// <summary>
		/// Checks equality of the Expression controller to another for dupplicate checks.
		/// </summary>
		/// <param name="other">The Expression controller to check against.</param>
		/// <returns><c>true</c> if the controllers are equal; otherwise, <c>false</c>.</returns>
		public abstract bool Equals(IExpressionController other);
		/// <summary>
		/// Gets the owner object.
		/// </summary>
		/// <returns>The object.</returns>
		public abstract GameObject GetObject();
		/// <summary>
		/// Logs the Expression controller's type. Used for runtime troubleshooting.
		/// </summary>
		public abstract void LogType();

		
		/// <summary>
		/// Determines whether the Expression controller has an influence conflict.
		/// </summary>
		/// <returns><c>true</c> if the controller has influence conflict; otherwise,
		/// <c>false</c>.</returns>
		public bool HasDirtyInfluence()
		{ // not typical of generic Expression controllers
			// These controllers never report influence, so any ProcessInfluence call only runs an
			// OFF step.
			return false;
		}
		/// <summary>
		/// Gets the influence status stored during the last check against HasDirtyInfluence function.
		/// </summary>
		/// <returns>The influence status.</returns>
		public bool GetInfluenceStatus()
		{ // not typical of generic Expression controllers
			return false;
		}
		/// <summary>
		/// Gets the new delta for the Expression controller for conflict resolution.
		/// </summary>
		/// <returns>The new delta.</returns>
		/// <param name="isActive">If set to <c>true</c> then the controller is activating.</param>
		/// <param name="isPersistent">If set to <c>true</c> then the controller is in persistent mode.</param>
		public virtual float GetNewDelta(bool isActive, bool isPersistent)
		{
			// Same start convention as the value controllers: lerper 0 when turning on and 1 when
			// turning off.
			if (isActive)
            {
                return 0;
            }
            return 1;
		}
		/// <summary>
		/// Gets the previous delta data of the Expression controller.
		/// </summary>
		/// <returns>The previous delta data.</returns>
		public ControllerData GetPreviousDeltaData()
		{
			// Generic controllers hold no previous state to save or restore.
			return new ControllerData();
		}
		/// <summary>
		/// Sets the previous delta data of the Expression controller.
		/// </summary>
		/// <param name="controllerData">Controller data.</param>
		public void SetPreviousDeltaData(ControllerData controllerData)
		{ // do nothing; default behavior
		}
		/// <summary>
		/// Enacts a change in the Expression controller.
		/// </summary>
		/// <param name="lerper">A value greater than zero indicating the increment in 
		/// the given direction.</param>
		/// <param name="isActivating">The direction for the increment.</param>
		public virtual void SetLerp(float lerper, bool isActivating)
		{
			// called in both conditions
            if (isActivating && !hasStartedON && !hasFinishedON)
            {
                // Turning on while an OFF phase is still open finishes that phase first, so every
                // start is paired with a finish before the opposite phase begins.
                if (hasStartedOFF && !hasFinishedOFF)
                {
                    OFF_Finish();
                }
                ON_Start();
            }
            // ON finishes only at lerper ≈ 1, and only once, because hasFinishedON stays set until
            // OFF_Start. A first call that already has lerper 1 starts and finishes ON in the same
            // call.
            if (isActivating && Mathf.Approximately(lerper, 1f) && !hasFinishedON)
            {
                ON_Finish();
            }

            // ON_Start cleared hasFinishedOFF, so the first turning-off call after an ON phase
            // starts OFF exactly once.
            if (!isActivating && !hasStartedOFF && !hasFinishedOFF)
            {
                if (hasStartedON && !hasFinishedON)
                {
                    // An ON lerp that never reached 1 is closed here before OFF begins.
                    ON_Finish();
                }
                OFF_Start();
            }
            // OFF finishes at lerper ≈ 0. From the initial all-false state, a first OFF call with
            // lerper 0 runs OFF_Start and OFF_Finish back to back.
            if (!isActivating && Mathf.Approximately(lerper, 0f) && !hasFinishedOFF)
            {
                OFF_Finish();
            }
		}
		/// <summary>
		/// Some Expression Controllers launch an event or animation when the ON or OFF is triggered. These
		/// methods grant overriding implementations the ability to react to the start/finish of those
		/// ON/OFF triggers.
		/// Typical usage would be something like starting an animation before the open is complete and
		/// finish an animation before the closing finishes.
		/// </summary>
		protected virtual void ON_Start()
		{
            // Clearing hasFinishedOFF re-arms the OFF branch of SetLerp. Overrides must call the
            // base so these flags stay in step.
            hasFinishedOFF = false;
            hasStartedON = true;
		}
		/// <summary>
		/// The counterpart to ON_Start(); this is called after the ON lerp completes.
		/// </summary>
		protected virtual void ON_Finish()
		{
            hasStartedON = false;
            hasFinishedON = true;
		}
		/// <summary>
		/// See comments for ON_Start()
		/// </summary>
		protected virtual void OFF_Start()
		{
            // Clearing hasFinishedON re-arms the ON branch of SetLerp.
            hasFinishedON = false;
            hasStartedOFF = true;
		}
		/// <summary>
		/// See comments for ON_Finish()
		/// </summary>
		protected virtual void OFF_Finish()
		{
            hasStartedOFF = false;
            hasFinishedOFF = true;
		}
		/// <summary>
		/// Forces an influence status to the Expression controller.
		/// </summary>
		/// <param name="isInfluenced">The bool state to element to set this controller to.</param>
		/// <param name="lerper">The lerper to go with the influence status.</param>
		public void ProcessInfluence(bool isInfluenced, float lerper)
		{
			// isInfluenced is ignored; influence only drives an OFF step.
			SetLerp(lerper, false);
		}
		/// <summary>
		/// A low level function that allows indivdual values to be set for the target end 
		/// state from off to on. Derived controllers that aren't primitive types
		/// can use this set target functions to fracMax target setting.
		/// </summary>
		/// <param name="frac">The value between 0-1f to QP QM trigger.</param>
		public virtual void SetFrac(float frac)
        { // defined in derived classes
        }
		/// <summary>
		/// Gets the minium extent of the Expression controller. Useful for stacking state
		/// checkes.
		/// </summary>
		/// <returns>The minium extent.</returns>
		public float GetMinExtent()
		{
			return 0f;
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
		/// A low level function that allows indivdual values to be set for the target end 
		/// state from off to on. Not used here. Call the SetLerp() function directly.
		/// </summary>
		/// <param name="tform">The full-on-state target TformBase (fracMax).</param>
		/// <param name="frac">An implementation of incremental closing through the applied
		/// frac value. </param>
		public void SetTarget(TformBase tform, float frac = 1f)
		{ // Not used in generic controllers: call SetLerp() directly
		}
		/// <summary>
		/// Sets the delta value. Not used by generic controllers.
		/// </summary>
		/// <param name="delta">The delta value to store.</param>
		public void SetDelta(float delta)
		{ // do nothing
		}
	}
}
