using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;

namespace Melritec.Spaces.Lobby
{
    /// <summary>
    /// MonoBehaviour class to handle communication with the Lobby Microservice server
    /// </summary>
    public class ServerCommunication : MonoBehaviour
    {
        /// <summary>
        /// Base URL for the online lobby server microservice
        /// </summary>
        [Tooltip("Server URL with (with trailing /)")]
        public string ServerBaseURL = "https://lobbysrv.example/api/";

        /// <summary>
        /// Base URL for the local testing lobby server microservice
        /// </summary>
        public string TestBaseURL = "http://127.0.0.1:4567/";

        /// <summary>
        /// Use the Test URL for local server calls for debuggin if true
        /// </summary>
        public bool useTestURL = true;

        /// <summary>
        /// Listing all sessions on the server ('GET')
        /// </summary>
        public const string API_GET_SESSIONS = "sessions/";

        /// <summary>
        /// Listing sessions of an organization on the server ('GET')
        /// </summary>
        public const string API_GET_ORG_SESSIONS ="sessions/?org_id={0}";

        /// <summary>
        /// Requesting to join a session on the server ('POST')
        /// </summary>
        public const string API_POST_JOIN_SESSION = "sessions/join";

        /// <summary>
        /// Requesting to create a new session on the server ('POST')
        /// </summary>
        public const string API_POST_NEW_SESSION = "sessions/new";

        /// <summary>
        /// Keep a session alive on the server ('POST')
        /// </summary>
        public const string API_POST_KEEP_ALIVE = "sessions/keep_alive";

        /// <summary>
        /// Leaving a session on the server ('POST')
        /// </summary>
        public const string API_POST_LEAVE_SESSION = "sessions/leave";


        /// <summary>
        /// Unity Web Request for sending HTTP calls
        /// </summary>
        private UnityWebRequest webRequest;

        /// <summary>
        /// Private flag to account for a pending http call
        /// </summary>
        private bool _isDone;

        /// <summary>
        /// Sends a ServerCommunication Request and reads out the result as sessionList upon successful completion of the web request to the session
        /// </summary>
        /// <param name="callbackOnSuccess">Callback with a SessionList object when the http call successfully returns with a sessionList</param>
        /// <param name="callbackOnFail">Callback if the http call fails</param>
        /// <param name="org_id">The organization id. If -1, then all sessions from all organizations are returned</param>
        public void GetSessions(UnityAction<SessionList> callbackOnSuccess, UnityAction<string> callbackOnFail, int org_id = -1)
        {
            // -1 is the "all organizations" sentinel; any other value adds the org_id query
            // parameter.
            if (org_id != -1)
                this.SendRequest<SessionList>(this.BaseURL + string.Format(API_GET_ORG_SESSIONS, UnityWebRequest.EscapeURL(org_id.ToString())), callbackOnSuccess, callbackOnFail);
            else
                this.SendRequest<SessionList>(this.BaseURL + string.Format(API_GET_SESSIONS), callbackOnSuccess, callbackOnFail);
        }

        /// <summary>
        /// Sends a ServerCommunication Request and outputs to the console
        /// The response from ServerCommunication upon successful completion of the web request to the session
        /// </summary>
        public void PostNewSessionRequest(UnityAction<ClientInfo> callbackOnSuccess, UnityAction<string> callbackOnFail,string room_name, string title, int org_id = -1)
        {
            WWWForm form = new WWWForm();
            form.AddField("room_name", room_name);
            form.AddField("title", title);
            // Leaving org_id at -1 omits the field entirely rather than sending -1.
            if (org_id != -1)
            {
                form.AddField("org_id", org_id);
            }
            this.SendPostRequest<ClientInfo>(this.BaseURL + API_POST_NEW_SESSION, form, callbackOnSuccess, callbackOnFail);

        }

        /// <summary>
        /// Sends a ServerCommunication Request and outputs to the console. 
        /// The response from ServerCommunication upon successful completion of the web request to the session
        /// </summary>
        public void PostJoinSessionRequest(UnityAction<ClientInfo> callbackOnSuccess, UnityAction<string> callbackOnFail, string session_code)
        {
            WWWForm form = new WWWForm();
            form.AddField("session_code", session_code);
            this.SendPostRequest<ClientInfo>(this.BaseURL + API_POST_JOIN_SESSION, form, callbackOnSuccess, callbackOnFail);
        }

        /// <summary>
        /// Sends a ServerCommunication Request and outputs to the console. 
        /// The response from ServerCommunication upon successful completion of the web request to the session
        /// </summary>
        public void PostKeepAliveRequest(UnityAction<String> callbackOnSuccess, UnityAction<string> callbackOnFail, int client_id)
        {
            WWWForm form = new WWWForm();
            form.AddField("client_id", client_id);
            this.SendPostRequest<ApiMessage>(BaseURL + API_POST_KEEP_ALIVE, form, msg => callbackOnSuccess?.Invoke(msg.message), callbackOnFail);
        }

