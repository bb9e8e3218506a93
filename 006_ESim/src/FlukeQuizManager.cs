using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Pritatec;
using ESim;

/// <summary>
/// This class and its references are very badly structured, mainly by usage of strings which can not be checked in compilation and mistakes can make this class crash.
/// </summary>
public class FlukeQuizManager : MonoBehaviour
{
    /// <summary>
    /// A value of 0 reveals the solution on the first answer. Negative values make isLastAttempt
    /// always false.
    /// </summary>
    [Tooltip("How many times a quiz can be answered wrong, until the solution to the quiz is shown. Set to -1 to never give a solution. Only workes when reloading the same question via LoadQuestion(). It is reset for each question!")]
    [SerializeField]
    int nrOfTriesUntilSolutionIsShown = 1;
    
    [System.Serializable]
    public class Question
    {
        public string questionText;
        public List<string> answers;
        public int correctAnswerIndex;

        public Question(string questionText, List<string> answers, int correctAnswerIndex)
        {
            this.questionText = questionText;
            this.answers = answers;
            this.correctAnswerIndex = correctAnswerIndex;
        }
    }

    #region Quiz
    [SerializeField]
    internal GameObject QuizCanvas;

    // Prefab for the available answers
    [SerializeField]
    private GameObject VRButtonPrefab;

    // TextMeshPro field that determines the numbering of
    // questions (current/total).
    [SerializeField]
    private GameObject counter;
    [SerializeField]
    private TextMeshProUGUI counterTMP;

    [SerializeField]
    internal TextMeshProUGUI questionTMP;

    // GameObject parent that contains all answers/buttons
    [SerializeField]
    private GameObject AnswerParent;

    // Shows results and a "Start Quiz" button at the end (optional).
    [SerializeField]
    private GameObject endScreen;
    [SerializeField]
    private TextMeshProUGUI endScreenText;
    [SerializeField]
    private GameObject startScreen;

    [SerializeField]
    private VRButton nextQuestionButton;

    [SerializeField]
    private ParticleSystem correctParticles;
    [SerializeField]
    private ParticleSystem wrongParticles;


    [SerializeField]
    private AudioSource audioSource;
    [SerializeField]
    private AudioClip correctAudioClip;
    [SerializeField]
    private float correctAudioVolume = 0.7f;
    [SerializeField]
    private AudioClip incorrectAudioClip;
    [SerializeField]
    private float incorrectAudioVolume = 1f;

    // Settings:
    [SerializeField]
    bool randomizeAnswerOrder;

    public List<Question> questions = new List<Question>();

    [SerializeField]
    private string title = "Welcome to the<b>Default-Test</b> Quiz!";
    [SerializeField]
    private string finishedMessage_90 = "Outstanding Performance!<br><br>You answered<br><b>{0} out of {1}</b><br>questions correctly!<br><br>You're a quiz master!";
    [SerializeField]
    private string finishedMessage_70 = "Great Job!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>You have a solid understanding.";
    [SerializeField]
    private string finishedMessage_50 = "Good Effort!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>There's room for improvement.";
    [SerializeField]
    private string finishedMessage_30 = "You're Getting There!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>Keep practicing!";
    [SerializeField]
    private string finishedMessage_0 = "Don't Give Up!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly.<br><br>Try again!";

    // Define the colors
    [SerializeField]
    private Color correctAnswerColor = Color.green;
    [SerializeField]
    private Color wrongAnswerColor = Color.red;
    [SerializeField]
    private Color neutralAnswerColor = Color.yellow;

    [SerializeField]
    private TextMeshProUGUI titleText;

    [SerializeField]
    private Color primaryColor;
    [SerializeField]
    private Color secondaryColor;
    [SerializeField]
    private Color highlightColor;
    [SerializeField]
    private Color textColor;

