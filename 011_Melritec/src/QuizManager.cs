/*
 * Runs a multiple-choice quiz on a world-space canvas, moving between a start screen (index -1),
 * the questions, and an end screen (index -2). Start calls Setup to show the start screen;
 * LoadQuestion then fills the answer buttons under AnswerParent, reusing existing children,
 * creating extra ones from the prefab and destroying spare ones. Each button is linked to its
 * answer's unshuffled index, so CheckAnswer can compare it directly with the question's
 * correctAnswerIndex. After an answer it colours the buttons, plays particles and sound, and
 * enables the next button. NextQuestion moves to the following question, and after the last one it
 * shows a score message picked by percentage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class QuizManager : MonoBehaviour
{
    [UnityEngine.SerializeField] internal UnityEngine.GameObject QuizCanvas = default;
    [UnityEngine.SerializeField] UnityEngine.GameObject VRButtonPrefab = default;
    [UnityEngine.SerializeField] UnityEngine.GameObject counter = default;
    [UnityEngine.SerializeField] TMPro.TextMeshProUGUI counterTMP = default;
    [UnityEngine.SerializeField] internal TMPro.TextMeshProUGUI questionTMP = default;
    [UnityEngine.SerializeField] UnityEngine.GameObject AnswerParent = default;
    [UnityEngine.SerializeField] UnityEngine.GameObject endScreen = default;
    [UnityEngine.SerializeField] TMPro.TextMeshProUGUI endScreenText = default;
    [UnityEngine.SerializeField] UnityEngine.GameObject startScreen = default;
    [UnityEngine.SerializeField] Pritatec.VRButton nextQuestionButton = default;
    [UnityEngine.SerializeField] UnityEngine.ParticleSystem correctParticles = default;
    [UnityEngine.SerializeField] UnityEngine.ParticleSystem wrongParticles = default;
    [UnityEngine.SerializeField] UnityEngine.AudioSource audioSource = default;
    [UnityEngine.SerializeField] UnityEngine.AudioClip correctAudioClip = default;
    [UnityEngine.SerializeField] UnityEngine.AudioClip incorrectAudioClip = default;
    [UnityEngine.SerializeField] float correctAudioVolume = 0.7f;
    [UnityEngine.SerializeField] float incorrectAudioVolume = 1f;
    /// <summary>
    /// Example with 2: the first wrong answer makes quizAttemptCounter 1, which is below 2, so no
    /// solution is shown. After a reload through LoadQuestion, which keeps the counter, a second
    /// wrong answer makes it 2 and the correct button turns green.
    /// </summary>
    [UnityEngine.SerializeField]
    [UnityEngine.Tooltip("How many times a quiz can be answered wrong, until the solution to the quiz is shown. Set to -1 to never give a solution. Only workes when reloading the same question via LoadQuestion(). It is reset for each question!")]
    int nrOfTriesUntilSolutionIsShown = 1;
    [UnityEngine.SerializeField] TMPro.TextMeshProUGUI titleText = default;
    [UnityEngine.SerializeField] UnityEngine.Color primaryColor = default;
    [UnityEngine.SerializeField] UnityEngine.Color secondaryColor = default;
    [UnityEngine.SerializeField] UnityEngine.Color highlightColor = default;
    [UnityEngine.SerializeField] UnityEngine.Color textColor = default;
    [UnityEngine.SerializeField] string title = "Welcome to the<b>Default-Test</b> Quiz!";
    [UnityEngine.SerializeField] string finishedMessage_90 = "Outstanding Performance!<br><br>You answered<br><b>{0} out of {1}</b><br>questions correctly!<br><br>You're a quiz master!";
    [UnityEngine.SerializeField] string finishedMessage_70 = "Great Job!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>You have a solid understanding.";
    [UnityEngine.SerializeField] string finishedMessage_50 = "Good Effort!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>There's room for improvement.";
    [UnityEngine.SerializeField] string finishedMessage_30 = "You're Getting There!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>Keep practicing!";
    [UnityEngine.SerializeField] string finishedMessage_0 = "Don't Give Up!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly.<br><br>Try again!";
    [UnityEngine.SerializeField] Color correctAnswerColor = Color.green;
    [UnityEngine.SerializeField] Color wrongAnswerColor = Color.red;
    [UnityEngine.SerializeField] Color neutralAnswerColor = Color.yellow;
    public List<Question> questions = new List<Question>();
    [UnityEngine.HideInInspector]
    public int currentQuestionIndex = 0;
    /// <summary>
    /// Maps each answer button to its answer's index before shuffling, so CheckAnswer(int) takes
    /// that index and not the on-screen position.
    /// </summary>
    BiDictionary<Pritatec.VRUIButton, int> buttonIndices = new BiDictionary<Pritatec.VRUIButton, int>();
    /// <summary>
    /// Child position of the correct answer after shuffling, used only to colour that button. It is
    /// updated only when randomizeAnswerOrder is on.
    /// </summary>
    int shuffledCorrectAnswerIndex = 0; // only necessary if the answers are shuffled
    [UnityEngine.SerializeField] bool randomizeAnswerOrder = false;
    /// <summary>
    /// The same seed is used for every question until RandomizeSeed runs again, so lists with the
    /// same number of answers get the same permutation.
    /// </summary>
    [UnityEngine.HideInInspector]
    public int randomSeed = 1;
    [UnityEngine.HideInInspector]
    public int quizAttemptCounter = 0;
    [UnityEngine.HideInInspector]
    public int correctAnswers = 0;
    /// <summary>
    /// Stays -1 until an answer is checked, then holds that answer's unshuffled index.
    /// </summary>
    [UnityEngine.HideInInspector]
    public int answerIndex = -1;
    public UnityEvent OnCorrectAnswer = null;
    public UnityEvent OnWrongAnswer = null;
    [UnityEngine.HideInInspector]
    public UnityEvent OnLoadingQuestion = null;
    public UnityEvent OnQuizFinished = null;

    void Start()
    {
        this.Setup();
    }

    void Reset()
    {
        title = "Welcome to the<b>Default-Test</b> Quiz!";
        finishedMessage_90 = "Outstanding Performance!<br><br>You answered<br><b>{0} out of {1}</b><br>questions correctly!<br><br>You're a quiz master!";
        finishedMessage_70 = "Great Job!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>You have a solid understanding.";
        finishedMessage_50 = "Good Effort!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>There's room for improvement.";
        finishedMessage_30 = "You're Getting There!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>Keep practicing!";
        finishedMessage_0 = "Don't Give Up!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly.<br><br>Try again!";
    }

    /// <summary>
    /// Resets the score and index, removes every answer button (count 0), draws a new seed and
    /// shows only the start screen. quizAttemptCounter is not reset here.
    /// </summary>
    public void Setup()
    {
        currentQuestionIndex = -1;
        correctAnswers = 0;
        DestroyExcessiveButtons(0);

        if (QuizCanvas != null) QuizCanvas.SetActive(true);
        RandomizeSeed();
        if (startScreen != null) startScreen.SetActive(true);
        if (counter != null) counter.SetActive(false);
        if (endScreen != null) endScreen.SetActive(false);
        if (questionTMP != null) questionTMP.gameObject.SetActive(false);
    }

    public void LoadQuestion(int questionIndex)
    {
        if (StartAndEndScreenViaLoadQuestion(questionIndex)) return;
        if (questionIndex == 0) RandomizeSeed();
        // Stopping all coroutines also cancels a half-finished load and any delayed answer sound
        // still waiting.
        StopAllCoroutines();
        StartCoroutine(LoadQuestionRoutine(questionIndex));
    }

    public void LoadQuestion(int questionIndex, bool randomize)
    {
        if (StartAndEndScreenViaLoadQuestion(questionIndex)) return;
        // Passing false keeps the current seed, so question 0 keeps the previous answer order.
        if (randomize && questionIndex == 0) RandomizeSeed();
        StopAllCoroutines();
        StartCoroutine(LoadQuestionRoutine(questionIndex));
    }

    /// <summary>
    /// Shows Start screen (questionIndex -1) or End Screen (questionIndex -2) 
    /// </summary>
    bool StartAndEndScreenViaLoadQuestion(int questionIndex)
    {
        if (questionIndex == -1)
        {
            Setup();
            currentQuestionIndex = -1;
            // Listeners are also notified for the start and end screens, not only for real
            // questions.
            OnLoadingQuestion.Invoke();
            return true;
        }
        else if (questionIndex == -2)
        {
            QuizFinished();
            OnLoadingQuestion.Invoke();
            return true;
        }
        return false;
    }

    /// <summary>
    /// questionIndex must be a valid index into questions, because nothing here checks its range.
    /// </summary>
    internal IEnumerator LoadQuestionRoutine(int questionIndex)
    {
        buttonIndices.Clear();
        answerIndex = -1;
        currentQuestionIndex = questionIndex;
        if (questionTMP != null) questionTMP.text = questions[questionIndex].questionText;

        int answerCount = questions[questionIndex].answers.Count;
        // Destroy only takes effect at the end of the frame, so the yield below lets childCount
        // drop to answerCount before the button loop reads it.
        DestroyExcessiveButtons(answerCount);

        // Shuffle Answers
        var indexedAnswers = new List<KeyValuePair<int, string>>();
        for (int i = 0; i < answerCount; i++)
        {
            // The key keeps each answer's original position, so it still names the answer after
            // shuffling.
            indexedAnswers.Add(new KeyValuePair<int, string>(i, questions[questionIndex].answers[i]));
        }

        if (randomizeAnswerOrder)
        {
            indexedAnswers = Shuffle(indexedAnswers, randomSeed);

            // Update the correct answer index based on the shuffled order
            for (int i = 0; i < indexedAnswers.Count; i++)
            {
                // Example: the answers are A,B,C,D and the correct one is 2 (C). If the shuffle
                // gives C,A,D,B, key 2 is at position 0, so shuffledCorrectAnswerIndex becomes 0.
                if (indexedAnswers[i].Key == questions[questionIndex].correctAnswerIndex)
                {
                    this.shuffledCorrectAnswerIndex = i;
                    break;
                }
            }
        }

        yield return null;
        // Setup Answer Buttons
        for (int i = 0; i < answerCount; i++)
        {
            Pritatec.VRUIButton answer;
            if (i < AnswerParent.transform.childCount)
            {
                answer = AnswerParent.transform.GetChild(i).gameObject.GetComponent<Pritatec.VRUIButton>();
                // A reused button must lose its old listeners and colours first. Otherwise one
                // click would also run the CheckAnswer closure from the previous question.
                ResetButton(answer);
            }
            else
            {
                answer = Instantiate(VRButtonPrefab, AnswerParent.transform).GetComponent<Pritatec.VRUIButton>();
            }

            answer.GetComponentInChildren<TextMeshProUGUI>().text = indexedAnswers[i].Value;
            if (correctParticles != null) correctParticles.Stop();
            if (wrongParticles != null) wrongParticles.Stop();

            var index = indexedAnswers[i].Key;
            // The lambda captures the local declared in this loop body, so each button passes
            // itself to CheckAnswer.
            answer.OnClick.AddListener(() => CheckAnswer(answer));
            buttonIndices.Set(answer, index);
        }

        // Update UI
        if (QuizCanvas != null) QuizCanvas.SetActive(true);
        // Shows a 1-based position, for example index 2 of 5 questions displays "3/5".
        if (counterTMP != null) counterTMP.text = (this.currentQuestionIndex + 1) + "/" + this.questions.Count;
        if (counter != null) counter.SetActive(true);
        if (nextQuestionButton != null)
        {
            nextQuestionButton.gameObject.SetActive(true);
            // The next button is visible but stays disabled until CheckAnswer enables it.
            nextQuestionButton.IsInteractable = false;
        }
        if (questionTMP != null) questionTMP.gameObject.SetActive(true);
        if (AnswerParent != null) AnswerParent.SetActive(true);
        if (startScreen != null) startScreen.SetActive(false);
        OnLoadingQuestion.Invoke();

        yield return null; // time for everything to activate before the Layout rebuild
        UnityEngine.UI.LayoutRebuilder.MarkLayoutForRebuild((RectTransform)AnswerParent.transform.parent);
    }


    /// <summary>
    /// From the end screen (-2) the increment gives -1, so NextQuestion goes back to the start
    /// screen. From the start screen it gives 0, which draws a new seed.
    /// </summary>
    public void NextQuestion()
    {
        currentQuestionIndex++;
        quizAttemptCounter = 0; // only relevant if nrOfTriesUntilSolutionIsShown > -1
        if (currentQuestionIndex >= this.questions.Count)
        {
            LoadQuestion(-2); // Load End Screen
        }
        else
        {
            this.LoadQuestion(currentQuestionIndex);
        }
    }

    private void QuizFinished()
    {
        // Setting -2 makes a later NextQuestion go to -1.
        currentQuestionIndex = -2;
        if (counter != null) counter.SetActive(false);
        if (AnswerParent != null) AnswerParent.SetActive(false);
        if (questionTMP != null) questionTMP.gameObject.SetActive(false);
        if (nextQuestionButton != null) nextQuestionButton.gameObject.SetActive(false);
        if (correctParticles != null) correctParticles.Stop();
        if (wrongParticles != null) wrongParticles.Stop();

        DisplayResult();
        if (endScreen != null) endScreen.SetActive(true);
        OnQuizFinished.Invoke();
    }

    public void DisplayResult()
    {
        // Example: 7 correct out of 9 is about 77.8, which picks the 70 message. With no
        // questions, 0/0 as a float is NaN, every comparison below is false, and the 0 message is
        // used.
        float percentage = ((float)this.correctAnswers / this.questions.Count) * 100;

        string message = GenerateEndScreenMessage(percentage) ?? string.Empty;
        // In the message, {0} is the number of correct answers and {1} is the number of questions.
        if (endScreenText != null) endScreenText.text = string.Format(message, this.correctAnswers, this.questions.Count);
    }

    private string GenerateEndScreenMessage(float percentage)
    {
        if (percentage >= 90) return finishedMessage_90;
        else if (percentage >= 70) return finishedMessage_70;
        else if (percentage >= 50) return finishedMessage_50;
        else if (percentage >= 30) return finishedMessage_30;
        return finishedMessage_0;
    }

    /// <summary>
    /// index is an answer's unshuffled index, looked up in reverse through buttonIndices, not a
    /// child position on screen.
    /// </summary>
    public bool CheckAnswer(int index)
    {
        if (index >= 0 && index < AnswerParent.transform.childCount)
        {
            var btn = buttonIndices.GetKey(index);
            if (btn != null) return CheckAnswer(btn);
        }
        return false;
    }

    public virtual bool CheckAnswer(Pritatec.VRUIButton button)
    {
        answerIndex = buttonIndices.GetValue(button);
        // When no question is loaded, the click is only recorded in answerIndex: there is no
        // scoring, feedback or disabling.
        if (currentQuestionIndex < 0) return true; // Only for Setup questions, no correct or incorrect answers
        bool correct = answerIndex == questions[currentQuestionIndex].correctAnswerIndex;

        // All buttons first get the neutral disabledColor. The wrong choice and the correct answer
        // are recoloured below, before every button is made non-interactable.
        foreach (Transform child in AnswerParent.transform)
        {
            child.gameObject.GetComponent<Pritatec.VRUIButton>().disabledColor = neutralAnswerColor;
        }

        if (correct)
        {
            Debug.Log("<color=green>Correct Answer</color>");
            // Counts each correct check, so answering a reloaded question correctly again adds to
            // the score again.
            correctAnswers++;
            OnCorrectAnswer.Invoke();

            if (correctParticles != null)
            {
                correctParticles.transform.position = button.transform.position;
                correctParticles.Play();
            }
            StartCoroutine(PlayAudioDelayedRoutine(correctAudioClip, 0.3f, correctAudioVolume));
        }
        else
        {
            Debug.Log("<color=red>Incorrect Answer</color>");
            // Only NextQuestion sets this back to zero, so wrong answers add up across reloads of
            // the same question.
            quizAttemptCounter++;
            button.disabledColor = wrongAnswerColor;
            OnWrongAnswer.Invoke();

            if (wrongParticles != null)
            {
                wrongParticles.transform.position = button.transform.position;
                wrongParticles.Play();
            }
            StartCoroutine(PlayAudioDelayedRoutine(incorrectAudioClip, 0.3f, incorrectAudioVolume));
        }
        // The correct button is marked after a right answer, or after a wrong one once the allowed
        // tries are used up.
        if (isLastAttempt() || correct)
        {
            // Without shuffling, child order matches the answer list, so the original index is
            // also the child position.
            int correctIndex = (randomizeAnswerOrder ? shuffledCorrectAnswerIndex : questions[currentQuestionIndex].correctAnswerIndex);
            AnswerParent.transform.GetChild(correctIndex).GetComponent<Pritatec.VRUIButton>().disabledColor = correctAnswerColor;
        }

        // Disable all buttons after an answer is selected
        for (int i = 0; i < AnswerParent.transform.childCount; i++)
        {
            AnswerParent.transform.GetChild(i).GetComponent<Pritatec.VRUIButton>().IsInteractable = false;
        }

        if (nextQuestionButton != null)
        {
            nextQuestionButton.gameObject.SetActive(true);
            nextQuestionButton.IsInteractable = true;
        }

        return correct;
    }

    /// <summary>
    /// Plays the sound after the delay (0.3 s at both call sites). Loading another question before
    /// then cancels it.
    /// </summary>
    IEnumerator PlayAudioDelayedRoutine(AudioClip clip, float delay, float volume)
    {
        yield return new WaitForSeconds(delay);
        audioSource.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// A negative setting means the solution is never revealed after a wrong answer.
    /// </summary>
    bool isLastAttempt()
    {
        if (nrOfTriesUntilSolutionIsShown < 0) return false;
        return quizAttemptCounter >= nrOfTriesUntilSolutionIsShown;
    }

    /// <summary>
    /// Keeps children 0 to answerCount-1 and destroys the rest. The list is gathered first, then
    /// destroyed.
    /// </summary>
    void DestroyExcessiveButtons(int answerCount)
    {
        List<GameObject> toDestroy = new List<GameObject>();
        for (int i = answerCount; i < AnswerParent.transform.childCount; i++)
        {
            toDestroy.Add(AnswerParent.transform.GetChild(i).gameObject);
        }

        foreach (GameObject obj in toDestroy)
        {
            Destroy(obj);
        }
    }

    void ResetButton(Pritatec.VRUIButton button)
    {
        button.disabledColor = neutralAnswerColor;
        button.IsInteractable = true;
        button.OnClick.RemoveAllListeners();
    }

    /// <summary>
    /// Random.Range with ints excludes the maximum, so the seed is 1 to 999.
    /// </summary>
    void RandomizeSeed()
    {
        if (randomizeAnswerOrder) randomSeed = UnityEngine.Random.Range(1, 1000);
    }

    /// <summary>
    /// Fisher–Yates shuffle done in place on the given list, which is also returned. A fresh
    /// generator with the same seed gives the same permutation for the same count.
    /// </summary>
    List<KeyValuePair<int, string>> Shuffle(List<KeyValuePair<int, string>> list, int seed)
    {
        System.Random rng = new System.Random(seed);
        int n = list.Count;
        while (n > 1)
        {
            n--;
            int k = rng.Next(n + 1);
            var value = list[k];
            list[k] = list[n];
            list[n] = value;
        }
        return list;
    }

    /// <summary>
    /// correctAnswerIndex refers to a position in answers as authored, before any shuffle.
    /// </summary>
    [System.Serializable]
    public class Question
    {
        public string questionText;
        public List<string> answers;
        public int correctAnswerIndex; // Index of the correct answer in the list

        public Question(string questionText, List<string> answers, int correctAnswerIndex)
        {
            this.questionText = questionText;
            this.answers = answers;
            this.correctAnswerIndex = correctAnswerIndex;
        }
    }

    /// <summary>
    /// One-to-one map kept in both directions. Set first removes any old pairing of the key or of
    /// the value, so both dictionaries stay exact inverses. For example, Set(a,1) then Set(b,1)
    /// leaves only b↔1. GetValue and GetKey use the dictionary indexer, so a missing entry throws
    /// KeyNotFoundException.
    /// </summary>
    private class BiDictionary<T1, T2>
    {
        Dictionary<T1, T2> forward = new Dictionary<T1, T2>();
        Dictionary<T2, T1> reverse = new Dictionary<T2, T1>();

        public void Set(T1 key, T2 value)
        {
            if (forward.ContainsKey(key))
            {
                T2 oldValue = forward[key];
                reverse.Remove(oldValue);
            }

            if (reverse.ContainsKey(value))
            {
                T1 oldKey = reverse[value];
                forward.Remove(oldKey);
            }

            forward[key] = value;
            reverse[value] = key;
        }

        public T2 GetValue(T1 key)
        {
            return forward[key];
        }

        public T1 GetKey(T2 value)
        {
            return reverse[value];
        }

        public void Clear()
        {
            forward.Clear();
            reverse.Clear();
        }
    }

}