        /// <summary>
        /// Sends a ServerCommunication Post Request and outputs to the console. 
        /// The response from ServerCommunication upon successful completion of the web request to the session
        /// </summary>
        public void PostLeaveSessionRequest(UnityAction<String> callbackOnSuccess, UnityAction<string> callbackOnFail, int client_id)
        {
            WWWForm form = new WWWForm();
            form.AddField("client_id", client_id);
            this.SendPostRequest<ApiMessage>(BaseURL + API_POST_LEAVE_SESSION, form, msg => callbackOnSuccess?.Invoke(msg.message), callbackOnFail);
        }

        /// <summary>
        /// Returns the base URL pased on external url (default) or testing URl
        /// </summary>
        private string BaseURL
        {
            get
            {
                // useTestURL defaults to true, so calls go to the local test URL unless it is
                // cleared in the inspector.
                return !this.useTestURL ? this.ServerBaseURL : this.TestBaseURL;
            }
        }
        /// <summary>
        /// API object for representing common JSON message results retured from various API calls
        /// </summary>
        [Serializable]
        public class ApiMessage
        {
           /// <summary>
           /// JsonUtility matches JSON keys to field names exactly, so these field names must stay
           /// identical to the server's keys.
           /// </summary>
           public String message;
        }

        /// <summary>
        /// API object for representing session information sent as query result for a web request
        /// </summary>
        [Serializable]
        public class SessionData
        {
            public string session_code;
            public string room_name;
            public string title;
        }

        /// <summary>
        /// API object for representing a list of sessions sent as query result for a web request
        /// </summary>
        [Serializable]
        public class SessionList
        {
            /// <summary>
            /// JsonUtility cannot parse a top-level JSON array, so the list arrives wrapped in an
            /// object under "sessions".
            /// </summary>
            public SessionData[] sessions;
        }

        /// <summary>
        /// API object for representing client information sent as response for a new session or join session web request
        /// </summary>
        [Serializable]
        public class ClientInfo
        {
            public int client_id;
            public string room_name;
            public string session_code;
            public string title;
        }

        /// <summary>
        /// Check if a webc request is done and another request can be sent
        /// </summary>
        public bool isDone { 
            get
            {
                // This is true before the first request, because no webRequest exists yet.
                return this.webRequest == null || _isDone;
            }
            private set
            {
                _isDone = value;
            }
        }

        /// <summary>
        /// Sends a ServerCommunication Request.
        /// </summary>
        private void SendRequest<T>(string url, UnityAction<T> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            // Only one request may be in flight at a time. A second call throws instead of
            // queuing, so callers must check isDone first.
            if (!this.isDone)
            {
                throw new InvalidOperationException("You tried to send another request before the last one has finished.");
            }
            Debug.Log("Sending Get Request URL: " + url);
            StartCoroutine(RequestCoroutine(url, callbackOnSuccess, callbackOnFail));
        }

        /// <summary>
        /// Sends a ServerCommunication Post Request. 
        /// </summary>
        private void SendPostRequest<T>(string url, WWWForm form, UnityAction<T> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            if (!this.isDone)
            {
                throw new InvalidOperationException("You tried to send another request before the last one has finished.");
            }
            Debug.Log("Sending Post Request URL: " + url);
            StartCoroutine(PostRequestCoroutine<T>(url, form,callbackOnSuccess, callbackOnFail));
        }

        /// <summary>
        /// Unity Coroutine Function to send a GET request 
        /// </summary>
        private IEnumerator RequestCoroutine<T> (string url, UnityAction<T> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            // StartCoroutine runs this synchronously up to the first yield, so isDone is already
            // false when SendRequest returns.
            isDone = false;
            webRequest = UnityWebRequest.Get(url);
            yield return webRequest.SendWebRequest();
            // Network errors and HTTP error statuses both count as failures; the error string goes
            // to callbackOnFail.
            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError(webRequest.error);
                callbackOnFail?.Invoke(webRequest.error);
            }
            else
            {
                Debug.Log(webRequest.downloadHandler.text);
                ParseResponse<T>(webRequest.downloadHandler.text, callbackOnSuccess, callbackOnFail);
            }
            isDone = true;
        }

        /// <summary>
        /// Unity Coroutine Function to send a POST request 
        /// </summary>
        private IEnumerator PostRequestCoroutine<T>(string url, WWWForm formdata, UnityAction<T> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            isDone = false;
            webRequest = UnityWebRequest.Post(url,formdata);
            yield return webRequest.SendWebRequest();
            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError(webRequest.error);
                callbackOnFail?.Invoke(webRequest.error);
            }
            else
            {
                Debug.Log(webRequest.downloadHandler.text);

                ParseResponse<T>(webRequest.downloadHandler.text, callbackOnSuccess,callbackOnFail);
            }
            isDone = true;
        }

        /// <summary>
        /// Parses a webserver response into an object of type T from its json input string
        /// </summary>
        private void ParseResponse<T>(string data, UnityAction<T> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            try
            {
                // Only an ArgumentException is turned into a failure callback. Any other
                // exception, including one thrown by callbackOnSuccess, propagates out of the
                // coroutine.
                var response = JsonUtility.FromJson<T>(data);
                callbackOnSuccess?.Invoke(response);
            }
            catch (ArgumentException parseException)
            {
                Debug.LogException(parseException);
                callbackOnFail?.Invoke(parseException.Message);
            }
        }
    }
}