    // Events for correct answers and wrongly answered questions.
    public UnityEvent OnCorrectAnswer;
    public UnityEvent OnWrongAnswer;
    public UnityEvent OnLoadingQuestion;
    public UnityEvent OnQuizFinished;

    [HideInInspector]
    public int currentQuestionIndex = -1;
    [HideInInspector]
    public int randomSeed = 1;
    /// <summary>
    /// Original index in Question.answers of the last clicked answer, not its position on screen.
    /// It is -1 until an answer is clicked.
    /// </summary>
    [HideInInspector]
    public int answerIndex = -1; // 'answerIndex' returns the index as found in <Question>.answers 
    /// <summary>
    /// On-screen position of the correct answer after shuffling. It is used only when
    /// randomizeAnswerOrder is set.
    /// </summary>
    private int shuffledCorrectAnswerIndex;
    [HideInInspector]
    public int quizAttemptCounter = 0;
    private int correctAnswers = 0;

    #endregion

    #region Unity Inspector  
    void Start()
    {
        Setup();
    }

    private void Reset()
    {
        title = "Welcome to the<b>Default-Test</b> Quiz!";
        finishedMessage_90 = "Outstanding Performance!<br><br>You answered<br><b>{0} out of {1}</b><br>questions correctly!<br><br>You're a quiz master!";
        finishedMessage_70 = "Great Job!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>You have a solid understanding.";
        finishedMessage_50 = "Good Effort!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>There's room for improvement.";
        finishedMessage_30 = "You're Getting There!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly!<br><br>Keep practicing!";
        finishedMessage_0 = "Don't Give Up!<br><br>You answered</b><b>{0} out of {1}</b></b>questions correctly.<br><br>Try again!";
    }
    #endregion

    #region Methods

    public void Setup()
    {
        this.currentQuestionIndex = -1;
        this.correctAnswers = 0;

        // Passing 0 removes every answer button left from an earlier run.
        DestroyExcessiveButtons(0);
        RandomizeSeed();

        // Set UI Elements
        if (startScreen != null)
        {
            startScreen.SetActive(true);
        }
        if (counter != null)
        {
            counter.SetActive(false);
        }
        if (endScreen != null)
        {
            endScreen.SetActive(false);
        }
        if (questionTMP != null)
        {
            questionTMP.gameObject.SetActive(false);
        }
    }

    public void LoadQuestion(int questionIndex)
    {
        // A new seed is drawn only when starting at the first question, so reloading the same
        // question keeps its answer order.
        if (questionIndex == 0)
        {
            RandomizeSeed();
        }
        // Stops an unfinished load and any pending delayed feedback sound before starting over.
        StopAllCoroutines();
        StartCoroutine(LoadQuestionRoutine(questionIndex));
    }
    public void LoadQuestion(int questionIndex, bool randomize)
    {
        if (randomize)
        {
            if (questionIndex == 0)
            {
                RandomizeSeed();
            }
        }
        StopAllCoroutines();
        StartCoroutine(LoadQuestionRoutine(questionIndex));
    }

    /// <summary>
    /// Maps each button to the original index of the answer it shows, in both directions. Cleared
    /// on every load.
    /// </summary>
    BiDictionary<VRUIButton, int> buttonIndices = new BiDictionary<VRUIButton, int>();

