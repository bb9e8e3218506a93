/*
 * Keeps one player's avatar state in Fusion networked properties and applies that state on every
 * peer. Only the peer with input authority writes. On spawn it pushes the local avatar ID, name,
 * unique username, guest and VR flags, hand setting, event role and effective mute. It then
 * subscribes to LocalPlayer and mute events so later changes are written too. Fusion's change
 * callbacks load the avatar model, toggle hands, refresh the name label, raise OnPlayerInfoChanged
 * and set the voice source's spatial blend. Despawned undoes the authority subscriptions and emits
 * player_left, and OnDestroy removes the avatar models.
 */
using Fusion;
using TMPro;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;
using Melritec.Spaces.RPM;
using Melritec.Spaces;
using Melritec.Spaces.Clara.STT;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.SDK;
using Melritec.Spaces.Utils;
using Melritec.Spaces.Clara;
using System;
using System.Linq;
using Spaces.Common;
using Melritec.Spaces.Voice;

using UnityEngine.UI;

namespace Melritec.Spaces
{
  public class SpacesAvatarSyncFusion : NetworkBehaviour
  {
    public Transform HeadAnchor;
    public Transform LeftHandAnchor;
    public Transform RightHandAnchor;
    [SerializeField] TMP_Text playerNameText;

    /// <summary>
    /// Assigning this on the authority peer makes Fusion run AvatarIdentifierChanged on each peer;
    /// the _32 type argument fixes the string's capacity.
    /// </summary>
    [Networked(OnChanged = nameof(AvatarIdentifierChanged))]
    NetworkString<_32> AvatarIdentifierSync { get; set; }
    /// <summary>
    /// Returns a ref into networked memory, so assigning a field such as PlayerInfoRef.IsMuted
    /// writes synced state directly, and a change to any field triggers PlayerInfoChanged.
    /// </summary>
    [Networked(OnChanged = nameof(PlayerInfoChanged))]
    public ref PlayerInfoNetworkStruct PlayerInfoRef => ref MakeRef<PlayerInfoNetworkStruct>();

    public global::Spaces.SyncVars.BoolVar MuteBoolVar;
    public AudioSource playerVoiceAudioSource;
    public event Action OnPlayerInfoChanged;

    SpacesAvatar spacesAvatar;
    AudioSource _speakerAudioSource;

    /// <summary>
    /// Muted when the player's own flag is set, or when mute-all is active and the local user is
    /// not an event host. Example: own flag false and mute-all on gives true for a non-host and
    /// false for a host.
    /// </summary>
    private bool ComputeEffectiveMute()
    {
      return MuteBoolVar.Value || ( !LocalPlayer.IsEventHost && SpacesVoiceSyncFusion.MuteAllActive );
    }

    /// <summary>
    /// The Object null check covers calls made before the network object exists; the synced IsMuted
    /// is written only by the input-authority peer.
    /// </summary>
    private void UpdateEffectiveMute()
    {
      if (Object != null && Object.HasInputAuthority)
      {
        PlayerInfoRef.IsMuted = (NetworkBool)ComputeEffectiveMute();
      }
    }

    /// <summary>
    /// Both handlers ignore what changed and recompute from every input, so a change in either
    /// source gives the same combined result.
    /// </summary>
    private void OnMuteBoolVarChanged(bool _) { UpdateEffectiveMute(); }

    private void OnMuteAllChanged() { UpdateEffectiveMute(); }

    /// <summary>
    /// Reads the synced effective mute, which also reflects mute-all, not the raw MuteBoolVar.
    /// </summary>
    public bool GetPlayerIsMuted()
    {
      return (bool)PlayerInfoRef.IsMuted;
    }

    public override void Spawned()
    {
      // Initialization runs first, so on the authority peer the synced fields are already assigned
      // when player_joined is sent.
      InitializeWhenSpawned();

      // Emit player_joined.
      GlobalEvents.SendPlayerJoinedEvent(GetComponent<SpacesPlayer>());
    }

