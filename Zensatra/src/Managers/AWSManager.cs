/*
 * Queues object downloads and uploads by path, each first asking a configured server endpoint for
 * a signed URL and then sending a GET or PUT to that URL with UnityWebRequest. Public
 * RetrieveObject and StoreObject add work to FIFO queues, and the Update helpers start coroutines
 * while the active counters stay under the static limits. Each internal coroutine raises its
 * counter on entry and lowers it once through its Completed helper, which refills the queue before
 * running the caller's callback. The static upload and signing coroutines can also be yielded on
 * their own.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using MimeTypes;
using UnityEngine;
using UnityEngine.Networking;

namespace Zensatra.Managers
{
    [InstantiateOnStart]
    public class AWSManager : ZensatraManager<AWSManager>
    {
        /// <summary>
        /// Passed as the request object to the signing call; the same shape serves both directions,
        /// chosen by urlType.
        /// </summary>
        private struct SignedUrlRequest
        {
            public string sessionStatePath;
            public string fileType;
            public string urlType; //putObject or getObject
        }

        /// <summary>
        /// Counts started retrieval coroutines, including ones still waiting for their signed URL,
        /// and is what the retrieval limit is checked against.
        /// </summary>
        public int ActiveRetrievalCount { get; private set; } = 0;

        public int ActiveStoreCount { get; private set; } = 0;

        /// <summary>
        /// Holds requests not yet started, in arrival order; running requests are no longer in it.
        /// </summary>
        private ConcurrentQueue<RetrievalBufferElement> retrievalBuffer = new ConcurrentQueue<RetrievalBufferElement>();
        private ConcurrentQueue<StoreBufferElement> storeBuffer = new ConcurrentQueue<StoreBufferElement>();

        /// <summary>
        /// Reports only waiting requests; add ActiveRetrievalCount for the total outstanding.
        /// </summary>
        public int RetrievalQueueCount
        {
            get
            {
                return this.retrievalBuffer.Count;
            }
        }

        public int StoreQueueCount
        {
            get
            {
                return this.storeBuffer.Count;
            }
        }

        /// <summary>
        /// The active count is raised at start and lowered exactly once through
        /// RetrievedObjectCompleted on every exit path.
        /// </summary>
        private IEnumerator RetrieveObjectInternal(string path, System.Action<byte[]> successCallback, System.Action<string> failedCallback)
        {
            // This runs before the first yield, so by the time StartCoroutine returns in
            // UpdateRetrievedObjectBuffer the count is already raised and the refill loop can stop
            // at the limit.
            this.ActiveRetrievalCount++;
            // Stays empty unless signing succeeds, since GenerateSignedUrl only reports success
            // with a non-empty fileUrl.
            string url = "";
            yield return StartCoroutine(GenerateSignedUrl(
                new SignedUrlRequest
                {
                    sessionStatePath = path,
                    fileType = MimeTypeMap.GetMimeType(Path.GetExtension(path)),
                    urlType = "getObject"
                },
                (string signedUrl) =>
                {
                    url = signedUrl;
                },
                (string getObjectError) =>
                {
                    RetrievedObjectCompleted(() =>
                    {
                        failedCallback?.Invoke(getObjectError);
                    });
                }));

            // An empty URL means signing failed and its callback has already released the slot and
            // reported the error.
            if (string.IsNullOrEmpty(url))
            {
                yield break;
            }

            string error = null;
            byte[] data = null;
            UnityWebRequest request = UnityWebRequest.Get(url);

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                error = System.String.Format("Retrieving object failed. HTTP status: {0}", request.responseCode);
            }
            else
            {
                // The body may still be null, which the check below treats as a failure.
                data = request.downloadHandler.data;
            }

            // A successful request with no body counts as a failure.
            if (error != null || data == null)
            {
                RetrievedObjectCompleted(() =>
                {
                    // When the request succeeded but had no body, error is null, so the message
                    // ends with "error: " and nothing after it.
                    failedCallback?.Invoke("AWSManager::RetrieveObjectInternal: Failed to download " + url + ", error: " + error);
                });
            }
            else
            {
                RetrievedObjectCompleted(() =>
                {
                    successCallback?.Invoke(data);
                });
            }
        }

        /// <summary>
        /// The slot is freed and the queue refilled before the caller is notified, so a callback
        /// queuing more work sees the updated count.
        /// </summary>
        void RetrievedObjectCompleted(System.Action callback)
        {
            this.ActiveRetrievalCount--;
            this.UpdateRetrievedObjectBuffer();

            callback?.Invoke();
        }

        void UpdateRetrievedObjectBuffer()
        {
            // Keeps at most MAX_SIMULTANIOUS_RETRIEVALS downloads running; the rest wait in order.
            while(this.retrievalBuffer.Count > 0 && this.ActiveRetrievalCount < MAX_SIMULTANIOUS_RETRIEVALS)
            {
                RetrievalBufferElement element;
                // If the dequeue fails the loop simply checks the count and queue again.
                if(this.retrievalBuffer.TryDequeue(out element))
                {
                    // Starting the coroutine raises ActiveRetrievalCount synchronously, which is
                    // what ends this loop; with a limit of 1 and 3 queued items, one starts and
                    // two stay queued.
                    StartCoroutine(RetrieveObjectInternal(element.Path, element.SuccessCallback, element.FailedCallback));
                }
            }
        }

        /// <summary>
        /// Static, so it is shared by all instances; a new value is only applied the next time a
        /// request is queued or one completes.
        /// </summary>
        public static int MAX_SIMULTANIOUS_RETRIEVALS = 1;

        /// <summary>
        /// Requests are queued first, so with a limit of 1 downloads run strictly one after
        /// another.
        /// </summary>
        public void RetrieveObject(string path, System.Action<byte[]> successCallback, System.Action<string> failedCallback)
        {
            // Queued even when a slot is free, so a new request never jumps ahead of older waiting
            // ones.
            this.retrievalBuffer.Enqueue(new RetrievalBufferElement
            {
                Path = path,
                SuccessCallback = successCallback,
                FailedCallback = failedCallback
            });

            this.UpdateRetrievedObjectBuffer();
        }

        /// <summary>
        /// Mirrors RetrieveObjectInternal: the active count is raised here and lowered once by
        /// StoreObjectCompleted on every path.
        /// </summary>
        private IEnumerator StoreObjectInternal(string path, byte[] data, System.Action successCallback, System.Action<string> failedCallback)
        {
            // Raised before the first yield for the same reason as in RetrieveObjectInternal, so
            // the store refill loop stops at MAX_SIMULTANIOUS_STORES.
            this.ActiveStoreCount++;
            string url = "";
            yield return StartCoroutine(GenerateSignedUrl(
                new SignedUrlRequest
                {
                    sessionStatePath = path,
                    fileType = MimeTypeMap.GetMimeType(Path.GetExtension(path)),
                    urlType = "putObject"
                },
                (string signedUrl) =>
                {
                    url = signedUrl;
                },
                (string urlSignError) =>
                {
                    StoreObjectCompleted(() =>
                    {
                        failedCallback?.Invoke(urlSignError);
                    });
                }));

            // Empty means the signing failure callback has already called StoreObjectCompleted and
            // reported the error.
            if (string.IsNullOrEmpty(url))
            {
                yield break;
            }

            // The upload's Content-Type must match the type used when signing, so both come from
            // the same extension lookup.
            string contentType = MimeTypeMap.GetMimeType(Path.GetExtension(path));
            string error = null;
            // Yielding the iterator runs the upload as a nested coroutine; error stays null unless
            // the failure callback sets it.
            yield return AWSManager.UploadBytes(url, contentType, data, (string e) =>  error = e);

            if (error != null)
            {
                StoreObjectCompleted(() =>
                {
                    failedCallback?.Invoke("AWSManager::StoreObjectInternal: Failed to upload to " + url + ", error: " + error);
                });
            }
            else
            {
                StoreObjectCompleted(() =>
                {
                    successCallback?.Invoke();
                });
            }
        }

        /// <summary>
        /// Frees the slot and starts queued uploads before notifying the caller, so a callback that
        /// queues another store sees the freed slot.
        /// </summary>
        void StoreObjectCompleted(System.Action callback)
        {
            this.ActiveStoreCount--;
            this.UpdateStoreObjectBuffer();

            callback?.Invoke();
        }

        /// <summary>
        /// Each StartCoroutine call raises ActiveStoreCount before returning, so this loop starts
        /// at most as many uploads as there are free slots.
        /// </summary>
        void UpdateStoreObjectBuffer()
        {
            // Keeps at most MAX_SIMULTANIOUS_STORES uploads running at once.
            while (this.storeBuffer.Count > 0 && this.ActiveStoreCount < MAX_SIMULTANIOUS_STORES)
            {
                StoreBufferElement element;
                if (this.storeBuffer.TryDequeue(out element))
                {
                    StartCoroutine(StoreObjectInternal(element.Path, element.Data, element.SuccessCallback, element.FailedCallback));
                }
            }
        }

        public static int MAX_SIMULTANIOUS_STORES = 1;

        /// <summary>
        /// The byte array is kept in the queue entry until its upload starts and is then handed to
        /// UploadBytes.
        /// </summary>
        public void StoreObject(string path, byte[] data, System.Action successCallback, System.Action<string> failedCallback)
        {
            this.storeBuffer.Enqueue(new StoreBufferElement
            {
                Path = path,
                Data = data,
                SuccessCallback = successCallback,
                FailedCallback = failedCallback
            });

            this.UpdateStoreObjectBuffer();
        }

        /// <summary>
        /// Wraps the content type as a single Content-Type header and runs the header-based
        /// overload as a nested coroutine.
        /// </summary>
        public static IEnumerator UploadBytes(string url, string contentType, byte[] bytes, System.Action<string> failedCallback)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>() {
                { "Content-Type", contentType }
            };

            yield return UploadBytes(url, headers, bytes, failedCallback);
        }

        /// <summary>
        /// Failures are reported only through failedCallback; success gives no callback, so callers
        /// treat a null error as success.
        /// </summary>
        public static IEnumerator UploadBytes(string url, Dictionary<string, string> headers, byte[] bytes, System.Action<string> failedCallback)
        {
            // A raw PUT with the bytes as the body, as a signed putObject URL expects.
            UnityWebRequest request = new UnityWebRequest(url, "PUT");
            UploadHandler uploadHandler = new UploadHandlerRaw(bytes);
            request.uploadHandler = uploadHandler;
            // The response body is buffered but never read here; only the result is checked.
            request.downloadHandler = new DownloadHandlerBuffer();

            // headers must not be null, since foreach over null throws.
            foreach (KeyValuePair<string, string> entry in headers)
            {
                request.SetRequestHeader(entry.Key, entry.Value);
            }

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                failedCallback?.Invoke(String.Format("Storing object failed. HTTP status: {0}", request.responseCode));
            }
        }

        /// <summary>
        /// Streams the body from the file at filePath instead of holding the bytes in memory.
        /// </summary>
        public static IEnumerator UploadFile(string url, string contentType, string filePath, System.Action<string> failedCallback)
        {
            UnityWebRequest request = new UnityWebRequest(url, "PUT");
            UploadHandler uploadHandler = new UploadHandlerFile(filePath);
            // Here the content type is set on the upload handler instead of as a request header.
            uploadHandler.contentType = contentType;

            request.uploadHandler = uploadHandler;

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                // Like the byte overloads, success gives no callback, so callers detect failure
                // only through the error they receive.
                failedCallback?.Invoke(String.Format("Storing object failed. HTTP status: {0}", request.responseCode));
            }
        }

        /// <summary>
        /// Same as the byte overload with custom headers, but the body is read from disk and no
        /// download handler is attached.
        /// </summary>
        public static IEnumerator UploadFile(string url, Dictionary<string, string> headers, string filePath, System.Action<string> failedCallback)
        {
            UnityWebRequest request = new UnityWebRequest(url, "PUT");
            UploadHandler uploadHandler = new UploadHandlerFile(filePath);

            request.uploadHandler = uploadHandler;

            foreach (KeyValuePair<string, string> entry in headers)
            {
                request.SetRequestHeader(entry.Key, entry.Value);
            }

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                failedCallback?.Invoke(String.Format("Storing object failed. HTTP status: {0}", request.responseCode));
            }
        }

        /// <summary>
        /// T is the request body sent to the signing endpoint; AWSManager passes a
        /// SignedUrlRequest.
        /// </summary>
        public static IEnumerator GenerateSignedUrl<T>(T request, System.Action<string> successCallback, System.Action<string> failedCallback)
        {            
            // Starts as a fresh instance so fileUrl can be read below even if the response
            // callback never runs.
            SignedUrlResponse response = new SignedUrlResponse();
            // Stays 0 if no response callback arrives, and that 0 is then what the failure message
            // reports.
            int code = 0;

            // The signing request is sent without authentication, and the path comes from the
            // loaded config.
            yield return ZensatraManager<Auth.AuthenticationTools>.Instance.SendUnauthenticatedRequest<T, SignedUrlResponse>(ConfigManager.Config.GenerateSignedUrl,
                request,
                (SignedUrlResponse responsePayload, int responseCode) =>
                {
                    response = responsePayload;
                    code = responseCode;
                });
            // Success needs both HTTP 200 and a non-empty fileUrl; otherwise the code, 0 if no
            // response arrived, is reported.
            if (code == 200 && !string.IsNullOrEmpty(response.fileUrl))
            {
                successCallback?.Invoke(response.fileUrl);
            }
            else
            {
                // failedCallback is called without a null check, so every caller must supply one.
                failedCallback.Invoke(String.Format("AWSManager::GenerateSignedUrl: Failed to generate signed url, server response: {0}", code));
            }
        }
    }
}
