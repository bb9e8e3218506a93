/*
 * Auto-saves a dirty workspace and records each save in a networked timestamp. SetSavedAt writes
 * savedAtTime from the runner's simulation time, and its change callback marks the
 * WorkspaceController clean on peers that receive the change. When auto-save is enabled in the
 * customization settings, AutoSaveChecker first runs after 180 seconds and then every 30 seconds.
 * It saves only when the workspace is dirty, more than 300 seconds have passed since the recorded
 * save, and this peer holds state authority.
 */
using Fusion;
using UnityEngine;
using UnityEngine.Scripting;
using System;
using Melritec.Spaces.Customization;
using Melritec.Spaces.Utils;
using Melritec.Spaces.Platform;
using Fusion.XR.Shared;

namespace Melritec.Spaces
{
    public class WorkspaceSyncer : NetworkBehaviour
    {
        NetworkRunner runner;

        [Networked(OnChanged = nameof(OnSavedAtChanged))]
        float savedAtTime { get; set; }

        readonly float autoSaveInterval = 300; 

        public override void Spawned()
        {
            runner = FindObjectOfType<NetworkRunner>();
            if(Singleton<CustomizationLoader>.Instance.customizationSetting.autoSaveWorkspaces) {
                Debug.Log("Starting Workspace auto-save checker.");
                InvokeRepeating("AutoSaveChecker", 180f, 30f);
            }
            else {
                Debug.Log("Workspace auto-saving is disabled in CustomizationSettings.");
            }
        }

        public async void SetSavedAt()
        {
            Debug.Log("WorkspaceSyncer.SetSavedAt");
            // Waits up to 8 seconds for authority, because only the state authority writes the
            // networked timestamp.
            await Object.WaitForStateAuthority(8f);
            if (Object.HasStateAuthority)
            {                
                savedAtTime = runner.SimulationTime;
            }
            else
            {
                Debug.LogWarning("Trying to update SavedAt time but failed to get StateAuthority!", this.gameObject);
            }
        }

        /// <summary>
        /// Preserve keeps this static callback from being stripped, since the Networked attribute
        /// refers to it only by name.
        /// </summary>
        [Preserve]
        public static void OnSavedAtChanged(Changed<WorkspaceSyncer> changed)
        {
            Debug.Log("OnSavedAtChanged");         
            WorkspaceController.Instance.MarkClean();    
        }

        public async void AutoSaveChecker()
        {
            // For example, a last save at 100 s and a simulation time of 430 s gives 330 > 300, so
            // a dirty workspace is saved.
            if(WorkspaceController.Instance.WorkspaceIsDirty() && (runner.SimulationTime - savedAtTime > autoSaveInterval)) {
                Debug.Log("WorkspaceSyncer: Workspace is Dirty! Time to save!");
                // Authority is sought only when nobody holds it. If another player holds it, this
                // peer skips the save.
                if(Object != null && Object.StateAuthority == PlayerRef.None) {
                    Debug.Log("WorkspaceSyncer: No one has StateAuthority - Trying to get it.");
                    await Object.WaitForStateAuthority(8f);
                    Debug.Log("Got it? "+Object.HasStateAuthority);
                }
                if(Object != null && Object.HasStateAuthority) {
                    WorkspaceController.Instance.Save();
                }
            }
        }
    }
}
