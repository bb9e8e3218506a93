using System;
using UnityEngine;


namespace CrazyMinnow.SALSA
{
	/// <summary>
	/// Add a bone transform to the Controllers list to create a bone-based preset.
	/// </summary>
	public class BoneController : IExpressionController
	{
        /// <title>Generic Usage</title>
        /// All the interface functions are available to custom scripts via the base
        /// class IExpressionController. Here's some common things to consider.
        /// <para></para>
        /// You can set the Transform rotations directly, but there's a little math 
        /// that needs to happen at this level to make the 'lerping' work properly.
        /// You need to set the fracMax variable (the original/full on state) and/or
        /// fracOffset variable (the offset factor, if using the offset calcs), and
        /// then call SetLerp() with any lerper value.
        /// <para></para>
        /// Alternately, you may use the low level SetTarget() function to 
        /// acheive the pairing of fracMax, fracOffset, and SetLerp().

        /// <value>
        /// The bone to apply rotations to in the Lerp function.
        /// </value>
        private readonly Transform bone;
		/// <value>
		/// The off state of the bone; the first of the two rotations to lerp
		/// from and to.
		/// </value>
		private TformBase min;
		/// <value>
		/// The on state of the bone; the second of the two transform to
		/// lerp from and to.
		/// </value>
		private readonly TformBase max;
        /// <value>
        /// Private switch for whether to constrain any bone position adjustments.
        /// </value>
        private readonly bool _useConstraintPos;
        /// <value>
        /// Private switch for whether to constrain any bone rotation adjustments.
        /// </value>
        private readonly bool _useConstraintRot;
        /// <value>
        /// Private switch for whether to constrain any bone scale adjustments.
        /// </value>
        private readonly bool _useConstraintScl;
        /// <value>
        /// A private switch that tells the Lerp function to use the offset calculation method or not.
        /// </value>
        private bool _useOffsetCalc;
        /// <value>
        /// A private switch that tells the Lerp function whether to follow the bone or ignore the bone
        /// when caluclating the fracMax (gizmo blue target) during the offset (during the offset calc).
        /// </value>
        private bool _useOffsetFollow = true;
        /// <value>
        /// A private switch that tells the Lerp function whether to reset back to the 'start' state (the 
        /// off or rest state of the bone), or whether to stay where the bone is post-Lerp.
        /// </value>
        private bool _isPersistent;
        /// <value>
        /// This is used to that HasDirtyInfluence() can pass the influence
        /// calculation to GetInfluenceStatus(). The constructor initializes
        /// this as false, and upon calling HasDirtyInfluence, if an influence
        /// is found on the controller's transform, this flag will be flipped
        /// to true; which will again be remedied during the next update cycle.
        /// </value>
        private bool isInfluenced = false;
		/// <summary>
		/// A flag for whether the fracMax calc is currently trashed. Applies to
		/// constraints within Expression controllers where the frac values are 
		/// being manipulated outside of the controller.
		/// </summary>
		private bool isFracDirty = false;
		/// <value>
		/// The actual current/target state during the OFF->ON lerping.
		/// </value>
		private TformBase fracMax;
        /// <value>
        /// The actual current/target state during the offset algorithm
        /// within the Lerp function.
        /// </value>
        private TformBase fracOffset;
        /// <value>
        /// The start state of the bone. Set on initial call to Lerp as 
        /// Lerp will recognize a mouth OFF state when fracMax is not currently
        /// equal to total range.
        /// </value>
        private TformBase start;
		/// <value>
		/// The last applied result of the SetLerp function; This is persisted 
		/// for initial ON targeting.
		/// </value>
		private TformBase previous;
		/// <value>
		/// A storage variable to hold the calculated offset for creating relative
		/// move vectors.
		/// </value>
		private TformBase offset;
		/// <value>
		/// A quaternion fix necessary for Quaternion.Lerp to work properly.
		/// </value>
		private const float QuaternionFix = 0.00001f;
		/// <value>
		/// A stored fraction for lerping the bone from off->on.
		/// </value>
		private float appliedFrac = 1f;


		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		/// <param name="bone">The bone (Transform) that you want to move.</param>
		/// <param name="min">The "off" state position, rotation, and scale of the 
		/// bone to handle all the relevant calculations from off->on.</param>
		/// <param name="max">The "on" state position, rotation, and scale of the bone
		/// that you want this bone to lerp towards when the mouth is 
		/// opening (lerping towards 1f).</param>
		/// <param name="useOffset">Toggle to use the offset calculation method.</param>
		/// <param name="frac">An optional 'frac' parameter to automatically setup the initial
		/// fracMax and fracOffset variables from the min and max TformBase states. Default is 1.</param>
		public BoneController(Transform bone, TformBase min, TformBase max, bool useConstraintPos, bool useConstraintRot, bool useConstraintScl, bool useOffset = false, bool useFollow = true, float frac = 1f)
        {
            // The three constraint flags pick which channels this controller owns. Every bone
            // write, offset and influence check is gated on them, so a channel left false is never
            // touched here and stays with other sources.
            _useConstraintPos = useConstraintPos;
            _useConstraintRot = useConstraintRot;
            _useConstraintScl = useConstraintScl;
            _useOffsetCalc = useOffset;
			_useOffsetFollow = useFollow;

			// A default TformBase carries an all-zero quaternion, which is not a rotation. It is
			// replaced with identity before being stored, so the later Quaternion.Lerp and
			// FromToRotation calls always get a unit quaternion.
			if (Mathf.Approximately(min.rot.x, 0f) && 
				Mathf.Approximately(min.rot.y, 0f) && 
				Mathf.Approximately(min.rot.z, 0f) && 
				Mathf.Approximately(min.rot.w, 0f))
			{
				min.rot = Quaternion.identity;
			}
			if (Mathf.Approximately(max.rot.x, 0f) && 
				Mathf.Approximately(max.rot.y, 0f) && 
				Mathf.Approximately(max.rot.z, 0f) && 
				Mathf.Approximately(max.rot.w, 0f))
			{
				max.rot = Quaternion.identity;
			}

			// min and max are parameter copies, so the identity substitution above reaches the
			// fields only through these member copies.
			this.bone = bone;
			this.min.pos = min.pos;
			this.min.rot = min.rot;
			this.min.scale = min.scale;
			this.max.pos = max.pos;
			this.max.rot = max.rot;
			this.max.scale = max.scale;

			// set the last update (used later on for overrides/conflict resolution
			// to the current bone state in case there are no overrides/conflicts)
			previous.pos = bone.localPosition;
			previous.rot = bone.localRotation;
			previous.scale = bone.localScale;
			
			// GenerateOffset has to run before SetFrac, which derives fracOffset from offset.
			// Without useOffset, offset keeps its default values.
			if (useOffset)
            {
                GenerateOffset(min, max);
            }
            // Builds fracMax between min and max. For example, frac 0.5 with min.pos (0,0,0) and
            // max.pos (0,2,0) gives fracMax.pos (0,1,0).
            SetFrac(frac);
		}
        /// <summary>
        /// Generates the offset.
        /// </summary>
        /// <param name="relativeStart">Relative start.</param>
        /// <param name="relativeDestination">Relative destination.</param>
        private void GenerateOffset(TformBase relativeStart, TformBase relativeDestination)
        {
            // Stores the per-channel step from start to destination, so SetLerp can later lay it
            // on top of a different base pose. For example, positions (0,1,0) and (0,1.5,0) give
            // offset.pos (0,0.5,0).
            if (_useConstraintPos)
            {
                offset.pos = relativeDestination.pos - relativeStart.pos;
            }

            if (_useConstraintRot)
            {
                // Only the local up axis is matched, so any twist of the destination around that
                // axis is not part of the offset.
                offset.rot = Quaternion.FromToRotation(
                    relativeStart.rot * Vector3.up,
                    relativeDestination.rot * Vector3.up);
            }

            if (_useConstraintScl)
            {
                offset.scale = relativeDestination.scale - relativeStart.scale;
            }
        }


