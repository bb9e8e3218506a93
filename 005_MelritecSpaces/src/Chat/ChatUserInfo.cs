using System;
using UnityEngine;

namespace Melritec.Spaces.Chat
{
  /// <summary>
  /// A user of the text chat: the unique user name is the ID, the display name may be empty.
  /// </summary>
  [Serializable]
  public class ChatUserInfo
  {
    [SerializeField] private string id;
    [SerializeField] private string name;

    public ChatUserInfo(string id, string name)
    {
      this.id = id;
      this.name = name;
    }

    public string ID => id;
    public string Name => name;

    /// <summary>
    /// The display name, or the ID when the user has no display name.
    /// </summary>
    public string NameOrID => string.IsNullOrWhiteSpace(name) ? id : name;
  }

  /// <summary>
  /// Who a chat message goes to: everybody in the chat, or the user of a private conversation.
  /// </summary>
  public enum MessageTarget
  {
    All,
    SpecificUser
  }
}