    protected void InitializeWhenSpawned()
    {
      Debug.Log("AvatarSyncFusion InitializeWhenSpawned");
      Debug.Log($"My local player is {Singleton<LocalPlayer>.Instance.gameObject}", Singleton<LocalPlayer>.Instance.gameObject);

      //--- let only the player with input update this ---
      if (Object.HasInputAuthority)
      {
        //--- HACK: this is a hack to get the local player to update the mute state when the MuteBoolVar changes ---
        Debug.Log("Subscribe to MuteBoolVar changes");
        // Subscribing before UpdateEffectiveMute writes the current value now, and every later
        // change of either mute source rewrites it.
        MuteBoolVar.onValueChanged += OnMuteBoolVarChanged;
        SpacesVoiceSyncFusion.muteAllChanged += OnMuteAllChanged;
        UpdateEffectiveMute();

        //
        // check and set the local avatar ID
        //
        var avatarIdentifier = Singleton<LocalPlayer>.Instance.LocalAvatarIdentifier;
        Debug.Log("SpacesAvatar: Setting Avatar Identifier to " + avatarIdentifier);
        // Each Set call below writes one synced field, which the other peers pick up through the
        // change callbacks.
        SetAvatarIdentifier(avatarIdentifier);

        PlayerInfoRef.IsGuest = LocalPlayer.IsGuest;
        PlayerInfoRef.UsesVR = LocalPlayer.IsVRUSer;

        //
        // check and set the local player name
        //
        var localPlayerName = LocalPlayer.GetLocalPlayerName();
        Debug.Log("SpacesAvatar: Setting Player Name to " + localPlayerName);
        SetPlayerName(localPlayerName);

        //
        // check and set the local player BRIDGE ID
        //
        var localUniqueUsername = LocalPlayer.GetLocalUniqueUserName();
        Debug.Log("SpacesAvatar: Setting UniqueUsername to " + localUniqueUsername);
        SetUniqueUsername(localUniqueUsername);
        //
        // Push Settings to Sync Vars
        //
        var hideHands = Singleton<LocalPlayerHandsController>.Instance.hideAvatarHands;
        Debug.Log("SpacesAvatar: Setting Hide Hands to " + hideHands);
        SetHideHands(hideHands);

        var role = LocalPlayer.EventRole;
        Debug.Log("SpacesAvatar: Setting EventRole to " + role);
        SetEventRole(role);

        //
        // subscribe to local player avatar changes
        //
        LocalPlayer.OnLocalDisplayNameChanged += SetPlayerName;
        // These subscriptions send later local changes through the same setters used for the
        // initial push; Despawned removes all four.
        LocalPlayer.OnLocalAvatarIDChanged += SetAvatarIdentifier;
        LocalPlayer.OnLocalUniqueNameChanged += SetUniqueUsername;
        LocalPlayer.OnEventRoleChanged += SetEventRole;

        // Applies the spatial blend for the current global-chat flag once at spawn on the owner's
        // avatar.
        ManageAudioSource();
      }
    }

    [Preserve]
    protected static void AvatarIdentifierChanged(Changed<SpacesAvatarSyncFusion> changed)
    {

      // LoadNew makes Behaviour expose the updated values before the identifier is read.
      changed.LoadNew();

      var newAvatarIdentifier = changed.Behaviour.AvatarIdentifierSync;
      Debug.Log("New Avatar Identifier: " + newAvatarIdentifier.ToString());

      //
      // Actual changes done here
      //
      changed.Behaviour.UpdateAvatarModel(newAvatarIdentifier.ToString());
    }

    /// <summary>
    /// Loads through the first RPM_AvatarManager in this object's children; the callback runs when
    /// loading finishes.
    /// </summary>
    void UpdateAvatarModel(string avatarID)
    {

      Debug.Log("AvatarSync UpdateAvatarModel: " + avatarID);

      //
      // Hide the local player hands as the remote avatar finished loading.
      //
      transform.GetComponentInChildren<RPM_AvatarManager>().LoadAvatar(avatarID, () =>
      {
        Singleton<LocalPlayerHandsController>.Instance.HideLocalPlayerHands();
      });
    }

    public void SetPlayerName(string playerName)
    {
      Debug.Log("SetPlayerName: " + playerName);
      PlayerInfoRef.PlayerName = playerName;
    }

    public string GetPlayerName()
    {
      Debug.Log("GetPlayerName()");
      // Appends the guest suffix when IsGuest is set, so a guest named X returns "X (Gast)".
      return PlayerInfoRef.PlayerName.ToString() + ((bool)PlayerInfoRef.IsGuest ? " (Gast)" : "");
    }

