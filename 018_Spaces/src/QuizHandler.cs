/*
 * Runs a networked multiple-choice quiz for the players standing in a QuizZone. The state
 * authority holds the current question index, an evaluation flag and a player-to-answer
 * dictionary, and every client redraws its own UI from them. Each change to those networked
 * values, and each player entering or leaving the zone, leads into UpdateQuiz. UpdateQuiz chooses
 * between the finished screen, ending the quiz, the evaluation panel, or the question with an
 * answer popup. Writes happen only on the state authority, reached through RPCs, and moving to
 * another question or ending clears the stored answers.
 */
using System;
using System.Collections.Generic;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;
using Pritatec;
using Melritec.Spaces;
using Spaces.Common;

public class QuizHandler : NetworkBehaviour
{

    
    /// <summary>
    /// Indexed by CurrentQuestionNumber; each entry's answer count picks the evaluation panel, and
    /// the popup receives at most its first four answers.
    /// </summary>
    public QuizData[] quizData; // Array of QuizData objects
    [SerializeField] private TextMeshProUGUI MainQuestion;
    /// <summary>
    /// Indexed by answer count minus one, so the list needs one panel for every answer count a
    /// question can have.
    /// </summary>
    [SerializeField] private List<GameObject> EvaluationPanels;
    [SerializeField] GameObject WeiterButton;
    [SerializeField] GameObject StartButton;
    [SerializeField] GameObject QuizScreen;

    /// <summary>
    /// Only assigned in Start, so Start always adds a new AudioSource; ShowQuizPopup plays question
    /// clips through it.
    /// </summary>
    private AudioSource audioSource;

    public UnityEvent OnQuizFinished;
        
    public QuizZone QuizZone;

    public void Start(){
        Debug.Log($"QuizHander ({name}) Start");

        //Ensure audio is set up
        if (audioSource == null){
            audioSource = gameObject.AddComponent<AudioSource>();
            
        }
        audioSource.playOnAwake = false;
    }
    public void OnEnable()
    {
        // QuizZone must be assigned before the component is enabled, because its events are
        // reached through that reference; OnDisable removes the same three handlers.
        GlobalEvents.OnAnyPlayerLeft += UpdateQuiz;
        QuizZone.OnPlayerEnter += UpdateQuiz;
        QuizZone.OnPlayerExit += OnPlayerLeftQuizZone;
    }

    public void OnDisable()
    {
        GlobalEvents.OnAnyPlayerLeft -= UpdateQuiz;
        QuizZone.OnPlayerEnter -= UpdateQuiz;
        QuizZone.OnPlayerExit -= OnPlayerLeftQuizZone;
    }


    public void OnPlayerLeftQuizZone()
    {
        // A number of 0 or more means a question is running, and only then is an open popup closed
        // through the auto-close path before the redraw.
        if (CurrentQuestionNumber >= 0)
        {
            Debug.Log("Closing All QuizWindows!");
            if (QuizPopup.Instance.IsPopupActive)
                    QuizPopup.Instance.NoButtonPressedDueToAutoClose();
        }
        UpdateQuiz();
    }

    /// <summary>
    /// -1 marks an ended or inactive quiz; any other value is an index into quizData, from 0 up to
    /// quizData.Length - 1.
    /// </summary>
    [Networked(OnChanged = nameof(OnCurrentQuestionNumberChanged))]
    [SerializeField]
    private int CurrentQuestionNumber {get;set;} = 0;
    [Networked(OnChanged = nameof(OnShowEvaluationChanged))]
    [SerializeField]
    private NetworkBool ShowEvaluation {get;set;}
    /// <summary>
    /// Emptied whenever the question advances, the quiz ends or it restarts, so it only ever holds
    /// answers to the current question.
    /// </summary>
    [Networked(OnChanged = nameof(OnPlayerAnswersChanged)), Capacity(97)]
    private NetworkDictionary<int,int> PlayerAnswers {get;} //int playerId, int answerId

    [PreserveAttribute]
    public static void OnCurrentQuestionNumberChanged(Changed<QuizHandler> changed)
    {
        Debug.Log("Current Question Number changed to "+changed.Behaviour.CurrentQuestionNumber,changed.Behaviour);
        // Resets the evaluation so the new question is shown instead of the previous results; only
        // the state authority may write the flag.
        if (changed.Behaviour.Object.HasStateAuthority)
            changed.Behaviour.ShowEvaluation = false;
        changed.Behaviour.UpdateQuiz();
    }

    [PreserveAttribute]
    public static void OnPlayerAnswersChanged(Changed<QuizHandler> changed)
    {
        Debug.Log("PlayerAnswers changed",changed.Behaviour);
        changed.Behaviour.OnPlayerAnswerAdded();
    }

    [PreserveAttribute]
    public static void OnShowEvaluationChanged(Changed<QuizHandler> changed)
    {
        Debug.Log("ShowEvaluation changed",changed.Behaviour);
        changed.Behaviour.UpdateQuiz();
    }

