/*
 * Manual test harness for ChatUserSearchUI. On Start it loads a fixed set of users into the search
 * UI and shows it, then waits for either a selection or a cancel. The user list mixes edge cases:
 * duplicate names, multi-line text, symbols, an ID-like name, an over-long name and padded
 * whitespace. Whichever event fires first writes a summary to the serialized result field and
 * hides the UI.
 */
using System;
using Melritec.Spaces.Chat;
using TMPro;
using UnityEngine;


namespace Melritec.Spaces.Testing
{
  public class ChatUserSearchTest : MonoBehaviour
  {

    //String search test
    [SerializeField] private ChatUserInfo[] users = new ChatUserInfo[]
    {
      new ChatUserInfo("userA#1234","A user"),
      new ChatUserInfo("userB#1234","A user2"),
      new ChatUserInfo("userC#1234","C user"),
      new ChatUserInfo("userD#1234","Same"),
      new ChatUserInfo("userE#1234","Same"),
      new ChatUserInfo("userF#1234","Multi\r\nline\r\nname"),
      new ChatUserInfo("userG#1234","$�mb0#:ls"),//Symbol check
      new ChatUserInfo("userH#1234","user#1234"),//Test similar to ID
      new ChatUserInfo("userI#1234","Long name@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@"),//Overflow testing
      new ChatUserInfo("userJ#1234","  untrimmed string  "),//Trim whitespace
      new ChatUserInfo("userK#1234","\ttab\ttab"),//Trim whitespace
      new ChatUserInfo("userL#1234","L user"),
      new ChatUserInfo("userM#1234","M user"),
      new ChatUserInfo("userN#1234","N user"),
      new ChatUserInfo("userO#1234","O user"),
      new ChatUserInfo("userP#1234","P user"),
      new ChatUserInfo("userQ#1234","Q user"),
      new ChatUserInfo("userR#1234","R user"),
      new ChatUserInfo("userS#1234","S user"),
      new ChatUserInfo("userT#1234","T user")
    };


    /// <summary>
    /// Must be assigned in the Inspector, because OnEnable subscribes to it without a null check.
    /// </summary>
    [SerializeField] private ChatUserSearchUI searchUI;
    /// <summary>
    /// Serialized so the outcome can be read in the Inspector while the scene runs.
    /// </summary>
    [SerializeField] private string result = "";

    /// <summary>
    /// The same handlers are removed in OnDisable, so re-enabling never stacks duplicate callbacks.
    /// </summary>
    private void OnEnable()
    {
      searchUI.SearchCancelled += OnSearchCancelled;
      // Losing focus counts as a cancel and uses the same handler.
      searchUI.FocusLost += OnSearchCancelled;
      searchUI.UserSelected += OnUserSelected;
    }

    private void OnDisable()
    {
      searchUI.SearchCancelled -= OnSearchCancelled;
      searchUI.FocusLost -= OnSearchCancelled;
      searchUI.UserSelected -= OnUserSelected;
    }

    private void OnUserSelected(ChatUserSearchUI uI, ChatUserInfo info)
    {
      result = "User: " + info.ID + " Name: " + info.Name;
      searchUI.gameObject.SetActive(false);
    }

    private void OnSearchCancelled(ChatUserSearchUI uI)
    {
      result = "Cancelled search";
      searchUI.gameObject.SetActive(false);
    }

    /// <summary>
    /// Unity runs this after OnEnable, so the handlers are attached before the UI is activated.
    /// </summary>
    void Start()
    {
      searchUI.AddSearchableUsers(users, true);
      searchUI.gameObject.SetActive(true);
    }
  }
}