    public void SetUniqueUsername(string uniqueUsername)
    {
      Debug.Log("SetUniqueUsername: " + uniqueUsername);
      PlayerInfoRef.UniqueUsername = uniqueUsername;
    }

    public string GetUniqueUsername()
    {
      Debug.Log("GetUniqueUsername()");
      return PlayerInfoRef.UniqueUsername.ToString();
    }

    public bool GetPlayerIsInGlobalChat()
    {
      return (bool)PlayerInfoRef.IsInGlobalChat;
    }
    public void SetPlayerIsInGlobalChat(bool value)
    {
      Debug.Log("SetPlayerIsInGlobalChat: " + value);
      PlayerInfoRef.IsInGlobalChat = value;
    }

    public void SetAvatarIdentifier(string avatar_identifier)
    {
      Debug.Log("SetAvatarIdentifier " + avatar_identifier);
      AvatarIdentifierSync = avatar_identifier;
    }

    public void SetEventRole(string event_role)
    {
      Debug.Log("SetEventRole " + event_role);
      PlayerInfoRef.EventRole = event_role;
    }

    public string GetEventRole()
    {
      Debug.Log("SetEventRole()");
      return PlayerInfoRef.EventRole.ToString();
    }


    public bool IsEventHost()
    {
      // The role must match exactly, so only "host" and "moderator" count; an empty or differently
      // cased role gives false.
      var result = PlayerInfoRef.EventRole == "host" || PlayerInfoRef.EventRole == "moderator";
      Debug.Log("IsEventHost (or moderator): " + PlayerInfoRef.EventRole + ", " + result);
      return result;
    }

    public void SetHideHands(bool hideHands)
    {
      Debug.Log("SetHideHands " + hideHands);
      PlayerInfoRef.HideHands = hideHands;
    }
    /// <summary>
    /// Fusion runs this on a change to any field of the struct, so every step reapplies its state
    /// no matter which field changed.
    /// </summary>
    [Preserve]
    protected static void PlayerInfoChanged(Changed<SpacesAvatarSyncFusion> changed)
    {
      Debug.Log("PlayerInfo has change: ");

      //
      // Update HideHands
      //
      var hideHands = changed.Behaviour.PlayerInfoRef.HideHands;
      Debug.Log("  HideHands:" + hideHands);
      changed.Behaviour.UpdateHandVisiblility(hideHands);

      var playerName = changed.Behaviour.PlayerInfoRef.PlayerName;
      Debug.Log("  Player Name:" + playerName);

      Debug.Log("  IsMuted: " + changed.Behaviour.PlayerInfoRef.IsMuted);


      // The label shows the bare synced name, without the guest suffix that GetPlayerName adds.
      changed.Behaviour.playerNameText.text = playerName.ToString();

      //
      // Invoke event for other scripts to react to changes in PlayerInfo
      //
      changed.Behaviour.OnPlayerInfoChanged?.Invoke();

      // Reapplies the blend because IsInGlobalChat may be the field that changed.
      changed.Behaviour.ManageAudioSource();
    }


    /// <summary>
    /// Global chat gives a blend of 0, which is fully 2D and independent of position; otherwise the
    /// blend is 1, fully 3D. If no source resolves, nothing changes.
    /// </summary>
    public void ManageAudioSource()
    {
      AudioSource speakerSource = ResolveSpeakerAudioSource();
      if (speakerSource == null)
      {
        return;
      }

      float targetSpatialBlend = (bool)PlayerInfoRef.IsInGlobalChat ? 0f : 1f;

      speakerSource.spatialBlend = targetSpatialBlend;
      // Also replaces the source's spatial-blend distance curve with a constant one, so the blend
      // is the same at every distance.
      speakerSource.SetCustomCurve(AudioSourceCurveType.SpatialBlend, AnimationCurve.Constant(0f, 1f, targetSpatialBlend));

    }