    public void UpdateQuiz()
    {
        if (!ShowEvaluation)
        {
            // Evaluation opens once the number of answers from players in the zone reaches the
            // number of players there; the answer of one who left stays stored but no longer
            // counts. With an empty zone the count 0 is already reached, so ShowEvaluation is set
            // before the empty zone ends the quiz below.
            int answersInZone = 0;
            foreach (var item in PlayerAnswers)
            {
                // The local answer is stored under ClientID, every other under its player's id.
                if (item.Key == ClientID() ? QuizZone.IamInside() : QuizZone.IsInside(item.Key))
                    answersInZone++;
            }
            // Example: two players inside, one stored answer from a player inside and one from a
            // player who left, gives 1 < 2, so evaluation stays closed.
            if (answersInZone >= QuizZone.PlayerCount())
            {
                Debug.Log($"QuizHandler ({name}): All players have answered, showing evaluation.");
                if (Object.HasStateAuthority)
                    ShowEvaluation = true;
            }
        }

        // While the number stays -1, every UpdateQuiz call shows the finished screen again and
        // raises OnQuizFinished again.
        if (CurrentQuestionNumber < 0)
        {
            Debug.Log($"QuizHandler ({name}): Quiz is finished / not active.");
            MainQuestion.text = "Quiz finished";
            CloseEvaluationPanel();
            StartButton.SetActive(true);
            OnQuizFinished?.Invoke();
            return;
        }

        // EndQuiz returns at once on clients without state authority, so only the authority moves
        // the quiz to -1.
        if (QuizZone.PlayerCount() == 0)
        {
            Debug.Log($"QuizHandler ({name}): No players anymore, end quiz.");
            EndQuiz();
            return;
        } else if (ShowEvaluation)
        {
            Debug.Log($"QuizHandler ({name}): Show Evaluation");
            OpenEvaluationPanel();
        }
        else
        {
            Debug.Log($"QuizHandler ({name}): Show Quiz Question number {CurrentQuestionNumber}");
            CloseEvaluationPanel();
            MainQuestion.text = quizData[CurrentQuestionNumber].QuizQuestion;
            ShowQuizScreen();

            // Players outside the zone see the question screen but get no popup; inside, an answer
            // stored under ClientID keeps the popup from reopening.
            if (QuizZone.IamInside())
            {
                if (PlayerHasAnswered(ClientID()))
                {
                    Debug.Log($"QuizHandler ({name}): Player is participating but has answered already.");
                    return;
                }
                Debug.Log($"QuizHandler ({name}): Player is participating, showing quiz popup.");
                ShowQuizPopup();
            } else
            {
                Debug.Log($"QuizHandler ({name}): Player is not participating, not showing quiz popup.");
            }

        }
        
    }

    private void ShowQuizPopup()
    {

        // An open popup is left as it is, so repeated UpdateQuiz calls for the same question
        // neither stack nor reset it.
        if (!QuizPopup.Instance.IsPopupActive)
        {
            int QuestionNumber = CurrentQuestionNumber;
            Debug.Log("Showing popup for quiz question " + quizData[QuestionNumber].QuizQuestion);
            int QuizAnswersCount = quizData[QuestionNumber].QuizAnswers.Count;
            // Four answer slots are always passed; slots beyond the question's answer count arrive
            // as null, and the chosen answer comes back through SubmitAnswer.
            QuizPopup.Instance.ShowQuizAnswer(QuizAnswersCount, quizData[QuestionNumber].QuizQuestion,
                -1f, SubmitAnswer,
                PassStringOrNullstring(QuestionNumber, 0),
                PassStringOrNullstring(QuestionNumber, 1),
                PassStringOrNullstring(QuestionNumber, 2),
                PassStringOrNullstring(QuestionNumber, 3));

            if (quizData[QuestionNumber].QuizQuestionAudioClip != null)
            {
                audioSource.PlayOneShot(quizData[QuestionNumber].QuizQuestionAudioClip);
            }
        }
    }

    public void OnPlayerAnswerAdded()
    {
        Debug.Log($"QuizHandler ({name}): New answer received. All answers: ");
        foreach (var item in PlayerAnswers)
        {
            Debug.Log("PlayerId:" + item.Key + " Value:" + item.Value);
        }

        UpdateQuiz();
    }

    private int ClientID()
    {
        // Offline, every answer is stored under key 0; online, this client's Fusion player id is
        // used.
        if (SpacesConfig.OfflineMode) return 0;
        return Runner.LocalPlayer.PlayerId;
    }


    public void SubmitAnswer(int answerId)
    {
        // A second submit for the same question is dropped here, before any RPC is sent.
        if (PlayerHasAnswered(ClientID()))
        {
            return;
        }
        // The key sent is ClientID, the one PlayerHasAnswered looks up.
        RPC_SubmitAnswer(ClientID(), answerId);
    }