    /// <summary>
    /// Loads a question, which contains the display of buttons, as well as the texts.
    /// </summary>
    /// <param name="questionIndex">The index of the question that should be loaded. Note, this should never be greater than length of questions list or below -1!</param>
    internal IEnumerator LoadQuestionRoutine(int questionIndex)
    {
        // Reset some equation variables. These are relevant for other classes, to easily access the currently choosen answer.
        buttonIndices.Clear();
        answerIndex = -1;
        currentQuestionIndex = questionIndex;

        // Set the question text in the respective UI element.
        if (questionTMP != null)
            questionTMP.text = questions[questionIndex].questionText;
        int answerCount = questions[questionIndex].answers.Count;
        // Surplus buttons are destroyed at the end of the frame and still count as children until
        // then. That is why the code yields before reusing children by index.
        DestroyExcessiveButtons(answerCount);

        // Prepare a list of indices and their corresponding answers
        var indexedAnswers = new List<KeyValuePair<int, string>>();
        for (int i = 0; i < answerCount; i++)
        {
            indexedAnswers.Add(new KeyValuePair<int, string>(i, questions[questionIndex].answers[i]));
        }

        // Randomize while keeping track of original indices
        if (randomizeAnswerOrder)
        {
            indexedAnswers = Shuffle(indexedAnswers, this.randomSeed);

            // Find the new position of the correct answer
            for (int i = 0; i < indexedAnswers.Count; i++)
            {
                if (indexedAnswers[i].Key == questions[questionIndex].correctAnswerIndex)
                {
                    shuffledCorrectAnswerIndex = i;
                    break;
                }
            }
        }

        // Wait for the first frame. Just in case the destroy event still happens, which could lead to the wrong button colors etc.)
        yield return null;

        // Assign answers to the shuffled buttons and store the indices
        for (int i = 0; i < answerCount; i++)
        {
            VRUIButton newAnswer;
            if (i < AnswerParent.transform.childCount)
            {
                newAnswer = AnswerParent.transform.GetChild(i).gameObject.GetComponent<VRUIButton>();
                // Reused buttons get a neutral colour, become interactable again and lose old
                // listeners, so one click cannot trigger CheckAnswer twice.
                this.ResetButton(newAnswer);
            }
            else
            {
                newAnswer = Instantiate(VRButtonPrefab, AnswerParent.transform).GetComponent<VRUIButton>();
            }

            newAnswer.GetComponentInChildren<TextMeshProUGUI>().text = indexedAnswers[i].Value;

            if (correctParticles != null)
            {
                correctParticles.Stop();
            }
            if (wrongParticles != null)
            {
                wrongParticles.Stop();
            }

            // The button needs to store the original index to compare against the correct answer index
            int originalIndex = indexedAnswers[i].Key;
            // newAnswer is declared inside the loop, so each lambda captures its own button.
            newAnswer.OnClick.AddListener(() => { this.CheckAnswer(newAnswer); });
            // Set keeps the mapping one-to-one. Reassigning a button or an index drops the older
            // pair.
            buttonIndices.Set(newAnswer, originalIndex);
        }

        // Ensure all UI elements for quiz are visible.
        if (QuizCanvas != null)
        {
            QuizCanvas.SetActive(true);
        }
        if (counterTMP != null)
        {
            // Shown 1-based; index 0 of 3 questions displays "1/3".
            counterTMP.text = string.Format("{0}/{1}", currentQuestionIndex + 1, questions.Count);
        }
        if (counter != null)
        {
            counter.SetActive(true);
        }
        if (questionTMP != null)
        {
            questionTMP.gameObject.SetActive(true);
        }
        if (AnswerParent != null)
        {
            AnswerParent.SetActive(true);
        }
        if (startScreen != null)
        {
            startScreen.SetActive(false);
        }
        this.OnLoadingQuestion.Invoke();

        // Update the UI. This at least makes the answer parent object visible. Soif the user wants to touch the screen, he can. Using 'WaitForSeconds' has some kind of downside/is delayed, such that the user will see a very short delay, until this parent item is set visible.
        yield return null;

        // Rebuild layout to ensure all elements are correctly positioned
        UnityEngine.UI.LayoutRebuilder.MarkLayoutForRebuild((RectTransform)AnswerParent.transform.parent);
    }
    

