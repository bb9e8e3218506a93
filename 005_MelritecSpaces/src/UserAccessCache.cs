using System;
using System.Collections.Generic;
using Melritec.Spaces.Platform;
using UnityEngine;

namespace Melritec.Spaces{
    /// <summary>
    /// Caches the list of accessible workspaces and content identifiers for the current user.
    /// </summary>
    public class UserAccessCache : MonoBehaviour{
        private HashSet<string> accessibleWorkspaceIdentifiers = new HashSet<string>();
        private HashSet<string> accessibleContentIdentifiers = new HashSet<string>();
        private bool workspaceCacheValid = false;
        private bool contentCacheValid = false;
        private bool workspaceFetchInProgress = false;
        private bool contentFetchInProgress = false;
        private int workspaceFetchGeneration = 0;
        /// <summary>
        /// Starts true so that "not yet fetched" is not treated as a failure; callers only read it
        /// after a fetch finishes.
        /// </summary>
        private bool lastWorkspaceFetchSucceeded = true;
        private bool lastContentFetchSucceeded = true;
        
        public static UserAccessCache Instance { get; private set; }
        
        public event Action OnWorkspaceCacheUpdated;
        public event Action OnContentCacheUpdated;
        
        private void Awake(){
            // The first instance wins and persists; later copies destroy themselves, so Instance
            // is never replaced.
            if (Instance == null){
                Instance = this;
                DontDestroyOnLoad(gameObject);
            } else{
                Destroy(gameObject);
            }
        }
        
        /// <summary>
        /// Checks if the user has access to the specified workspace identifier.
        /// </summary>
        /// <param name="workspaceIdentifier">The workspace identifier to check.</param>
        /// <returns>True if the user has access (cache is valid and workspace is in the list), null if cache not valid, false if cache valid but not accessible.</returns>
        public bool? HasWorkspaceAccess( string workspaceIdentifier ){
            if ( !workspaceCacheValid ){
                return null;
            }
            
            return accessibleWorkspaceIdentifiers.Contains( workspaceIdentifier );
        }
        
        /// <summary>
        /// Checks if the user has access to the specified content identifier.
        /// </summary>
        /// <param name="contentIdentifier">The content identifier to check.</param>
        /// <returns>True if the user has access (cache is valid and content is in the list), null if cache not valid, false if cache valid but not accessible.</returns>
        public bool? HasContentAccess( string contentIdentifier ){
            if ( !contentCacheValid ){
                return null;
            }
            
            return accessibleContentIdentifiers.Contains( contentIdentifier );
        }
        
        /// <summary>
        /// Returns true if the workspace cache is valid.
        /// </summary>
        public bool IsWorkspaceCacheReady => workspaceCacheValid;
        
        /// <summary>
        /// Returns true if the content cache is valid.
        /// </summary>
        public bool IsContentCacheReady => contentCacheValid;
        
        /// <summary>
        /// Returns true if a workspace fetch is currently in progress.
        /// </summary>
        public bool IsWorkspaceFetchInProgress => workspaceFetchInProgress;
        
        /// <summary>
        /// Returns true if a content fetch is currently in progress.
        /// </summary>
        public bool IsContentFetchInProgress => contentFetchInProgress;
        
        /// <summary>
        /// Returns true if the last workspace fetch succeeded.
        /// </summary>
        public bool LastWorkspaceFetchSucceeded => lastWorkspaceFetchSucceeded;
        
        /// <summary>
        /// Returns true if the last content fetch succeeded.
        /// </summary>
        public bool LastContentFetchSucceeded => lastContentFetchSucceeded;
        
        /// <summary>
        /// Fetches the list of accessible workspaces from the platform.
        /// </summary>
        public void FetchWorkspaceAccess(){
            // Concurrent calls collapse into the running fetch; callers wait on
            // IsWorkspaceFetchInProgress instead.
            if ( workspaceFetchInProgress ){
                return;
            }
            
            workspaceFetchInProgress = true;
            int generation = ++workspaceFetchGeneration;
            lastWorkspaceFetchSucceeded = true;
            // The set is emptied before the request, so during a fetch every lookup returns null
            // rather than stale data.
            accessibleWorkspaceIdentifiers.Clear();
            workspaceCacheValid = false;
            
            // Fetch from both primary and shared repositories
            SpacesPlatformClient.instance.GetWorkspaceList(
                ( SpacesPlatformClient.ApiMessage msg ) =>{
                    if ( generation != workspaceFetchGeneration ){
                        return;
                    }
                    AddWorkspacesToCache( msg.workspaces );
                    // Continue with shared repository fetch
                    FetchSharedWorkspaces();
                },
                ( string error ) =>{
                    if ( generation != workspaceFetchGeneration ){
                        return;
                    }
                    Debug.LogError( $"UserAccessCache: Failed to fetch workspace list: {error}" );
                    lastWorkspaceFetchSucceeded = false;
                    workspaceFetchInProgress = false;
                    // Fires even on failure, so subscribers must check LastWorkspaceFetchSucceeded
                    // and IsWorkspaceCacheReady.
                    OnWorkspaceCacheUpdated?.Invoke();
                    // Failed fetch leaves the cache invalid
                },
                false // Use primary repository
            );
        }
        