    // RPC to synchronize the answers across all clients
    [Rpc(RpcSources.All, RpcTargets.StateAuthority, InvokeLocal = true)]
    public void RPC_SubmitAnswer(int playerId, int answerId)
    {
        // Runs on the state authority, also directly when the caller is the authority; the
        // dictionary change then fires OnPlayerAnswersChanged, which redraws through UpdateQuiz.
        PlayerAnswers.Add(playerId, answerId);
    }

    public int CountAnswers(int answerId){
        int count = 0;
        foreach (var item in PlayerAnswers)
        {
            // Counts every stored answer with this id, including answers from players who have
            // since left the zone.
            if (item.Value == answerId)
            {
                count++;
            }
        }
        return count;
    }


    public void CloseEvaluationPanel()
    {
        WeiterButton.SetActive(false);
        // Hide all evaluation panels
        foreach (var panel in EvaluationPanels)
        {
            panel.SetActive(false);
        }
    }

    public void OpenEvaluationPanel()
    {
        Debug.Log("OpenEvaluationPanel for question: " + CurrentQuestionNumber);
        if (CurrentQuestionNumber == -1)
        {
            return;
        }

        WeiterButton.SetActive(true);
        int QuizAnswersCount = quizData[CurrentQuestionNumber].QuizAnswers.Count;
        // Example: a question with three answers activates EvaluationPanels[2], whose answer,
        // count and background lists must hold at least three entries.
        EvaluationPanels[QuizAnswersCount - 1].SetActive(true);
        AnswerInterface EvaluationPanel = EvaluationPanels[QuizAnswersCount - 1].GetComponent<AnswerInterface>();
        Color red = new(255, 0, 0, 1f);
        Color green = new(0f, 255, 0, 255);

        for (int i = 0; i < QuizAnswersCount; i++)
        {
            EvaluationPanel.AntwortListe[i].text = quizData[CurrentQuestionNumber].QuizAnswers[i].Answer;
            // CountAnswers(i) counts stored answers whose id equals the answer's index i.
            EvaluationPanel.AntwortCount[i].text = CountAnswers(i).ToString();
            if (quizData[CurrentQuestionNumber].QuizAnswers[i].IsCorrect)
            {
                EvaluationPanel.backgroundImages[i].color = green;
            }
            else
            {
                EvaluationPanel.backgroundImages[i].color = red;
            }
        }
    }

    public void NextQuestionButtonPress()
    {
        RPC_NextQuestion();
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority, InvokeLocal = true)]
    public void RPC_NextQuestion()
    {
        // Example with three questions: at index 2 the test 3 > 2 holds, so the quiz ends instead
        // of advancing.
        if (CurrentQuestionNumber + 1 > quizData.Length - 1)
        {
           EndQuiz(); 
           return;
        }
        // Clearing before the increment means the redraw for the new question starts with no
        // answers counted.
        ClearPlayerAnswers();
        CurrentQuestionNumber++;
    }

    public void EndQuiz()
    {
        Debug.Log($"QuizHandler ({name}): Ending quiz ...");
        if (!Object.HasStateAuthority){ // Only state authority can change the quiz state
            return;
        }
        ClearPlayerAnswers();
        // The change to -1 fires OnCurrentQuestionNumberChanged, and the resulting UpdateQuiz
        // shows the finished screen on every client.
        CurrentQuestionNumber = -1; // Set to -1 to indicate no quiz is active
    }

    public void StartQuizFromBeginning(){
        RPC_RestartQuiz();
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority, InvokeLocal = true)]
    public void RPC_RestartQuiz()
    {
        Debug.Log($"QuizHandler ({name}): RestartQuiz");
        // Resetting the flag first keeps the restarted question from opening straight into the old
        // evaluation.
        ShowEvaluation = false;
        ClearPlayerAnswers();

        //If the players didn't HAVE to answer the question the evaluation wouldn't show, causing an awkward desync of the OnChanged event
        //-> So we run UpdateQuiz manually in this case to reflect the change
        if (CurrentQuestionNumber == 0)
            UpdateQuiz();
        else
            CurrentQuestionNumber = 0;
    }

    private void ClearPlayerAnswers()
    {
        PlayerAnswers.Clear();
    }

    public string PassStringOrNullstring(int currentQuestionNumber, int arrayPosition)
    {
        try
        {
            // Any exception, such as an index past the answer list, yields null; a question with
            // two answers returns null for positions 2 and 3.
            var dummy = quizData[currentQuestionNumber].QuizAnswers[arrayPosition]; //Fail if array element doesn't exist
            return quizData[currentQuestionNumber].QuizAnswers[arrayPosition].Answer;
        }
        catch
        {
            return null;
        }
        
    }

    public bool PlayerHasAnswered(int playerId)
    {
        //Check if id is in keys of players dictionary
        return PlayerAnswers.ContainsKey(playerId);
    }

    private void ShowQuizScreen()
    {
        // The start button hidden here is shown again by the finished screen.
        QuizScreen?.SetActive(true);
        StartButton?.SetActive(false);
    }
}
