/*
 * Gates startup on a fixed expiry date. Start compares the local clock with a configured kill
 * date, then either shows an expiry message or loads the next scene by build index. The editor
 * stores the kill date as a string in a fixed day-first format. That string is turned back into a
 * DateTime after each deserialization.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

public class KillSwitch : MonoBehaviour {

    [Tooltip("Next scene to load when kill date has not been reached.")]
    public int nextSceneIndex = 1;
    [Tooltip("You should tell the poor user what's going on when the killdate is reached.")]
    public GameObject messageWhenExpired;
    [Tooltip("dd.MM.yyyy HH:mm:ss")]
    public UDateTime killDate;


    public void Awake() {
        // The message is hidden in Awake so that it appears only if Start finds the date has
        // passed.
        messageWhenExpired.SetActive(false);
    }


    void Start () {
        Debug.Log("KillSwitch, current DateTime: " + DateTime.Now.ToString() + ", check time: " + killDate.dateTime.ToString());
        if (System.DateTime.Now > killDate.dateTime) {
            Debug.LogWarning("KillSwitch datetime reached -- Activating KillSwitch!");
            messageWhenExpired.SetActive(true);
        } else {
            Debug.LogWarning("Whithin usage period, loading next scene.");
            SceneManager.LoadScene(nextSceneIndex);
        }
	}
	
    // UnityEditor does NOT recognize DateTime as a value type
    // Therefore, we have to implement a serializable wrapper class
    // https://stackoverflow.com/questions/43154830/is-it-possible-to-serialize-datetime
    [Serializable]
    public class UDateTime : ISerializationCallbackReceiver {

        public override string ToString() {
            return dateTime.ToString();
        }

        public static implicit operator DateTime(UDateTime udt) {
            return udt.dateTime;
        }

        public static implicit operator UDateTime(DateTime dt) {
            UDateTime udt = new UDateTime();
            udt.dateTime = dt;
            return udt;
        }

        public DateTime dateTime;

        [SerializeField]
        private string _dateTime;

        public void OnAfterDeserialize() {
            // If parsing fails, TryParseExact leaves dateTime at DateTime.MinValue, so Start
            // treats the kill date as reached.
            DateTime.TryParseExact(_dateTime, "dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
        }

        public void OnBeforeSerialize() {
            // The value is written back in the same format, so a round trip keeps whole seconds
            // and drops anything finer.
            _dateTime = dateTime.ToString("dd.MM.yyyy HH:mm:ss");
        }
    }
}
