using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Melritec.Spaces.Chat
{
  /// <summary>
  /// The text chat: the panel with its message log and input field, the users connected to the
  /// chat, and the current target (everybody, or one user in a private conversation). Messages
  /// starting with "/" go to the ChatCommandHandler. Room invitations and location requests travel
  /// as private messages: an invitation to another room is followed, a location request is answered
  /// with an invitation to the room the local user is in.
  /// The chat network calls OnUserConnected, OnUserDisconnected and ReceiveMessage, and sends what
  /// MessageSent reports (target null: everybody).
  /// </summary>
  public class ChatController : MonoBehaviour
  {
    public const string LocationRequest = "LOCATION_REQUEST";

    public static ChatController Instance { get; private set; }

    [SerializeField] private GameObject chatPanel;
    [SerializeField] private TMP_InputField inputField;
    [SerializeField] private TMP_Text messageLog;
    [SerializeField] private TMP_Text targetLabel;
    [SerializeField] private bool allowSelfMessage;
    [SerializeField] private int maxMessages = 100;

    private readonly List<ChatUserInfo> connectedUsers = new List<ChatUserInfo>();
    private readonly List<string> messages = new List<string>();
    private MessageTarget currentTarget = MessageTarget.All;
    private ChatUserInfo targetUser;
    private ChatCommandHandler commandHandler;

    /// <summary>
    /// Raised for each message to send: the target user (null for everybody) and the text.
    /// </summary>
    public event Action<ChatUserInfo, string> MessageSent;

    public bool AllowSelfMessage => allowSelfMessage;
    public IEnumerable<ChatUserInfo> ConnectedChatUsers => connectedUsers;
    public ChatUserInfo LocalUserInfo => new ChatUserInfo(LocalPlayer.GetLocalUniqueUserName(), LocalPlayer.GetLocalPlayerName());

    public bool ChatVisible
    {
      get => chatPanel != null && chatPanel.activeSelf;
      set
      {
        if (chatPanel != null)
          chatPanel.SetActive(value);
      }
    }

    private void Awake()
    {
      if (Instance == null)
        Instance = this;
      commandHandler = new ChatCommandHandler(this, () => LocalPlayer.IsEventHost);
      if (inputField != null)
        inputField.onSubmit.AddListener(SubmitMessage);
    }

    private void OnEnable()
    {
      if (HotkeyManager.Instance != null)
        HotkeyManager.Instance.OnToggleChatDown += OnToggleChatHotkey;
    }

    private void OnDisable()
    {
      if (HotkeyManager.Instance != null)
        HotkeyManager.Instance.OnToggleChatDown -= OnToggleChatHotkey;
    }

    private void OnDestroy()
    {
      if (Instance == this)
        Instance = null;
    }

    /// <summary>
    /// The chat hotkey opens the chat and puts the cursor into the input field.
    /// </summary>
    private void OnToggleChatHotkey()
    {
      ChatVisible = true;
      RequestInputFocus();
    }

    public void RequestInputFocus()
    {
      if (inputField == null)
        return;
      inputField.Select();
      inputField.ActivateInputField();
    }

    /// <summary>
    /// The connected user with this unique user name, or a new entry holding only the ID.
    /// </summary>
    public ChatUserInfo GetUserinfo(string uniqueUsername)
    {
      return connectedUsers.FirstOrDefault(u => u.ID == uniqueUsername) ?? new ChatUserInfo(uniqueUsername, null);
    }

    /// <summary>
    /// Opens a private conversation with the user; null goes back to messages for everybody.
    /// </summary>
    public void SetMessageTargetToUser(ChatUserInfo user)
    {
      targetUser = user;
      currentTarget = user == null ? MessageTarget.All : MessageTarget.SpecificUser;
      if (targetLabel != null)
        targetLabel.text = user == null ? "" : user.NameOrID;
    }

    /// <summary>
    /// Sends what was typed: a command is handled here, any other text goes to the current target.
    /// </summary>
    public void SubmitMessage(string message)
    {
      if (string.IsNullOrWhiteSpace(message))
        return;
      if (inputField != null)
        inputField.text = "";
      if (commandHandler.TryProcessCommand(message, currentTarget, targetUser))
        return;

      var target = currentTarget == MessageTarget.SpecificUser ? targetUser : null;
      AddMessage(target == null ? $"{LocalUserInfo.NameOrID}: {message}" : $"{LocalUserInfo.NameOrID} > {target.NameOrID}: {message}");
      MessageSent?.Invoke(target, message);
    }

    public void AddSystemMessage(string message)
    {
      AddMessage(message);
    }

    public void ShowErrorMessage(string message)
    {
      AddMessage($"<color=red>{message}</color>");
    }

    /// <summary>
    /// The room the local user is in, null in the start room.
    /// </summary>
    public RoomController.RoomInviteInfo GetCurrentRoomInfo()
    {
      return RoomController.instance != null ? RoomController.instance.GetCurrentRoomInfo() : null;
    }

    public void SendRoomInvitations(List<ChatUserInfo> users, RoomController.RoomInviteInfo roomInfo)
    {
      var invite = roomInfo.ToInviteString();
      foreach (var user in users)
        MessageSent?.Invoke(user, invite);
    }

    public void RequestUserLocation(ChatUserInfo user)
    {
      MessageSent?.Invoke(user, LocationRequest);
    }

    public void OnUserConnected(ChatUserInfo user)
    {
      if (user != null && connectedUsers.All(u => u.ID != user.ID))
        connectedUsers.Add(user);
    }

    public void OnUserDisconnected(string userId)
    {
      connectedUsers.RemoveAll(u => u.ID == userId);
    }

    /// <summary>
    /// A message from another user. A location request is answered with the current room (nothing
    /// in the start room); an invitation to a room the local user is not in is followed.
    /// </summary>
    public void ReceiveMessage(ChatUserInfo sender, string message)
    {
      if (message == LocationRequest)
      {
        var roomInfo = GetCurrentRoomInfo();
        if (roomInfo != null)
          MessageSent?.Invoke(sender, roomInfo.ToInviteString());
        return;
      }

      var invite = message.StartsWith("ROOM_INVITE|") ? RoomController.RoomInviteInfo.FromInviteString(message) : null;
      if (invite != null)
      {
        if (RoomController.instance == null || RoomController.instance.IsInRoom(invite))
          return;
        AddSystemMessage($"{sender.NameOrID} calls you to {invite.GetDisplayName()}");
        RoomController.instance.JoinRoom(invite);
        return;
      }

      AddMessage($"{sender.NameOrID}: {message}");
    }

    private void AddMessage(string line)
    {
      messages.Add(line);
      if (messages.Count > maxMessages)
        messages.RemoveAt(0);
      if (messageLog != null)
        messageLog.text = string.Join("\n", messages);
    }
  }
}