        /// <summary>
        /// Fetches the list of shared workspaces that may not appear in the primary list.
        /// </summary>
        private void FetchSharedWorkspaces(){
            // Second request of the chain. The in-progress flag stays true until this one returns,
            // so waiters see both lists merged.
            int generation = workspaceFetchGeneration;
            SpacesPlatformClient.instance.GetWorkspaceList(
                ( SpacesPlatformClient.ApiMessage msg ) =>{
                    if ( generation != workspaceFetchGeneration ){
                        return;
                    }
                    AddWorkspacesToCache( msg.workspaces );
                    workspaceCacheValid = true;
                    workspaceFetchInProgress = false;
                    Debug.Log( $"UserAccessCache: Workspace cache updated with {accessibleWorkspaceIdentifiers.Count} accessible workspaces." );
                    OnWorkspaceCacheUpdated?.Invoke();
                },
                ( string error ) =>{
                    // Still mark cache as valid since the primary workspaces were fetched
                    if ( generation != workspaceFetchGeneration ){
                        return;
                    }
                    Debug.LogError( $"UserAccessCache: Failed to fetch shared workspace list: {error}" );
                    // A shared-list failure still validates the cache and keeps the success flag
                    // true, so shared workspaces read as a plain denial rather than a closed
                    // portal.
                    workspaceCacheValid = true;
                    workspaceFetchInProgress = false;
                    OnWorkspaceCacheUpdated?.Invoke();
                },
                true // Use shared repository
            );
        }
        
        /// <summary>
        /// Adds workspaces from the API response to the cache.
        /// </summary>
        private void AddWorkspacesToCache( SpacesPlatformClient.Workspace[] workspaces ){
            if ( workspaces == null ){
                return;
            }
            
            foreach ( var workspace in workspaces ){
                // Empty identifiers are dropped so an empty portal identifier can never match.
                if ( !string.IsNullOrEmpty( workspace.identifier ) ){
                    accessibleWorkspaceIdentifiers.Add( workspace.identifier );
                }
            }
        }
        
        /// <summary>
        /// Fetches the list of accessible content from the platform.
        /// </summary>
        public void FetchContentAccess(){
            if ( contentFetchInProgress ){
                return;
            }
            
            contentFetchInProgress = true;
            lastContentFetchSucceeded = true;
            accessibleContentIdentifiers.Clear();
            contentCacheValid = false;
            
            SpacesPlatformClient.instance.GetContent(
                ( SpacesPlatformClient.ApiMessage msg ) =>{
                    AddContentToCache( msg.content );
                    contentCacheValid = true;
                    contentFetchInProgress = false;
                    Debug.Log( $"UserAccessCache: Content cache updated with {accessibleContentIdentifiers.Count} accessible content items." );
                    OnContentCacheUpdated?.Invoke();
                },
                ( string error ) =>{
                    Debug.LogError( $"UserAccessCache: Failed to fetch content list: {error}" );
                    lastContentFetchSucceeded = false;
                    contentFetchInProgress = false;
                    OnContentCacheUpdated?.Invoke();
                    // Failed fetch leaves the cache invalid
                }
            );
        }
        
        /// <summary>
        /// Adds content from the API response to the cache.
        /// </summary>
        private void AddContentToCache( SpacesPlatformClient.Content[] content ){
            if ( content == null ){
                return;
            }
            
            foreach ( var item in content ){
                // Unlike workspaces, null identifiers are not filtered here.
                accessibleContentIdentifiers.Add( item.identifier );
            }
        }
        
        /// <summary>
        /// Invalidates the cache, forcing a refresh on next access check.
        /// </summary>
        public void InvalidateCache(){
            // A workspace fetch in flight is restarted from scratch; a content fetch in flight
            // finishing afterwards refills and revalidates the cache.
            workspaceCacheValid = false;
            contentCacheValid = false;
            accessibleWorkspaceIdentifiers.Clear();
            accessibleContentIdentifiers.Clear();
            lastWorkspaceFetchSucceeded = true;
            lastContentFetchSucceeded = true;
            if ( workspaceFetchInProgress ){
                workspaceFetchInProgress = false;
                FetchWorkspaceAccess();
            }
            Debug.Log( "UserAccessCache: Cache invalidated." );
        }
        
        /// <summary>
        /// Manually refreshes the cache.
        /// </summary>
        public void RefreshCache(){
            // Invalidating first empties both sets and restarts a running workspace fetch; each
            // Fetch still exits without refetching if its own fetch is already running.
            InvalidateCache();
            FetchWorkspaceAccess();
            FetchContentAccess();
        }
    }
}
