/*
 * Turns chat messages that start with a slash into host-only actions. TryProcessCommand checks the
 * host callback, splits the text on spaces, lowercases the first token and dispatches on it. The
 * call commands read the current room from ChatController and stop when it is missing or
 * single-user; otherwise they send room invitations to the chosen users and post a system message.
 * /join asks the controller for the location of the user in the private conversation. Every
 * outcome is reported through ChatController's error and system message methods, and the handler
 * keeps no state beyond its two constructor arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Melritec.Spaces.Chat
{
  /// <summary>
  /// Handles chat commands for event management and administration.
  /// </summary>
  public class ChatCommandHandler
  {
    private readonly ChatController _chatController;
    /// <summary>
    /// Evaluated on every slash message, so host status is read when the command is typed, not when
    /// the handler is built.
    /// </summary>
    private readonly Func<bool> _isHostCheck;

    public ChatCommandHandler(ChatController chatController, Func<bool> isHostCheck)
    {
      _chatController = chatController;
      _isHostCheck = isHostCheck;
    }

    /// <summary>
    /// Attempts to process a message as a command.
    /// Returns true if the message was a command and was processed.
    /// </summary>
    public bool TryProcessCommand(string message, MessageTarget currentTarget, ChatUserInfo targetUser)
    {
      // Check if message is a command
      if (string.IsNullOrWhiteSpace(message) || !message.StartsWith("/"))
        return false;

      // Check if user has permission to use commands (only hosts/owners can use commands)
      if (!_isHostCheck())
      {
        // A non-host's slash message is swallowed: returning true keeps it out of the chat, and
        // only the debug log records it.
        Debug.Log("Command ignored: User is not a host");
        return true; // Return true to prevent message from being sent, but don't show error
      }

      // Parse command and arguments
      var parts = message.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      // The message starts with '/', so parts[0] is non-empty and holds the command; lowercasing
      // makes '/Help' match '/help'. Example: '/CallAll  now' gives command '/callall' and args
      // ['now'], because the empty entry from the double space is dropped. Only spaces separate
      // tokens, so '/help' followed by a tab and more text stays one unknown command.
      var command = parts[0].ToLower();
      var args = parts.Length > 1 ? parts.Skip(1).ToArray() : new string[0];

      switch (command)
      {
        case "/help":
          ShowHelp();
          return true;

        case "/callparticipants":
          CallParticipants();
          return true;

        // /callall and /calleveryone are two names for the same action.
        case "/callall":
        case "/calleveryone":
          CallEveryone();
          return true;

        case "/call":
          // /call and /join need a private conversation with a known user. Otherwise an error is
          // shown, and true is still returned so the text is never sent as chat.
          if (currentTarget == MessageTarget.SpecificUser && targetUser != null)
          {
            CallSpecificUser(targetUser);
            return true;
          }
          else
          {
            _chatController.ShowErrorMessage("The /call command can only be used in a private message conversation.");
            return true;
          }

        case "/join":
          if (currentTarget == MessageTarget.SpecificUser && targetUser != null)
          {
            RequestUserLocation(targetUser);
            return true;
          }
          else
          {
            _chatController.ShowErrorMessage("The /join command can only be used in a private message conversation.");
            return true;
          }

        default:
          // Any other slash text is reported as an unknown command rather than posted.
          _chatController.ShowErrorMessage($"Unknown command: {command}. Type /help for available commands.");
          return true;
      }
    }

    private void ShowHelp()
    {
      var helpText = "<b>Available Commands (Hosts Only):</b>\n\n" +
        "<b>/callparticipants</b> - Summon all event participants to your current room\n" +
        "<b>/callall</b> - Summon all event participants and hosts to your current room\n" +
        "<b>/call</b> - Summon the user you're privately messaging to your current room\n" +
        "<b>/join</b> - Join the user you're privately messaging at their current location\n" +
        "<b>/help</b> - Show this help message";

      _chatController.AddSystemMessage(helpText);
    }

    private void CallParticipants()
    {
      // Invitations need a known room that accepts more than one user; the other call commands use
      // the same two guards.
      var currentRoomInfo = _chatController.GetCurrentRoomInfo();
      if (currentRoomInfo == null)
      {
        _chatController.ShowErrorMessage("Cannot determine current room information.");
        return;
      }

      if (!currentRoomInfo.isMultiUser)
      {
        _chatController.ShowErrorMessage("Cannot invite users to a single-user room.");
        return;
      }

      Debug.Log($"[Command] Calling all participants to {currentRoomInfo.roomType}: {currentRoomInfo.identifier}");
      
      // Get all event participants from connected chat users
      var eventUsers = GetEventUsers(false);
      
      // An empty list stops before any invitation is sent, and a neutral system message is shown
      // instead of an error.
      if (eventUsers.Count == 0)
      {
        _chatController.AddSystemMessage("No participants found to call.");
        return;
      }

      _chatController.SendRoomInvitations(eventUsers, currentRoomInfo);
      _chatController.AddSystemMessage($"Calling {eventUsers.Count} participant(s) to your room");
    }

    private void CallEveryone()
    {
      var currentRoomInfo = _chatController.GetCurrentRoomInfo();
      if (currentRoomInfo == null)
      {
        _chatController.ShowErrorMessage("Cannot determine current room information.");
        return;
      }

      if (!currentRoomInfo.isMultiUser)
      {
        _chatController.ShowErrorMessage("Cannot invite users to a single-user room.");
        return;
      }

      Debug.Log($"[Command] Calling everyone to {currentRoomInfo.roomType}: {currentRoomInfo.identifier}");
      
      // Get all event participants including hosts from connected chat users
      var eventUsers = GetEventUsers(true);
      
      if (eventUsers.Count == 0)
      {
        _chatController.AddSystemMessage("No users found to call.");
        return;
      }

      _chatController.SendRoomInvitations(eventUsers, currentRoomInfo);
      _chatController.AddSystemMessage($"Calling {eventUsers.Count} user(s) to your room");
    }

    private void CallSpecificUser(ChatUserInfo user)
    {
      var currentRoomInfo = _chatController.GetCurrentRoomInfo();
      if (currentRoomInfo == null)
      {
        _chatController.ShowErrorMessage("Cannot determine current room information.");
        return;
      }

      if (!currentRoomInfo.isMultiUser)
      {
        _chatController.ShowErrorMessage("Cannot invite users to a single-user room.");
        return;
      }

      Debug.Log($"[Command] Calling user {user.NameOrID} to {currentRoomInfo.roomType}: {currentRoomInfo.identifier}");
      // The single user is wrapped in a one-element list so the bulk invitation call can be
      // reused.
      _chatController.SendRoomInvitations(new List<ChatUserInfo> { user }, currentRoomInfo);
      _chatController.AddSystemMessage($"Calling {user.NameOrID} to your room");
    }

    /// <summary>
    /// Unlike the call commands, this does no room check. It only forwards the request to
    /// ChatController and confirms it in chat.
    /// </summary>
    private void RequestUserLocation(ChatUserInfo user)
    {
      Debug.Log($"[Command] Requesting location from user {user.NameOrID}");
      _chatController.RequestUserLocation(user);
      _chatController.AddSystemMessage($"Requesting location from {user.NameOrID}...");
    }

    /// <summary>
    /// Returns every connected chat user whose ID differs from the local user's, so the caller
    /// never invites themselves. ToList materialises the filtered list so callers can read Count
    /// and pass it on.
    /// </summary>
    private List<ChatUserInfo> GetEventUsers(bool includeHosts)
    {
      // Use the public ConnectedChatUsers collection from ChatController
      var connectedUsers = _chatController.ConnectedChatUsers.Where(u => u.ID != _chatController.LocalUserInfo?.ID).ToList();

      Debug.Log($"Found {connectedUsers.Count} connected chat users (includeHosts: {includeHosts})");
      return connectedUsers;
    }
  }
}
