/*
 * Declares the contract for components that turn a player rig on or off through coroutines. It
 * also gives a MonoBehaviour base that keeps the target rig and an activation state for subclasses
 * to set.
 */
using System.Collections;
using UnityEngine;

namespace Melritec.Spaces.PlayerRig
{
    public interface IPlayerRigActivator
    {
        SpacesPlayerRig CurrentTargetRig { get; }
        RigActivationState ActivateionState { get; }

        /// <summary>
        /// The rig manager yields these routines, so a rig change waits until they finish.
        /// previousRig is the rig being replaced and may be null.
        /// </summary>
        IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null);
        IEnumerator DeactivateRig(SpacesPlayerRig rig);
    }

    public abstract class PlayerRigActivator : MonoBehaviour, IPlayerRigActivator
    {
        public SpacesPlayerRig CurrentTargetRig { get; protected set; }
        public RigActivationState ActivateionState => _activationState;
        protected RigActivationState _activationState = RigActivationState.Inactive;

        public abstract IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null);
        public abstract IEnumerator DeactivateRig(SpacesPlayerRig rig);
    }

    public enum RigActivationState
    {
        None,
        Inactive,
        Activating,
        Active,
        Deactivating,
    }
}