    /// <summary>
    /// Prefers the AudioSource on a Speaker among the children, inactive ones included, then falls
    /// back to playerVoiceAudioSource. A found source is cached, but a null result is not, so a
    /// later call searches again.
    /// </summary>
    private AudioSource ResolveSpeakerAudioSource()
    {
      if (_speakerAudioSource != null)
      {
        return _speakerAudioSource;
      }

      Speaker speaker = GetComponentInChildren<Speaker>(true);
      if (speaker != null)
      {
        _speakerAudioSource = speaker.GetComponent<AudioSource>();
      }

      if (_speakerAudioSource == null)
      {
        _speakerAudioSource = playerVoiceAudioSource;
      }

      return _speakerAudioSource;
    }

    public bool isLocalPlayer()
    {
      // The null check makes this return false before spawn instead of touching a missing network
      // object.
      return Object != null && Object.HasInputAuthority;
    }
    // Idempotent helper to drive avatar mesh hand visibility.
    // Called from the PlayerInfo change callback.
    private void UpdateHandVisiblility(bool hideHands)
    {
      PlayerInfoRef.HideHands = hideHands;

      // Each model and anchor is toggled only if present; hideHands true deactivates it and false
      // reactivates it, so repeat calls change nothing.
      if (spacesAvatar != null)
      {
        if (spacesAvatar.leftHandModel != null)
        {
          spacesAvatar.leftHandModel.gameObject.SetActive(!hideHands);
        }
        if (spacesAvatar.rightHandModel != null)
        {
          spacesAvatar.rightHandModel.gameObject.SetActive(!hideHands);
        }
      }

      if (LeftHandAnchor != null) { LeftHandAnchor.gameObject.SetActive(!hideHands); }
      if (RightHandAnchor != null) { RightHandAnchor.gameObject.SetActive(!hideHands); }
    }

    /// <summary>
    /// Each avatar part is destroyed separately before the avatar object, and each part has its own
    /// null check.
    /// </summary>
    public virtual void OnDestroy()
    {
      if (spacesAvatar != null)
      {
        if (spacesAvatar.headModel != null)
        {
          Destroy(spacesAvatar.headModel.gameObject);
        }
        if (spacesAvatar.leftHandModel != null)
        {
          Destroy(spacesAvatar.leftHandModel.gameObject);
        }
        if (spacesAvatar.rightHandModel != null)
        {
          Destroy(spacesAvatar.rightHandModel.gameObject);
        }

        Destroy(spacesAvatar.gameObject);
      }
      // Defensive cleanup. OnDestroy can fire on scene teardown even
      // when Despawned never ran, leaving the mute-event subscription dangling.
      MuteBoolVar.onValueChanged -= OnMuteBoolVarChanged;
      SpacesVoiceSyncFusion.muteAllChanged -= OnMuteAllChanged;
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
      // Only the input-authority peer subscribed in InitializeWhenSpawned, so only that peer
      // unsubscribes here.
      if (Object.HasInputAuthority)
      {
        LocalPlayer.OnLocalDisplayNameChanged -= SetPlayerName;
        LocalPlayer.OnLocalAvatarIDChanged -= SetAvatarIdentifier;
        LocalPlayer.OnLocalUniqueNameChanged -= SetUniqueUsername;
        LocalPlayer.OnEventRoleChanged -= SetEventRole;
        // Unsubscribe mute-change listeners on despawn.
        MuteBoolVar.onValueChanged -= OnMuteBoolVarChanged;
        SpacesVoiceSyncFusion.muteAllChanged -= OnMuteAllChanged;
      }

      // Emit player_left with the player's identity.
      GlobalEvents.SendPlayerLeftEvent(GetComponent<SpacesPlayer>());

      base.Despawned(runner, hasState);
    }


    /// <summary>
    /// Synced block that PlayerInfoRef points into, made of three 32-capacity strings and five
    /// flags that share one change callback.
    /// </summary>
    public struct PlayerInfoNetworkStruct : INetworkStruct
    {
      //----------------------- SYNCED VARS -------------------
      [Networked]
      public NetworkString<_32> PlayerName { get; set; }
      [Networked]
      public NetworkBool HideHands { get; set; }
      [Networked]
      public NetworkBool IsGuest { get; set; }
      [Networked]
      public NetworkBool IsMuted { get; set; }
      [Networked]
      public NetworkBool UsesVR { get; set; }
      [Networked]
      public NetworkBool IsInGlobalChat { get; set; }
      [Networked]
      public NetworkString<_32> UniqueUsername { get; set; }
      [Networked]
      public NetworkString<_32> EventRole { get; set; }
    }

  }
}