    /// <summary>
    /// Loads the next question. Clears the canvas if no more questions are loaded. Shows the result at the end.
    /// </summary>
    public void NextQuestion()
    {
        currentQuestionIndex++;
        quizAttemptCounter = 0;

        // Past the last question the index returns to -1 and the end screen is shown instead of
        // loading another question.
        if (currentQuestionIndex >= questions.Count)
        {
            currentQuestionIndex = -1;

            if (counter != null)
            {
                counter.SetActive(false);
            }
            if (AnswerParent != null)
            {
                AnswerParent.SetActive(false);
            }
            if (questionTMP != null)
            {
                questionTMP.gameObject.SetActive(false);
            }
            if (nextQuestionButton != null)
            {
                nextQuestionButton.gameObject.SetActive(false);
            }
            if (correctParticles != null)
            {
                correctParticles.Stop();
            }
            if (wrongParticles != null)
            {
                wrongParticles.Stop();
            }

            DisplayResult();

            if (endScreen != null)
            {
                endScreen.SetActive(true);
            }
            this.OnQuizFinished.Invoke();
        }
        else
        {
            LoadQuestion(currentQuestionIndex);
        }
    }

    /// <summary>
    /// Displays the result of the quiz. This is just a UI thing. Relevant informations are stored as variables in this class; e.g. 'correctAnswers' and 'questions.Count'.
    /// </summary>
    public void DisplayResult()
    {
        // Example: 7 of 10 correct gives 70, which selects finishedMessage_70. The message
        // receives {0}=7 and {1}=10.
        float percentage = ((float)correctAnswers / questions.Count) * 100;
        if (endScreenText != null)
        {
            endScreenText.text = string.Format(GenerateEndScreenMessage(percentage) ?? string.Empty, correctAnswers, questions.Count);
        }
    }

    /// <summary>
    /// Generates a message depending on the percentage correct.
    /// </summary>
    /// <param name="percentage">Percentage of the questions, that where answered right. Value between 0 and 100.</param>
    /// <returns>The message for the end screen.</returns>
    private string GenerateEndScreenMessage(float percentage)
    {

        // Thresholds are inclusive lower bounds checked from the top. Exactly 90 gives the top
        // message and 89.9 falls to the 70 tier.
        if (percentage >= 90)
        {
            return finishedMessage_90;
        }
        else if (percentage >= 70)
        {
            return finishedMessage_70;
        }
        else if (percentage >= 50)
        {
            return finishedMessage_50;
        }
        else if (percentage >= 30)
        {
            return finishedMessage_30;
        }
        else
        {
            return finishedMessage_0;
        }
    }

    /// <summary>
    /// Checker function. Checks if the answer at the given index is the correct one. Only works after clicking an answer in the UI.
    /// </summary>
    public bool CheckAnswer(int index)
    {
        // index is an original answer index, looked up through the reverse map. The childCount
        // check only bounds it by the number of buttons.
        if (index >= 0 && index < AnswerParent.transform.childCount)
        {
            VRUIButton button = buttonIndices.GetKey(index);
            if (button != null)
            {
                return CheckAnswer(button);
            }
        }
        return false;
    }

