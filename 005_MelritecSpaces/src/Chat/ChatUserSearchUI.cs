using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Melritec.Spaces.Chat
{
  /// <summary>
  /// Picks a chat user by typing part of a name or ID: one result button per match (at most
  /// maxResults), shown on one line with surrounding whitespace trimmed. Choosing a result raises
  /// UserSelected, the cancel button or Escape raises SearchCancelled, and the search field losing
  /// focus to something outside this UI raises FocusLost.
  /// </summary>
  public class ChatUserSearchUI : MonoBehaviour
  {
    [SerializeField] private TMP_InputField searchField;
    [SerializeField] private Transform resultParent;
    [SerializeField] private Button resultButtonPrefab;
    [SerializeField] private Button cancelButton;
    [SerializeField] private int maxResults = 10;

    public event Action<ChatUserSearchUI> SearchCancelled;
    public event Action<ChatUserSearchUI> FocusLost;
    public event Action<ChatUserSearchUI, ChatUserInfo> UserSelected;

    private readonly List<ChatUserInfo> users = new List<ChatUserInfo>();
    private readonly List<Button> resultButtons = new List<Button>();

    private void Awake()
    {
      searchField.onValueChanged.AddListener(ShowResults);
      searchField.onDeselect.AddListener(OnSearchFieldDeselected);
      if (cancelButton != null)
        cancelButton.onClick.AddListener(() => SearchCancelled?.Invoke(this));
    }

    private void OnEnable()
    {
      searchField.text = "";
      ShowResults("");
    }

    private void Update()
    {
      if (Input.GetKeyDown(KeyCode.Escape))
        SearchCancelled?.Invoke(this);
    }

    /// <summary>
    /// Adds users to search in (a user already there by ID is not added twice).
    /// </summary>
    public void AddSearchableUsers(ChatUserInfo[] newUsers, bool clear)
    {
      if (clear)
        users.Clear();
      foreach (var user in newUsers)
        if (user != null && users.All(u => u.ID != user.ID))
          users.Add(user);
      ShowResults(searchField.text);
    }

    private void ShowResults(string query)
    {
      foreach (var button in resultButtons)
        Destroy(button.gameObject);
      resultButtons.Clear();

      query = (query ?? "").Trim();
      foreach (var user in users.Where(u => Matches(u, query)).Take(maxResults))
      {
        var button = Instantiate(resultButtonPrefab, resultParent);
        button.GetComponentInChildren<TMP_Text>().text = DisplayName(user);
        var selected = user;
        button.onClick.AddListener(() => UserSelected?.Invoke(this, selected));
        resultButtons.Add(button);
      }
    }

    private static bool Matches(ChatUserInfo user, string query)
    {
      return query.Length == 0
        || (user.Name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
        || (user.ID ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string DisplayName(ChatUserInfo user)
    {
      return string.Join(" ", user.NameOrID.Split(new[] { '\r', '\n', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries));
    }

    private void OnSearchFieldDeselected(string _)
    {
      var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
      if (selected == null || !selected.transform.IsChildOf(transform))
        FocusLost?.Invoke(this);
    }
  }
}
