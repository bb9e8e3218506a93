/*
 * A MonoBehaviour base class that sends HTTP GET, POST, PUT and DELETE calls through
 * UnityWebRequest and turns the JSON replies into typed callbacks. Each Send method builds a
 * PlatformRequest and copies in the url, the current authorization token and any form. It then
 * either starts that request's coroutine on this component and returns the request as a pollable
 * handle, or yields the coroutine inside the caller's own coroutine. HandleWebrequest adds the
 * auth header, waits for the response and sends it to the success or fail callback. It then sets
 * isDone, waits one more frame and disposes the UnityWebRequest.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;
using Newtonsoft.Json;

namespace Melritec.Spaces.Platform
{
    public class ServerCommunicationCore : MonoBehaviour
    {
        // Store authorization token, inherited by subclasses
        protected string authorization_token;

        protected PlatformRequest SendRequest<T>(string url, UnityAction<T> callbackOnSuccess = null, UnityAction<string> callbackOnFail = null)
        {
            Debug.Log("Sending Get Request URL: " + url);

            var request = new PlatformRequest();
            request.url = url;
            request.authorization_token = authorization_token;
            // The coroutine runs on this component, so it stops if the component is destroyed or
            // its GameObject is deactivated. Callers can poll the returned handle for isDone,
            // progress and success instead of using callbacks.
            StartCoroutine(request.GetRequestCoroutine<T>(callbackOnSuccess, callbackOnFail));
            return request;
        }

        protected IEnumerator SendCoroutineRequest<T>(string url, UnityAction<T> callbackOnSuccess = null, UnityAction<string> callbackOnFail = null)
        {
            Debug.Log("Sending Get Request URL: " + url);

            var request = new PlatformRequest();
            request.url = url;
            request.authorization_token = authorization_token;
            // The nested iterator is yielded, so the calling coroutine resumes only after the
            // response is handled, the extra frame has passed and the request is disposed. Unlike
            // the other senders, no handle is returned.
            yield return request.GetRequestCoroutine<T>(callbackOnSuccess, callbackOnFail);
        }

        protected PlatformRequest SendPostRequest<T>(string url, WWWForm form = null, UnityAction<T> callbackOnSuccess = null, UnityAction<string> callbackOnFail = null)
        {
            Debug.Log("Sending POST Request to URL: " + url);

            var request = new PlatformRequest();
            request.url = url;
            request.authorization_token = authorization_token;
            request.form = form;
            StartCoroutine(request.PostRequestCoroutine<T>(callbackOnSuccess, callbackOnFail));
            return request;
        }

        protected PlatformRequest SendPutRequest<T>(string url, WWWForm form = null, UnityAction<T> callbackOnSuccess = null, UnityAction<string> callbackOnFail = null)
        {
            Debug.Log("Sending PUT Request to URL: " + url);

            var request = new PlatformRequest();
            request.url = url;
            request.authorization_token = authorization_token;
            request.form = form;
            StartCoroutine(request.PutRequestCoroutine<T>(callbackOnSuccess, callbackOnFail));
            return request;
        }

        protected PlatformRequest SendDeleteRequest<T>(string url, WWWForm form = null, UnityAction<T> callbackOnSuccess = null, UnityAction<string> callbackOnFail = null)
        {
            Debug.Log("Sending DELETE Request to URL: " + url);

            var request = new PlatformRequest();
            request.url = url;
            request.authorization_token = authorization_token;
            request.form = form;
            StartCoroutine(request.DeleteRequestCoroutine<T>(callbackOnSuccess, callbackOnFail));
            return request;
        }

        public class PlatformRequest
        {
            /// <summary>
            /// Stays null until one of the *RequestCoroutine methods runs. The status properties
            /// below use that null state to mean "not started".
            /// </summary>
            public UnityWebRequest webRequest { get; private set; } = null;
            public string url;
            public WWWForm form;
            public string authorization_token;

            public bool success
            {
                get
                {
                    return null != webRequest && webRequest.result == UnityWebRequest.Result.Success;
                }
            }

            public UnityWebRequest.Result result
            {
                get
                {
                    return null != webRequest ? webRequest.result : UnityWebRequest.Result.InProgress;
                }
            }

            public bool isDone
            {
                get
                {
                    // Before any UnityWebRequest exists this reports true. While one exists, it
                    // mirrors _isDone, which HandleWebrequest sets to false on its first step and
                    // to true once the callbacks have run.
                    return webRequest == null || _isDone;
                }
                set
                {
                    _isDone = value;
                }
            }

            public float uploadProgress
            {
                get
                {
                    return null != webRequest ? webRequest.uploadProgress : 0.0f;
                }
            }

            public float downloadProgress
            {
                get
                {
                    return null != webRequest ? webRequest.downloadProgress : 0.0f;
                }
            }

            private bool _isDone = false;

            public IEnumerator GetRequestCoroutine<T>(UnityAction<T> callbackOnSuccess = null, UnityAction<string> callbackOnFail = null)
            {
                // This method is not an iterator, so the UnityWebRequest is created as soon as it
                // is called. The body of HandleWebrequest runs only when the coroutine is first
                // stepped.
                webRequest = UnityWebRequest.Get(url);
                return HandleWebrequest(webRequest, callbackOnSuccess, callbackOnFail);
            }

            public IEnumerator PostRequestCoroutine<T>(UnityAction<T> callbackOnSuccess = null, UnityAction<string> callbackOnFail = null)
            {
                webRequest = UnityWebRequest.Post(url, form);
                return HandleWebrequest(webRequest, callbackOnSuccess, callbackOnFail);
            }

            public IEnumerator PutRequestCoroutine<T>(UnityAction<T> callbackOnSuccess = null, UnityAction<string> callbackOnFail = null)
            {
                // The request is built with Post so the form is encoded as a POST body, and its
                // method is then switched to PUT.
                webRequest = UnityWebRequest.Post(url, form);
                webRequest.method = "PUT";
                return HandleWebrequest(webRequest, callbackOnSuccess, callbackOnFail);
            }

            public IEnumerator DeleteRequestCoroutine<T>(UnityAction<T> callbackOnSuccess = null, UnityAction<string> callbackOnFail = null)
            {
                // Only the url is used here; the form is not attached. A UnityWebRequest.Delete
                // request has no download handler, so a successful call takes the "without body"
                // branch and passes default(T).
                webRequest = UnityWebRequest.Delete(url);
                return HandleWebrequest(webRequest, callbackOnSuccess, callbackOnFail);
            }

            private IEnumerator HandleWebrequest<T>(UnityWebRequest webRequest, UnityAction<T> callbackOnSuccess, UnityAction<string> callbackOnFail)
            {
                isDone = false;

                if(authorization_token != null)
                {
                    // The header value has the form "Token " followed by the token, for example
                    // "Token abc".
                    webRequest.SetRequestHeader("Authorization", "Token " + authorization_token);
                }

                yield return webRequest.SendWebRequest();

                try
                {
                    if (UnityWebRequest.Result.Success == webRequest.result)
                    {
                        if (null == webRequest.downloadHandler)
                        {
                            Debug.Log("Result: SUCCESS (without body)");
                            if (null != callbackOnSuccess)
                            {
                                // default(T) is null for reference types and zero or false for
                                // value types. The success callback therefore gets no parsed data
                                // on this path.
                                callbackOnSuccess(default);
                            }
                        }
                        else if (null != callbackOnSuccess)
                        {
                            Debug.Log(webRequest.downloadHandler.text);
                            ParseResponse(webRequest.downloadHandler.text, callbackOnSuccess, callbackOnFail);
                        }
                        else
                        {
                            Debug.Log("Request done, result handled elsewhere.");
                        }
                    }
                    else
                    {
                        // A 404 is logged as a warning and any other failure as an error. In both
                        // cases the fail callback receives the same webRequest.error text.
                        if(webRequest.responseCode == 404)
                        {
                            Debug.LogWarning(webRequest.error + "\nRequest URL was: " + webRequest.url);
                        }
                        else
                        {
                            Debug.LogError(webRequest.error + "\nRequest URL was: " + webRequest.url);
                        }
                        if (null != webRequest.downloadHandler)
                        {
                            Debug.Log(webRequest.downloadHandler.text);
                        }
                        if (null != callbackOnFail)
                        {
                            callbackOnFail(webRequest.error);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Exceptions thrown by either callback, or by parsing outside the two types
                    // ParseResponse catches, are only logged here. They do not reach
                    // callbackOnFail.
                    Debug.LogException(ex);
                }
                finally
                {
                    // Set in finally so pollers see completion even when a callback throws.
                    isDone = true;
                }
                // The request stays alive for one frame after isDone turns true, so code polling
                // the handle can still read the response before Dispose.
                yield return null;
                if (webRequest != null) webRequest.Dispose();
            }

            private void ParseResponse<T>(string data, UnityAction<T> callbackOnSuccess, UnityAction<string> callbackOnFail)
            {
                try
                {
                    // Deserialize JSON data directly to the specified type
                    var response = JsonConvert.DeserializeObject<T>(data);

                    // For a value type T this check is always true. For a reference type, a JSON
                    // body of "null" ends up on the failure branch.
                    if (response != null)
                    {
                        callbackOnSuccess?.Invoke(response);
                    }
                    else
                    {
                        Debug.LogError("Failed to parse response data.");
                        callbackOnFail?.Invoke("Failed to parse response data.");
                    }
                }
                catch (System.Exception ex) when (ex is System.ArgumentException || ex is JsonException)
                {
                    Debug.LogException(ex);
                    callbackOnFail?.Invoke(ex.Message);
                }
            }

            /// <summary>
            /// Returns null before a request is built or when the request has no download handler,
            /// as with DELETE.
            /// </summary>
            public string GetResponseText()
            {
                if (null != webRequest && null != webRequest.downloadHandler)
                    return webRequest.downloadHandler.text;
                return null;
            }
        }
    }
}