    /// <summary>
    /// Checker function. Checks if the clicked answer given via its button equals the correct answer. Has additional UI elements, including audio and particle feedback. 
    /// Note that this SETS UI ELEMENTS AND BUTTON INTERACTABILITY!
    /// </summary>
    /// <returns>True if CORRECT, false if incorrect</returns>
    public virtual bool CheckAnswer(VRUIButton button)
    {
        // Throws if the button was not registered by the current load, because GetValue indexes
        // the dictionary directly.
        answerIndex = buttonIndices.GetValue(button);
        bool isCorrect = answerIndex == questions[currentQuestionIndex].correctAnswerIndex;

        // Clean up all the coloring from last question
        foreach (Transform child in AnswerParent.transform)
        {
            // Buttons are disabled below, so disabledColor is the colour the learner sees. Every
            // answer is first reset to neutral.
            child.gameObject.GetComponent<VRUIButton>().disabledColor = neutralAnswerColor;
        }
        if (isCorrect)
        {
            Debug.Log("<color=green>Correct Answer</color>");
            this.OnCorrectAnswer.Invoke();
            correctAnswers++;

            // Move particle system over to correct answer button and run it
            if (correctParticles != null)
            {
                correctParticles.transform.position = button.transform.position;
                correctParticles.Play();
            }
            // Feedback sound starts 0.3 s later, after the particles begin.
            StartCoroutine(PlayAudioDelayedRoutine(correctAudioClip, 0.3f, correctAudioVolume));
        }
        else
        {
            Debug.Log("<color=red>Incorrect Answer</color>");
            quizAttemptCounter++;
            button.disabledColor = wrongAnswerColor;
            this.OnWrongAnswer.Invoke();

            // Move particle system over to incorrectly answered button and run it
            if (wrongParticles != null)
            {
                wrongParticles.transform.position = button.transform.position;
                wrongParticles.Play();
            }
            StartCoroutine(PlayAudioDelayedRoutine(incorrectAudioClip, 0.3f, incorrectAudioVolume));

        }
        // The single | evaluates both operands. It reveals the correct answer on success or once
        // the attempt limit is reached.
        if (isLastAttempt() | isCorrect) // If it's the last attempt highlight the correct result, even when its false in the last attempt!
        {
            // Mark the correct answer
            int correctAnswerIndex = randomizeAnswerOrder ?
                shuffledCorrectAnswerIndex :
                questions[currentQuestionIndex].correctAnswerIndex;

            // The correct answer is addressed by screen position, so the shuffled position is
            // needed when the order is randomised.
            AnswerParent.transform.GetChild(correctAnswerIndex).GetComponent<VRUIButton>().disabledColor = correctAnswerColor;
        }

        // Disable all the buttons after making the choice
        for (int i = 0; i < AnswerParent.transform.childCount; i++)
        {
            // One answer per load. The buttons stay disabled until the next LoadQuestionRoutine
            // resets them.
            AnswerParent.transform.GetChild(i).GetComponent<VRUIButton>().IsInteractable = false;
        }
        
        // If this a measurement answer, inform the measurement listener if a correct answer is selected.
        if (isCorrect)
        {
            // Only a correct answer pushes the measured value to the device display. For PHASE_ROT
            // the value is passed as an int.
            OnMeasurementQuizAnswered?.Invoke(measuredENodes, measuredMode, measuredValue);
            if (measuredMode == FlukeController.SampleMode.RLO)
            {
                screenController.SetRLOMeasureValue(measuredValue);
            }
            else if (measuredMode == FlukeController.SampleMode.RISO)
            {
                screenController.SetRISOMeasureValue(measuredValue);
            }
            else if (measuredMode == FlukeController.SampleMode.DELTA_T)
            {
                screenController.Set_Delta_T_MeasureValue(measuredValue);
            }
            else if (measuredMode == FlukeController.SampleMode.I_DELTA_N)
            {
                screenController.Set_I_Delta_N_MeasureValue(measuredValue);
            }
            else if (measuredMode == FlukeController.SampleMode.V)
            {
                screenController.SetUMeasureValue(measuredValue, 0f, 0);
            }
            else if (measuredMode == FlukeController.SampleMode.PHASE_ROT)
            {
                screenController.SetUMeasureValue(0f, 0f, (int)measuredValue);
            }
        }
        else
        {
            // A wrong measurement answer replaces the question text with a prompt to repeat the
            // measurement.
            this.questionTMP.text = "Falsch: Wiederholen Sie bitte die " + measuredMode.ToString() + " Messung.";
        }

        return isCorrect;
    }

