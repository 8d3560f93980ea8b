/*
 * Sends JSON requests over HTTP and provides small string, hashing and email helpers. SendRequest
 * is the coroutine that does the work: it serializes the body, sends the request, parses the reply
 * into T and reports through an Action<Error, T> callback. SendAsyncRequest runs that coroutine on
 * a MonoHost that is created on first use and then shared, and SendRequestAsync turns the callback
 * into a Task. GetUTF8Bytes and HashSHA256 are also used outside this class, for request bodies
 * and the device id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GCS.Common;
using BRT;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace GCS.Common
{
    public static class Utils
    {
        /// <summary>
        /// Null until the first SendAsyncRequest call, which creates it; every later call reuses
        /// it.
        /// </summary>
        private static MonoHost sharedMonoHost;
        private static Regex emailRe = new Regex(@"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$");

        public static void SendAsyncRequest<T>(string method, string url, object data, Action<Error, T> onResult)
        {
            // Init runs only when the host is created, not on later calls.
            if (sharedMonoHost == null)
            {
                sharedMonoHost = MonoHost.GetNew("GCS.SharedMonoHost");
                sharedMonoHost.Init();
            }

            sharedMonoHost.StartCoroutine(SendRequest(method, url, data, onResult));
        }
        public static Task<Tuple<Error, T>> SendRequestAsync<T>(string method, string url, object data)
        {
            var tcs = new TaskCompletionSource<Tuple<Error, T>>();
            // The task completes when SendRequest calls the callback, so awaiting it resumes after
            // the coroutine ends. The only time limit is the request's own timeout.
            SendAsyncRequest<T>(method, url, data, (e, r) => tcs.SetResult(new Tuple<Error, T>(e, r)));
            return tcs.Task;
        }
        public static IEnumerator SendRequest<T>(string method, string url, object data, Action<Error, T> onResult)
        {
            // The request is disposed when the callback has returned, so the callback must not
            // keep a reference to it.
            using (UnityWebRequest request = new UnityWebRequest(url, method))
            {
                // Null data sends no body at all, not the JSON text null.
                if (data != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(JsonConvert.SerializeObject(data).GetUTF8Bytes());
                    request.uploadHandler.contentType = "application/json";
                }

                // The concatenation sends an empty string when the current language is null.
                request.SetRequestHeader("lang", Localize.CurrentLanguage + string.Empty);
                request.downloadHandler = new DownloadHandlerBuffer();
                // UnityWebRequest counts this timeout in seconds.
                request.timeout = 30;

                Debug.Log("Sending Web request: " + method + " " + url);

                yield return request.SendWebRequest();

                // Any status other than exactly 200 takes the error path, including other 2xx
                // codes.
                if (request.responseCode != 200)
                {
                    // These defaults stay in place if the body is not JSON. Otherwise
                    // PopulateObject overwrites them with any matching fields from the server's
                    // error body.
                    Error error = new Error();
                    error.detail = "unknown-error";
                    error.message = Localize.Get("Unknown Error");

                    try
                    {
                        Debug.LogWarning(request.downloadHandler.text);
                        JsonConvert.PopulateObject(request.downloadHandler.text, error);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning(ex + string.Empty);
                    }

                    // The code is set after PopulateObject, so a code field in the body cannot
                    // replace the HTTP status.
                    error.code = (int)request.responseCode;
                    onResult(error, default(T));
                }
                else
                {
                    try
                    {
                        Debug.Log("Web response received: " + method + " " + url);

                        // A reply that does not parse as T throws here and goes to the outer
                        // catch, which reports invalid-response.
                        T result = JsonConvert.DeserializeObject<T>(request.downloadHandler.text);

                        // If the callback throws, it is called again with a callback-exception
                        // error. If that second call also throws, the outer catch calls it a third
                        // time with invalid-response.
                        try
                        {
                            onResult(null, result);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError(ex + string.Empty);
                            onResult(new Error() {
                                code = -1,
                                detail = "callback-exception",
                                message = Localize.Get("Unexpected Error")
                            }, default(T));
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning(ex + string.Empty);
                        onResult(new Error() {
                            code = -1,
                            detail = "invalid-response",
                            message = Localize.Get("Invalid Response")
                        }, default(T));                    
                    }
                }
            }           
        }

        public static bool IsEmailValid(string email)
        {
            // A null argument makes Regex.IsMatch throw ArgumentNullException rather than return
            // false.
            return emailRe.IsMatch(email);
        }
        public static byte[] GetUTF8Bytes(this string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }
        public static string GetUTF8String(this byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }
        public static string HashSHA256(this string str)
        {
            // Hashes the UTF-8 bytes with SHA-256 and returns the 32-byte digest as 44 Base64
            // characters.
            return Convert.ToBase64String(SHA256.Create().ComputeHash(str.GetUTF8Bytes()));
        }
        public static string ToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