		/// <summary>
		/// Gets the instance identifier of the Expression controller. The format of the
		/// ID depends on the type of Expression Controller that this is.
		/// </summary>
		/// <returns>The identifier.</returns>
		public int GetID()
		{
            // The flags fill the hundreds, tens and ones digits, so pos and rot without scale
            // gives 110. The same bone with a different channel set therefore gets a different ID,
            // in line with Equals.
            int constraintID = (_useConstraintPos ? 100 : 0)
                + (_useConstraintRot ? 10 : 0)
                + (_useConstraintScl ? 1 : 0);

            return SalsaUtil.GetSignedID(bone.GetInstanceID() * 1000, constraintID);
		}
		/// <summary>
		/// Enacts a change in the Expression controller.
		/// </summary>
		/// <param name="lerper">A value greater than zero indicating the increment in 
		/// the given direction.</param>
		/// <param name="isActivating">The direction for the increment.</param>
		public void SetLerp(float lerper, bool isActivating)
		{
			// Activating eases from start toward fracMax as lerper rises from 0. Deactivating
			// eases from min to start, so lerper 1 holds start and 0 reaches min.
			if (isActivating)
            {
                if (_useOffsetCalc)
                {
                    // Overwriting fracMax here discards the value SetFrac built. isFracDirty
                    // records that SetFrac(appliedFrac) must rebuild it.
                    if (!_isPersistent)
                    {
                        isFracDirty = true;

                        // Follow mode bases the target on the live bone on every call, so the
                        // target moves with the bone. For example, the bone at (0,1,0) with
                        // offset.pos (0,0.5,0) gives fracMax.pos (0,1.5,0).
                        if (_useOffsetFollow)
                        {
                            if (_useConstraintPos)
                            {
                                fracMax.pos = bone.localPosition + offset.pos; /*	Move it ahead of the bone,	*/
                                /* using the bone as the start calculation. */
                            }
                            if (_useConstraintRot)
                            {
                                // The offset is multiplied on the right, so it is applied in the
                                // bone's own local frame.
                                fracMax.rot = bone.localRotation * offset.rot;
                            }
                            if (_useConstraintScl)
                            {
                                fracMax.scale = bone.localScale + offset.scale;
                            }
                        }
                        else
                        {
                            // Without follow, the target is based on start as captured by
                            // GetNewDelta or SetPreviousDeltaData, so it stays fixed for the whole
                            // transition.
                            if (_useConstraintPos)
                            {
                                fracMax.pos = start.pos + offset.pos;  /*	Move it ahead of the bone,	*/
                                /* using the start state (pre-lerp) */
                            }
                            if (_useConstraintRot)
                            {
                                fracMax.rot = start.rot * offset.rot;
                            }
                            if (_useConstraintScl)
                            {
                                fracMax.scale = start.scale + offset.scale;
                            }
                        }
                    }
                    else if (isFracDirty)
                    {
                        SetFrac(appliedFrac);
                    }
                }


#region Last Minute Resolve For Bone/Bone Conflicts

				// Channels are written independently. A channel with its flag false keeps whatever
				// another source set on it.
				if (_useConstraintPos)
                {
                    bone.localPosition = Vector3.Lerp(start.pos, fracMax.pos, lerper);
				}
				if (_useConstraintRot)
                {
                    // Quaternion.Lerp clamps its factor to 0..1. Lerper 0 still gives start.rot,
                    // while lerper 1 gives a factor of 0.99999 and the bone stops just short of
                    // fracMax.rot.
                    bone.localRotation =
                        Quaternion.Lerp(start.rot, fracMax.rot, lerper - QuaternionFix);
				}
				if (_useConstraintScl)
                {
                    bone.localScale = Vector3.Lerp(start.scale, fracMax.scale, lerper);
				}

#endregion
			}
			else
            {
                // For OFF the caller runs lerper downward from the 1 that GetNewDelta returns, so
                // the first step begins at start without a jump.
                if (_useConstraintPos)
                {
                    bone.localPosition = Vector3
                        .Lerp(this.min.pos, start.pos, lerper);                 /*	IMPORTANT: Start from the original Off state  	*/
                }
                if (_useConstraintRot)
                {
                    // Here the shift goes the other way: lerper 0 gives a factor of 0.00001, just
                    // short of min.rot, and lerper 1 clamps to start.rot.
                    bone.localRotation = Quaternion
                        .Lerp(min.rot, start.rot, lerper + QuaternionFix);  /*	from min (off rot) to start (last frame rot)   	*/
                }
                if (_useConstraintScl)
                {
                    bone.localScale = Vector3
                        .Lerp(this.min.scale, start.scale, lerper);
                }
			}

			// save the current update (used for conflict resolution in HasDirtyInfluence())
			if (_useConstraintPos) { previous.pos = bone.localPosition; }
			if (_useConstraintRot) { previous.rot = bone.localRotation; }
			if (_useConstraintScl) { previous.scale = bone.localScale; }
		}

