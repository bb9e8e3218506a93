/*
 * Scene-wide singleton that records story events in order and turns them into achievement results.
 * Events arrive through LogEvent, and listeners are notified via OnNewEvent. Evaluate resets every
 * achievement, lets each rule judge the log, and maps each verdict through the rule's type onto
 * its achievement. Rules may call ReplayEvluationStatesTo during that pass. Reset clears the log
 * and states at startup and whenever the scene named "StartScene" loads.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;

namespace StoryEvaluationSystem
{
    public class StoryEventLogger : MonoBehaviour
    {
        int[] achievementMessageIDs;
        string[] achievementMessageMessages;

        public List<LogEntry> eventLog;

        public EvaluationRule[] rules;

        public StoryState[] statesToReset;

        public Achievement[] achievements;

        private static StoryEventLogger _instance;        

        public event Action OnNewEvent;

        public static StoryEventLogger instance => _instance;

        /// <summary>
        /// A second logger destroys its own GameObject, so the first one keeps the log.
        /// </summary>
        private void Awake()
        {
            if (_instance != null)
            {
                Destroy(gameObject);
            }
            else
            {
                _instance = this;
            }

            achievementMessageIDs = new int[achievements.Length];
            achievementMessageMessages = new string[achievements.Length];
        }

        /// <summary>
        /// Subscribes after the first Reset; later resets happen on each load of "StartScene".
        /// </summary>
        private void Start()
        {
            Reset();
            SceneManager.sceneLoaded += ResetAtStartScene;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= ResetAtStartScene;

            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Appends in call order, which the order-based rules depend on, then notifies listeners
        /// such as ShowEventLog.
        /// </summary>
        public void LogEvent(StoryEvent type)
        {
            Debug.Log("Logging event: " + type.name);

            LogEntry entry = new LogEntry();

            entry.eventType = type;
            entry.timestamp = Time.time;

            eventLog.Add(entry);

            OnNewEvent?.Invoke();
        }



        /// <summary>
        /// Clears the state and message of every achievement, so results from an earlier run do not
        /// carry over.
        /// </summary>
        public void Evaluate()
        {
            Debug.Log("========= NEW EVALUATION =========");

            foreach(Achievement achievement in achievements)
            {
                achievement.SetAchievementMessage = "";
                achievement.state = Achievement.AchievementState.UNDEFINED;
            }

            // Verdict table: MUST and SHOULD pass to GREEN when true, while MUST fails to RED and
            // SHOULD to YELLOW when false. MUSTNOT and SHOULDNOT are the reverse, so true gives
            // RED or YELLOW and false gives GREEN. Because each achievement only grows more
            // severe, rule order does not change the colour. It can change the message, though.
            foreach (EvaluationRule rule in rules)
            {
                bool? compliance = rule.CheckCompliance(eventLog);

                if (compliance == null)
                {
                    Debug.Log("Rule " + rule.name + " is not applicable.");
                    continue;
                }
                
                Debug.Log("Rule " + rule.name + " evaluates to: " + compliance);

                if(compliance == true)
                {

                    Debug.Log("-- Message: " + rule.messageWhenFailed);
                    
                    switch (rule.ruleType)
                    {
                        case EvaluationRule.RuleType.MUST:
                            rule.achievement.Greenlight(rule);
                            break;

                        case EvaluationRule.RuleType.SHOULD:
                            rule.achievement.Greenlight(rule);
                            break;

                        case EvaluationRule.RuleType.MUSTNOT:
                            rule.achievement.ToRed(rule);
                            break;
                        case EvaluationRule.RuleType.SHOULDNOT:
                            rule.achievement.LowerToYellow(rule);
                            break;

                        default: break;
                    }
                }
                else if(compliance == false)
                {
                    Debug.Log("-- Message: " + rule.messageWhenFailed);
                    switch (rule.ruleType)
                    {
                        case EvaluationRule.RuleType.MUST:
                            rule.achievement.ToRed(rule);
                            break;

                        case EvaluationRule.RuleType.SHOULD:
                            rule.achievement.LowerToYellow(rule);
                            break;                   

                        case EvaluationRule.RuleType.MUSTNOT:
                            rule.achievement.Greenlight(rule);
                            break;

                        case EvaluationRule.RuleType.SHOULDNOT:
                            rule.achievement.Greenlight(rule);
                            break;

                        default: break;
                    }
                }
         

            }

            // Fill undefined achievements
            string resutMSG = "========= ACHIEVEMENT RESULTS ===========";
            // Applies the UNDEFINED fallback and logs one line per achievement.
            foreach(Achievement achievement in achievements)
            {
                achievement.Evaluate();
                resutMSG += "\n" + achievement.name + ": " + achievement.StateAsString();
            }
            Debug.Log(resutMSG);
        }

        /// <summary>
        /// Restores the live Value of listed states and sets achievements to UNDEFINED. Their
        /// messages are kept, so displays can show old text until the next Evaluate.
        /// </summary>
        public void Reset()
        {
            eventLog = new List<LogEntry>();

            foreach (StoryState state in statesToReset)
            {
                state.Reset();
            }

            foreach(Achievement achievement in achievements)
            {
                achievement.state = Achievement.AchievementState.UNDEFINED;
            }

            // Lets listeners redraw, e.g. blanking the event log text.
            OnNewEvent?.Invoke();
        }

        /// <summary>
        /// Sets evaluationValue of the listed states to their startValue, then applies each earlier
        /// event's valueAfter in order. Entries are matched by reference, and if entry is not in
        /// the log, every event is applied. States missing from statesToReset keep whatever
        /// evaluationValue they had.
        /// </summary>
        public void ReplayEvluationStatesTo (LogEntry entry)
        {
            foreach (StoryState state in statesToReset)
            {
                state.ResetEvaluationValue();
            }

            foreach (LogEntry logEntry in eventLog)
            {                
                if(logEntry == entry)
                {
                    return;
                }

                if(logEntry.eventType.affectsState != null)
                {
                    logEntry.eventType.affectsState.evaluationValue = logEntry.eventType.valueAfter;
                }
            }
        }

        /// <summary>
        /// Matches the scene by name, so the reset also happens when that scene is reloaded.
        /// </summary>
        void ResetAtStartScene(Scene scene, LoadSceneMode sceneMode)
        {
            if (scene.name == "StartScene")
            {
                Reset();
            }
        }
    }
}