    /// <summary>
    /// Coroutine that plays audio with a delay.
    /// </summary>
    private IEnumerator PlayAudioDelayedRoutine(AudioClip clip, float delay, float volume)
    {
        yield return new WaitForSeconds(delay);
        // audioSource must be assigned; a null clip is passed through to PlayOneShot unchecked
        // here.
        audioSource.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// Checks if the current quiz attempt is the last attempt, after the limit is reached.
    /// This is determined by the count of the quiz attemps times the attempts, allowed until the answer is revealed.
    /// </summary>
    private bool isLastAttempt()
    {
        if (nrOfTriesUntilSolutionIsShown < 0)
            return false;
        return quizAttemptCounter >= nrOfTriesUntilSolutionIsShown;
    }

    /// <summary>
    /// Destroys all excessive buttons on a new question, which are bigger, as the question. This cleans up remaining buttons, which will no longer be used.
    /// </summary>
    /// <param name="answerCount">Count of answers for the new question. Where to stop deleting allocated, unused buttons.</param>
    private void DestroyExcessiveButtons(int answerCount)
    {
        List<GameObject> childrenToDestroy = new List<GameObject>();

        // Iterate from answerCount to the end of the list
        for (int i = answerCount; i < AnswerParent.transform.childCount; i++)
        {
            childrenToDestroy.Add(AnswerParent.transform.GetChild(i).gameObject);
        }

        // Destroy the collected children
        foreach (GameObject child in childrenToDestroy)
        {
            Destroy(child);
        }
    }

    /// <summary>
    /// Resets a button, meaning grey-out button, even if wrongly chosen and remove listeners.
    /// </summary>
    /// <param name="button">The button to reset.</param>
    private void ResetButton(VRUIButton button)
    {
        button.disabledColor = neutralAnswerColor;
        button.IsInteractable = true;
        button.OnClick.RemoveAllListeners();
    }

    /// <summary>
    /// If the option: 'randomizeAnswerOrder' is acitvated, the random seed will be set to a new one with this.
    /// </summary>
    private void RandomizeSeed()
    {
        if (randomizeAnswerOrder)
        {
            randomSeed = Random.Range(1, 1000); // Give a random seed for the shuffle algorithm
        }
    }

    /// <summary>
    /// Shuffles a list.
    /// </summary>
    /// <param name="list">List to shuffle.</param>
    /// <param name="seed">Shuffling algorithm seed.</param>
    /// <returns>Shuffled list</returns>
    private List<KeyValuePair<int, string>> Shuffle(List<KeyValuePair<int, string>> list, int seed)
    {
        int n = list.Count;

        // Fisher-Yates shuffle algorithm
        System.Random random = new System.Random(seed);  // Seed with a specific seed for repeatability

        while (n > 1)
        {
            --n;
            int k = random.Next(n + 1);
            KeyValuePair<int, string> temp = list[k];
            list[k] = list[n];
            list[n] = temp;
        }

        return list;
    }

    // Custom class for bidirectional dictionary
    private class BiDictionary<T1, T2>
    {
        private Dictionary<T1, T2> forward = new Dictionary<T1, T2>();
        private Dictionary<T2, T1> reverse = new Dictionary<T2, T1>();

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
    #endregion
    #region Measuring integration.

    [SerializeField]
    private ProfitestScreenController screenController;
    [SerializeField]
    private FlukeController fluke;

    // The last measurement, which the current quiz is about.
    private FlukeController.SampleMode measuredMode;
    private float measuredValue;
    private List<ENode> measuredENodes;

    // Invoked when the measurement quiz was answered correctly.
    public System.Action<List<ENode>, FlukeController.SampleMode, float> OnMeasurementQuizAnswered;

    /// <summary>
    /// Subscribes to the fluke controllers OnMeasurement action/event.
    /// </summary>
    void OnEnable()
    {
        // fluke must be assigned in the Inspector. It is subscribed on enable and unsubscribed on
        // disable, so a disabled manager gets no measurement questions.
        fluke.OnMeasurement += StartMeasurementQuestion;   
    }

    /// <summary>
    /// Unsubscribes from the fluke controllers OnMeasurement action/event.
    /// </summary>
    void OnDisable()
    {
        fluke.OnMeasurement -= StartMeasurementQuestion;   
    }

    /// <summary>
    /// Generates a value outside of the acceptance. The accpetance is slightly exaggerated, to escape the fluctuations.
    /// </summary>
    /// <param name="value">The to be "escaped" value.</param>
    /// <param name="mode">The measuring mode of the value.</param>
    /// <returns>Value outside of the acceptance</returns>
    float randomValueOutsideOfAcceptance(float value, FlukeController.SampleMode mode)
    {
        float lowerBound;
        // For a zero value the scale becomes 1 so the random result is not forced to 0. Negative
        // values are scaled by their magnitude.
        if (value == 0)
        {
            lowerBound = 1;
        }
        else
        {
            lowerBound = Mathf.Abs(value);
        }
        // Wrong answer values for RLO will be giving a value in any case; resulting in wrong value
        if (mode == FlukeController.SampleMode.RLO)
        {
            // RLO, DELTA_T and I_DELTA_N return fixed ranges that ignore the measured value.
            return UnityEngine.Random.Range(1f,5f);
        }
        // Wrong value for DELTA_T will be giving a value in any case; resulting in wrong value
        if (mode == FlukeController.SampleMode.DELTA_T)
        {
            return UnityEngine.Random.Range(400f,1100f);
        }
        // Wrong value for I_DELTA_N will be giving a value in any case; resulting in wrong value
        if (mode == FlukeController.SampleMode.I_DELTA_N)
        {
            return UnityEngine.Random.Range(30f,2200f);
        }
        // Example: value -2 gives a result in the range 0 to 1000. The result can therefore also
        // fall near the measured value.
        return lowerBound * UnityEngine.Random.Range(0f,500f);
    }

    /// <summary>
    /// Initiates and prepares the question called when a measured value is read by the mobile device.
    /// </summary>
    /// <param name="eNodes">The overlapping eNodes with which the application was measured.</param>
    /// <param name="mode">The measured mode.</param>
    /// <param name="value">The measured value.</param>
    private void StartMeasurementQuestion(List<ENode> eNodes, FlukeController.SampleMode mode, float value)
    {   
        // Generate questions file.
        GenerateMeasurementQuestion(eNodes, mode, value);
        // Shoe the quiz canvas.
        this.QuizCanvas.SetActive(true);
        // Load the question.
        StartCoroutine(LoadQuestionRoutine(0));
        // Somewhere, the geometry Transfer patching, hidden my measurement screens. Therefore this gives a patch to my intended behaviour; just to show it, when measurement is executed.
        screenController.SetQuizTimeText();
    }

    /// <summary>
    /// Generates the quiz for the where the focus is set on measurements. 
    /// Automatically generates a multiple choice, based on the last measured sample and mode. 
    /// Besides the correct answer it adds a value outside of the acceptance, a fixed or random further wrong value and an invalid value as wrong answers.
    /// It also cross checks to same E_Nodes and sample mode and value. If any is different, it sets back the attempts counter. Thus, when you measure a new or different measurement, you can always attempt again.
    /// </summary>
    /// <param name="eNodes">The overlapping eNodes in which the application was measured at.</param>
    /// <param name="mode">The SamepleMode of the measurement.</param>
    /// <param name="value">The measured/sampled value.</param>
    private void GenerateMeasurementQuestion(List<ENode> eNodes, FlukeController.SampleMode mode, float value)
    {

        // Check for changes in the to-be-measured values; If there are changes reset attempt counter.
        // This means when a user retries, to not quit after one attempt.
        bool isSameENodeArray;
        // Two null lists count as equal. One null and one non-null list count as different.
        if (eNodes != null && this.measuredENodes != null)
        {
            isSameENodeArray = eNodes.SequenceEqual(this.measuredENodes);
        }
        else
        {
            isSameENodeArray = eNodes == this.measuredENodes;
        }
        // Any change in mode, value or nodes resets the attempt counter, so a new measurement
        // starts with fresh tries.
        if (!(mode == this.measuredMode &&
        Equals(value, this.measuredValue) &&
         isSameENodeArray) )
        {
            this.quizAttemptCounter = 0;
        }
        

        // Stored for CheckAnswer, which forwards these values to the display and the listener on a
        // correct answer.
        this.measuredMode = mode;
        this.measuredValue = value;
        this.measuredENodes = eNodes;

        // Question Text
        string qText = "Welchen Wert erwarten Sie für diese " + mode.ToString() + " Messung?";

        // Answers
        List<string> answers = new List<string>();
        int correctAnswerIndex = 0;
        if (mode == FlukeController.SampleMode.PHASE_ROT)
        {
            // Maps the value to an answer index: -1 gives "321", 0 gives "---", 1 gives "123", 2
            // gives "456".
            correctAnswerIndex = (int)value + 1;
            answers.Add("321");
            answers.Add("---");
            answers.Add("123");
            answers.Add("456");
        }
        else if (mode == FlukeController.SampleMode.V)
        {
            answers.Add("0 V");
            answers.Add("24 V");
            answers.Add("230 V");
            answers.Add("398.37 V");
            // Lower bounds are exclusive: exactly 230 selects "230 V", exactly 24 selects "24 V",
            // and 0 or less selects "0 V".
            if(value > 230)
            {
                correctAnswerIndex = 3;
            }
            else if (value > 24)
            {
                correctAnswerIndex = 2;
            }
            else if (value > 0)
            {
                correctAnswerIndex = 1;
            }
            else
            {
                correctAnswerIndex = 0; 
            }
        }
        // This option is primarily for RISO, RLO and I_DELTA_N and T.
        // Generate a random selection of answers. 
        // Any other measured value is wrong in any case.
        else
        {
            // The correct answer is always first. Only randomizeAnswerOrder moves it on screen.
            correctAnswerIndex = 0;
            // Correct answer
            answers.Add(screenController.formatMeasuredValue(value, mode));
            // Answer with plausible invalidity.
            answers.Add(screenController.formatMeasuredValue(randomValueOutsideOfAcceptance(value, mode), mode));
            // Defined wrong answer for insulation measurements.
            if (mode == FlukeController.SampleMode.RISO)
            {
                answers.Add("< 1MΩ");
            }
            // Random wrong answer of a random measuring mode.
            else
            {
                // The int overload of Random.Range excludes the maximum, so modes 0 to 6 are
                // drawn.
                FlukeController.SampleMode intendedMode = (FlukeController.SampleMode)UnityEngine.Random.Range(0, 7);
                answers.Add(screenController.formatMeasuredValue(randomValueOutsideOfAcceptance(value, intendedMode), intendedMode));
            }
            // Invalid value as wrong answer, unless the measured value itself is negative.
            if (value >= 0)
            {
                answers.Add(screenController.formatMeasuredValue(-1f, mode));
            }
            else
            {
                FlukeController.SampleMode otherMode = (FlukeController.SampleMode)UnityEngine.Random.Range(0, 7);
                answers.Add(screenController.formatMeasuredValue(randomValueOutsideOfAcceptance(value, otherMode), otherMode));
            }
        }

        // Generate the quiz
        FlukeQuizManager.Question quiz = new FlukeQuizManager.Question(qText, answers, correctAnswerIndex);
        // The list is replaced, not appended to, so LoadQuestionRoutine(0) always shows this
        // measurement question.
        this.questions = new List<Question>(); // clear the specific question list to be sure, only the measurement is used. (Question list is used to hold further questions in general)
        this.questions.Add(quiz);
    }
    #endregion
    
    #region Measuring integration.
    public void showQuiz(bool showQuiz)
    {
        QuizCanvas.SetActive(showQuiz);
    }
    #endregion
}
