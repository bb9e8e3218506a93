/*
 * Holds one tracking record that can be edited in the Inspector, with a setter and a getter for
 * each field, and broadcasts records through a static event. Each SubmitTracking overload logs the
 * record and raises the event. The parameterless overload sends the stored record, while the other
 * two take or build a record without changing the stored one. Records are sent as they are,
 * whichever fields are filled.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    public class TalritroTrackingHelper : MonoBehaviour
    {
        /// <summary>
        /// A struct, so each submit passes a copy, and changing trackingData afterwards does not
        /// alter what subscribers received.
        /// </summary>
        [System.Serializable]
        public struct TrackingData
        {
            [Tooltip("Required")]
            public string room;

            [Tooltip("Required")]
            public TrackingAction action;

            [Tooltip("Required when action is FINISH_QUIZ or FINISH_MATCHING")]
            public string task;

            [Tooltip("Required when action is FINISH_QUIZ or FINISH_MATCHING")]
            public int points;
            [Tooltip("Required when action is FINISH_QUIZ or FINISH_MATCHING")]
            public int max_points;
            [Tooltip("Required when action is FINISH_QUIZ or FINISH_MATCHING")]
            public int trys;
            public override string ToString()
            {
                return string.Format("room: {0}, action: {1}, task: {2}, points: {3}, max_points: {4}, trys: {5}", room, action, task, points, max_points, trys);
            }
        }

        public enum TrackingAction
        {
            ENTER_ROOM,
            LEAVE_ROOM,
            LEAVE_STATION,
            FINISH_QUIZ,
            FINISH_MATCHING
        }

        /// <summary>
        /// A field rather than a property, so the setters below change its members in place.
        /// </summary>
        public TrackingData trackingData;

        /// <summary>
        /// Static, so a subscriber receives submissions from every helper instance, and with no
        /// subscribers a submit only logs.
        /// </summary>
        public static event System.Action<TrackingData> OnSubmitTracking;

        public void SetRoom(string value)
        {
            trackingData.room = value;
        }
        public string GetRoom()
        {
            return trackingData.room;
        }       
        public void SetAction(TrackingAction value)
        {
            trackingData.action = value;
        }
        public string GetAction()
        {
            // Returns the enum member's name rather than its number, e.g. FINISH_QUIZ becomes
            // "FINISH_QUIZ".
            return trackingData.action.ToString();
        }
        public void SetTask(string value)
        {
            trackingData.task = value;
        }
        public string GetTask()
        {
            return trackingData.task;
        }
        public void SetPoints(int value)
        {
            trackingData.points = value;
        }
        public int GetPoints()
        {
            return trackingData.points;
        }
        public void SetMaxPoints(int value)
        {
            trackingData.max_points = value;
        }
        public int GetMaxPoints()
        {
            return trackingData.max_points;
        }
        public void SetTrys(int value)
        {
            trackingData.trys = value;
        }        
        public int GetTrys()
        {
            return trackingData.trys;
        }

        /// <summary>
        /// ContextMenu lets this be run from the component's menu in the Inspector.
        /// </summary>
        [ContextMenu("Submit Tracking Data")]
        public void SubmitTracking()
        {
            Debug.Log("Submitting Tracking Data: " + trackingData.ToString());
            OnSubmitTracking?.Invoke(trackingData);
        }
        public void SubmitTracking(TrackingData _trackingData)
        {
            Debug.Log("Submitting Tracking Data: " + _trackingData.ToString());
            OnSubmitTracking?.Invoke(_trackingData);
        }
        public void SubmitTracking(string _room, TrackingAction _action, string _task, int _points, int _max_points, int _trys)
        {
            TrackingData _trackingData = new TrackingData() { room = _room, action = _action, task = _task, points = _points, max_points = _max_points, trys = _trys };
            Debug.Log("Submitting Tracking Data: " + _trackingData.ToString());
            OnSubmitTracking?.Invoke(_trackingData);
        }
    }

}