		/// <summary>
		/// Forces an influence status to the Expression controller.
		/// </summary>
		/// <param name="isInfluenced">The bool state to element to set this controller to.</param>
		/// <param name="lerper">The lerper to go with the influence status.</param>
		public void ProcessInfluence(bool isInfluenced, float lerper)
		{
			// The pose left by the outside source becomes the new off state, so turning off eases
			// back to it instead of to the configured min. Nothing in this class restores the
			// earlier min afterwards.
			this.isInfluenced = isInfluenced;
            if (_useConstraintPos) { min.pos = bone.localPosition; }
            if (_useConstraintRot) { min.rot = bone.localRotation; }
            if (_useConstraintScl) { min.scale = bone.localScale; }
            // The OFF step then runs against the new min.
            SetLerp(lerper, false);

		}
		/// <summary>
		/// Determines whether the Expression controller has an influence conflict.
		/// </summary>
		/// <returns><c>true</c> if the controller has influence conflict; otherwise,
		/// <c>false</c>.</returns>
		public bool HasDirtyInfluence()
		{
            // Cleared first so the result reflects only this check. Each channel is compared
            // component by component with Mathf.Approximately against previous, and later channels
            // are skipped once one differs.
            isInfluenced = false;
            if (_useConstraintPos)
            {
                Vector3 currentPos = bone.localPosition;
                isInfluenced |= !Mathf.Approximately(currentPos.x, previous.pos.x);
                isInfluenced |= !Mathf.Approximately(currentPos.y, previous.pos.y);
                isInfluenced |= !Mathf.Approximately(currentPos.z, previous.pos.z);
            }
            if (!isInfluenced && _useConstraintRot)
            {
                Quaternion currentRot = bone.localRotation;
                isInfluenced |= !Mathf.Approximately(currentRot.x, previous.rot.x);
                isInfluenced |= !Mathf.Approximately(currentRot.y, previous.rot.y);
                isInfluenced |= !Mathf.Approximately(currentRot.z, previous.rot.z);
                isInfluenced |= !Mathf.Approximately(currentRot.w, previous.rot.w);
            }
            if (!isInfluenced && _useConstraintScl)
            {
                Vector3 currentScl = bone.localScale;
                isInfluenced |= !Mathf.Approximately(currentScl.x, previous.scale.x);
                isInfluenced |= !Mathf.Approximately(currentScl.y, previous.scale.y);
                isInfluenced |= !Mathf.Approximately(currentScl.z, previous.scale.z);
            }

			return isInfluenced;
		}
		/// <summary>
		/// Gets the influence status stored during the last check against HasDirtyInfluence function.
		/// </summary>
		/// <returns>The influence status.</returns>
		public bool GetInfluenceStatus()
		{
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
			_isPersistent = isPersistent;
			// save state as start for conflict resolution/new calculation
			if (isPersistent) { start = previous; 
			}
			else {
				// Non-persistent mode starts from the live pose, which includes changes made by
				// other sources. Persistent mode resumes from the pose this controller last wrote.
				start = new TformBase(bone.localPosition, bone.localRotation, bone.localScale); }

			// The value returned is the lerper to start from. It is 0 for ON, which begins at
			// start, and 1 for OFF, whose lerp also begins at start.
			if (isActive) { return 0f; }
			else { return 1f; }
		}
		/// <summary>
		/// Gets the previous delta data of the Expression controller.
		/// </summary>
		/// <returns>The previous delta data.</returns>
		public ControllerData GetPreviousDeltaData()
		{
			// Bones use only the transform slot; the float slot is 0.
			return new ControllerData(previous, 0f);
		}
		/// <summary>
		/// Sets the previous delta data of the Expression controller.
		/// </summary>
		/// <param name="controllerData">Controller data.</param>
		public void SetPreviousDeltaData(ControllerData controllerData)
		{
			previous = controllerData.tformData;
			// start follows previous so the next lerp continues from the restored pose.
			start = previous;
		}
		/// <summary>
		/// Sets the fraction multiplier to be used as the multiple of transition between
		/// the default max value (100%) and the off state values.
		/// </summary>
		/// <param name="frac">The fraction multiplier to use.</param>
		public void SetFrac(float frac)
		{
            // appliedFrac is kept so the offset path can rebuild fracMax with the same fraction
            // after overwriting it.
            appliedFrac = frac;
            if (_useConstraintPos)
            {
                fracMax.pos = Vector3.Lerp(min.pos, max.pos, frac);
                fracOffset.pos = Vector3.Lerp(Vector3.zero, offset.pos, frac);
            }
            else
            {
                // Unconstrained channels take the full max value; SetLerp never writes them to the
                // bone.
                fracMax.pos = max.pos;
                fracOffset.pos = offset.pos;
            }

            if (_useConstraintRot)
            {
                // The rotation factor is clamped to 0.00001..0.99999, so frac 0 or 1 never yields
                // exactly min.rot or max.rot.
                fracMax.rot = Quaternion.Lerp(
                    min.rot,
                    max.rot,
                    Mathf.Clamp(frac, QuaternionFix, 1f - QuaternionFix));
                fracOffset.rot = Quaternion.Lerp(
                    Quaternion.identity,
                    offset.rot,
                    Mathf.Clamp(frac, QuaternionFix, 1f - QuaternionFix));
            }
            else
            {
                fracMax.rot = max.rot;
                fracOffset.rot = offset.rot;
            }

            if (_useConstraintScl)
            {
                fracMax.scale = Vector3.Lerp(min.scale, max.scale, frac);
                fracOffset.scale = Vector3.Lerp(Vector3.zero, offset.scale, frac);
            }
            else
            {
                fracMax.scale = max.scale;
                fracOffset.scale = offset.scale;
            }

            isFracDirty = false;
        }
		/// <summary>
		/// Checks equality of the Expression controller to another for dupplicate checks.
		/// </summary>
		/// <param name="other">The Expression controller to check against.</param>
		/// <returns><c>true</c> if the controllers are equal; otherwise, <c>false</c>.</returns>
		public bool Equals(IExpressionController other)
		{
			BoneController o = other as BoneController;
			// Identity is the bone plus its channel set, the same parts GetID encodes.
			if (o != null && this.bone == o.bone &&
                this._useConstraintPos == o._useConstraintPos &&
                this._useConstraintRot == o._useConstraintRot &&
                this._useConstraintScl == o._useConstraintScl)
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
		{
			return 0f;
		}

		/// <summary>
		/// Gets the owner object.
		/// </summary>
		/// <returns>The object.</returns>
		public GameObject GetObject()
		{
			return bone.gameObject;
		}
		/// <summary>
		/// Determines whether the Expression controller is valid.
		/// </summary>
		/// <returns><c>true</c> if this instance is invalid; otherwise, <c>false</c>.</returns>
		public bool HasInvalidController()
		{
			// Unity's overloaded == also reports a destroyed bone as null.
			return (bone == null);
		}

		/// <summary>
		/// A low level function that allows indivdual values to be set for the target end 
		/// state from off to on (the full on state fracMax), as well as the fracOffset when 
		/// using the offset calc method. If you use this directly rather than the SetFrac
		/// function, you must provide the appropriate values.
		/// </summary>
		/// <param name="tform">The full-on-state target TformBase (fracMax) that you want the
		/// controller's transforms to transition to before transitioning back to the off state.
		/// This should be position/rotation/scale of your "open" mouth</param>
		/// <param name="frac">An implementation of incremental closing through the applied
		/// frac value. </param>
		public void SetTarget(TformBase tform, float frac = 1f)
		{
			// low level fracMax changes (highest priority over Lerp functions)
			fracMax = tform;

			// a frac of 1 keeps the target exactly as passed in
			if (Mathf.Approximately(frac, 1f)) { return; }

			// The frac blends from min toward the target passed in, not toward max. For example,
			// frac 0.5 with min.pos (0,0,0) and tform.pos (0,2,0) gives fracMax.pos (0,1,0).
			// Unconstrained channels keep the values passed in.
			appliedFrac = frac;
			if (_useConstraintPos)
            {
                fracMax.pos = Vector3.Lerp(min.pos, fracMax.pos, frac);
                fracOffset.pos = Vector3.Lerp(Vector3.zero, offset.pos, frac);
            }
            if (_useConstraintRot)
            {
                fracMax.rot = Quaternion.Lerp(
                    min.rot,
                    fracMax.rot,
                    Mathf.Clamp(frac, QuaternionFix, 1f - QuaternionFix));
                fracOffset.rot = Quaternion.Lerp(
                    Quaternion.identity,
                    offset.rot,
                    Mathf.Clamp(frac, QuaternionFix, 1f - QuaternionFix));
            }
            if (_useConstraintScl)
            {
                fracMax.scale = Vector3.Lerp(min.scale, fracMax.scale, frac);
                fracOffset.scale = Vector3.Lerp(Vector3.zero, offset.scale, frac);
            }

			isFracDirty = false;
		}


        /// <summary>
        /// Sets the delta value. Not used by bone controllers.
        /// </summary>
        /// <param name="delta">Delta.</param>
        public void SetDelta(float delta)
        {
            // do nothing
        }

		/// <summary>
		/// Logs the Expression controller's type. Used for runtime troubleshooting.
		/// </summary>
		public void LogType()
		{
			Debug.Log("Type of BoneController: " + bone);
			// a few extra spit outs as well
			Debug.Log("fracMax: " + fracMax.pos.ToString() + fracMax.rot.ToString() + fracMax.scale.ToString());
			Debug.Log("bone: " + bone.localPosition.ToString() + bone.localRotation.ToString() + bone.localScale.ToString());
		}
    }
}
