/*
 * Carries JSON messages between the app and an embedded web page in both directions. Outbound,
 * every Send overload ends in Send(string), which only enqueues; LateUpdate then wakes a
 * long-running background task that drains the queue and hands each message back to the main
 * thread through Dispatcher, where the SendMessage event fires (Context forwards it to its WebView
 * with PostMessage). Inbound, a registered WebView's MessageEmitted goes to
 * OnWebViewMessageEmitted, which routes topic messages to per-topic listeners and turns a
 * loading-complete event into InitDataRequest. The queue and the listener table are static, so
 * they are shared by the whole process.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json;
using Zensatra.Managers;
using System.Text;
using System.Web;
using Vuplex.WebView;

namespace Zensatra.JalnoRel
{
    [Zensatra.Managers.InstantiateOnStart]
    public class Messaging : ZensatraManager<Zensatra.JalnoRel.Messaging>
    {
        /// <summary>
        /// Event type the page reports once it has finished loading; it is matched by exact,
        /// case-sensitive equality in OnWebViewMessageEmitted.
        /// </summary>
        private static readonly string LoadingComplete = "loadingCompleted";

        public delegate void ListenerCallback(string message);

        public static event Action<string> SendMessage;
        public static event Action InitDataRequest;

        /// <summary>
        /// Filled by Send on any thread and drained only by the background task; ConcurrentQueue
        /// lets both sides use it without a lock.
        /// </summary>
        private static ConcurrentQueue<string> outboundMessages = new ConcurrentQueue<string>();

        /// <summary>
        /// Holds one combined delegate per topic; an entry may hold null after its last listener is
        /// removed, which Receive tolerates.
        /// </summary>
        private static Dictionary<string, ListenerCallback> listeners = new Dictionary<string, ListenerCallback>();

        Task messageTask;
        CancellationTokenSource cts;
        /// <summary>
        /// Auto-reset, so several Set calls before the task waits collapse into one wake-up; that
        /// is enough because each wake-up drains the whole queue.
        /// </summary>
        AutoResetEvent signal;

        [SerializeField]
        private struct WebEvent
        {
            public string eventType;
        }

        protected override void Awake()
        {
            base.Awake();
            cts = new CancellationTokenSource();
            signal = new AutoResetEvent(false);

            // LongRunning hints to the scheduler that this blocking loop should get its own thread
            // rather than a pool thread.
            messageTask = new Task(() => { ProcessMessages(outboundMessages, cts, signal); },
                                                        TaskCreationOptions.LongRunning);
            messageTask.Start();
        }

        private void LateUpdate()
        {
            // Wakes the sender at most once per frame, and only when something is queued, so
            // messages sent during a frame are picked up together.
            if ((outboundMessages != null) && (outboundMessages.Count > 0))
            {
                signal.Set();
            }
        }

        private void OnDestroy()
        {
            if ((cts != null) && (signal != null))
            {
                // Cancel comes before Set, so the task wakes from WaitOne, sees the token
                // cancelled and leaves the loop, skipping any messages still queued.
                cts.Cancel();

                signal.Set();
            }
        }

        /// <summary>
        /// Runs on the background task for the component's lifetime. It blocks until signalled,
        /// then drains every queued message, posting each one to the main thread so that
        /// SendMessage handlers run there and can touch Unity objects. After the loop it disposes
        /// cts and signal itself, so the task owns their cleanup.
        /// </summary>
        void ProcessMessages(ConcurrentQueue<string> source, CancellationTokenSource cts, AutoResetEvent signal)
        {
            CancellationToken token = cts.Token;
            while (!cts.IsCancellationRequested)
            {
                signal.WaitOne();
                if (token.IsCancellationRequested)
                {
                    break;
                }

                while (source.TryDequeue(out string message))
                {
                    // SendMessage is read inside the lambda, so the handlers invoked are those
                    // subscribed when the main thread runs it, not those present at dequeue time.
                    Zensatra.Managers.Dispatcher.RunOnMainThread(() =>
                    {
                        SendMessage?.Invoke(message);
                    });
                }
            }

            cts.Dispose();
            signal.Dispose();
        }

        /// <summary>
        /// Parses the payload first as a topic message; a missing or empty topic means it is parsed
        /// again as a plain event. For example, a payload with no topic and eventType
        /// "loadingCompleted" raises InitDataRequest, while one with topic "x" is delivered to the
        /// listeners of "x" along with its args string.
        /// </summary>
        static void OnWebViewMessageEmitted(object sender, EventArgs<string> args)
        {
            RawMessage rawMessage = JsonUtility.FromJson<RawMessage>(args.Value);
            if (!string.IsNullOrEmpty(rawMessage.topic))
            {
                Receive(rawMessage.topic, rawMessage.args);
            }
            else
            {
                WebEvent webEvent = JsonUtility.FromJson<WebEvent>(args.Value);
                if (webEvent.eventType?.Equals(LoadingComplete) ?? false)
                {
                    Messaging.RequestInitData();
                }
            }
        }

        public static void RequestInitData()
        {
            InitDataRequest?.Invoke();
        }

        // Mainly used for subscription type messages
        public static void AddListener(string topic, ListenerCallback listener)
        {
            // Adding the same callback twice makes it run twice per message, because delegates
            // combine without removing duplicates.
            if (listeners.ContainsKey(topic))
            {
                listeners[topic] += listener;
            }
            else
            {
                listeners.Add(topic, listener);
            }
        }

        public static void RemoveListener(string topic, ListenerCallback listener)
        {
            if (listeners.TryGetValue(topic, out ListenerCallback callback))
            {
                // Delegate removal drops the last matching entry; once the list is empty, the key
                // stays mapped to null rather than being removed.
                listeners[topic] = callback -= listener;
            }
            else
            {
                Debug.LogError("Messaging::RemoveListener: Trying to remove listener from non-existing topic");
            }
        }

        /// <summary>
        /// Runs the listeners synchronously on the caller's thread; an unknown topic is ignored
        /// without a log.
        /// </summary>
        public static void Receive(string topic, string payload)
        {
            if (listeners.TryGetValue(topic, out ListenerCallback callback))
            {
                callback?.Invoke(payload);
            }
        }

        /// <summary>
        /// Only enqueues; the message reaches the SendMessage handlers after a later LateUpdate
        /// wakes the background task.
        /// </summary>
        public static void Send(string message)
        {
            outboundMessages.Enqueue(message);
        }

        public static void Send(RawMessage message)
        {
            Send(JsonConvert.SerializeObject(message));
        }

        public static void Send<T>(in Message<T> message)
        {
            Send(JsonConvert.SerializeObject(message));
        }

        public static void RegisterMessageListener(Zensatra.Media.Objects.WebView webView)
        {
           webView.MessageEmitted += OnWebViewMessageEmitted;
        }

        public static void UnregisterMessageListener(Zensatra.Media.Objects.WebView webView)
        {
            webView.MessageEmitted -= OnWebViewMessageEmitted;
        }

        /// <summary>
        /// Writes args as a JSON string, not as an object: SendRaw("t", "{\"a\":1}") produces
        /// {"topic":"t","args":"{\"a\":1}"}, with the inner JSON escaped.
        /// </summary>
        public static void SendRaw(string topic, string args)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                using (JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    {
                        jsonWriter.WritePropertyName("topic");
                        jsonWriter.WriteValue(topic);
                        jsonWriter.WritePropertyName("args");
                        jsonWriter.WriteValue(args);
                    }
                    jsonWriter.WriteEndObject();

                    Send(stringWriter.ToString());
                }
            }
        }

        /// <summary>
        /// The typed overloads nest the value one level deeper than SendRaw, e.g. Send("muted",
        /// true) produces {"topic":"muted","args":{"value":true}}; the int, float and string
        /// versions differ only in the value written.
        /// </summary>
        public static void Send(string topic, bool value)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                using (JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    {
                        jsonWriter.WritePropertyName("topic");
                        jsonWriter.WriteValue(topic);
                        jsonWriter.WritePropertyName("args");
                        jsonWriter.WriteStartObject();
                        {
                            jsonWriter.WritePropertyName("value");
                            jsonWriter.WriteValue(value);
                        }
                        jsonWriter.WriteEndObject();
                    }
                    jsonWriter.WriteEndObject();

                    Send(stringWriter.ToString());
                }
            }
        }

        public static void Send(string topic, int value)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                using (JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    {
                        jsonWriter.WritePropertyName("topic");
                        jsonWriter.WriteValue(topic);
                        jsonWriter.WritePropertyName("args");
                        jsonWriter.WriteStartObject();
                        {
                            jsonWriter.WritePropertyName("value");
                            jsonWriter.WriteValue(value);
                        }
                        jsonWriter.WriteEndObject();
                    }
                    jsonWriter.WriteEndObject();

                    Send(stringWriter.ToString());
                }
            }
        }

        public static void Send(string topic, float value)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                using (JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    {
                        jsonWriter.WritePropertyName("topic");
                        jsonWriter.WriteValue(topic);
                        jsonWriter.WritePropertyName("args");
                        jsonWriter.WriteStartObject();
                        {
                            jsonWriter.WritePropertyName("value");
                            jsonWriter.WriteValue(value);
                        }
                        jsonWriter.WriteEndObject();
                    }
                    jsonWriter.WriteEndObject();

                    Send(stringWriter.ToString());
                }
            }
        }

        public static void Send(string topic, string value)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                using (JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    {
                        jsonWriter.WritePropertyName("topic");
                        jsonWriter.WriteValue(topic);
                        jsonWriter.WritePropertyName("args");
                        jsonWriter.WriteStartObject();
                        {
                            jsonWriter.WritePropertyName("value");
                            jsonWriter.WriteValue(value);
                        }
                        jsonWriter.WriteEndObject();
                    }
                    jsonWriter.WriteEndObject();

                    Send(stringWriter.ToString());
                }
            }
        }


        /// <summary>
        /// Replaces the path of the configured base URL and appends a fixed flag, the URL-encoded
        /// backend URL and each queryParams entry as given, without encoding. An existing query
        /// such as "?a=1" is kept: Query returns it with the leading '?', Substring(1) strips that,
        /// and the new pairs follow after '&amp;'. Context passes "ui=context" and
        /// "instance-id=&lt;id&gt;", so the query ends with
        /// "&amp;ui=context&amp;instance-id=&lt;id&gt;".
        /// </summary>
        public static string MakeURLForEmbeddedJalnoRel(string path = "/", params string[] queryParams)
        {
            var uriBuilder = new UriBuilder(ConfigManager.Config.JalnoRelUrl);
            uriBuilder.Path = path;
            var queryStringBuilder = new StringBuilder();
            queryStringBuilder.Append(@"wait-for-vuplex=yes");
            queryStringBuilder.Append(@"&backend-url=" + HttpUtility.UrlEncode(ConfigManager.Config.ZensatraBaseUrl));
            if (queryParams != null)
            {
                foreach (String queryParam in queryParams)
                {
                    queryStringBuilder.Append(@"&" + queryParam);
                }
            }
            // A lone "?" has length 1, so only a query with at least one character after the mark
            // is kept.
            if ((uriBuilder.Query != null) && (uriBuilder.Query.Length > 1))
                uriBuilder.Query = uriBuilder.Query.Substring(1) + @"&" + queryStringBuilder.ToString();
            else
                uriBuilder.Query = queryStringBuilder.ToString();
            return uriBuilder.ToString();
        }
    }
}
