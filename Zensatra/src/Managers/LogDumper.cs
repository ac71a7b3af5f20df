/*
 * Captures Unity log messages, including those raised on worker threads, into a concurrent queue
 * and uploads them in batches to the backend's GraphQL endpoint. Enabling subscribes to the
 * threaded log callback and starts a loop that wakes every five seconds. When entries are waiting
 * and an authorization token is set, the loop drains the queue into one text blob and
 * Base64-encodes its UTF-8 bytes. It wraps that in a PutLogEntry mutation and posts it with a
 * bearer token. Disabling unsubscribes and cancels the loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zensatra.Auth;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Zensatra.Managers
{
    [AllowImplicitInstantiation]
    public class LogDumper : ZensatraManager<LogDumper>
    {
        public void NOP()
        {
        }

        /// <summary>
        /// A record of one log callback, stamped with the UTC time and the name of the calling
        /// thread when it arrives; that can be any thread.
        /// </summary>
        private struct LogEntry
        {
            public string condition;
            public string stackTrace;
            public LogType type;
            public DateTime time;
            public string threadName;

            public static LogEntry MakeNow(string condition, string stackTrace, LogType type)
            {
                return new LogEntry
                {
                    condition = condition,
                    stackTrace = stackTrace,
                    type = type,
                    time = DateTime.UtcNow,
                    threadName = Thread.CurrentThread.Name
                };
            }

            /// <summary>
            /// Writes a header line with time, type and thread, then the message and the stack
            /// trace, between [LOGENTRY] and [LOGENTRY_END] markers, followed by a blank line.
            /// </summary>
            public override string ToString()
            {
                return "[LOGENTRY]" +
                    "[" + time + "]" +
                    "[" + type + "]" +
                    "[" + threadName + "]" +
                    "\n" +
                    condition + "\n" +
                    stackTrace + "\n" +
                    "[LOGENTRY_END]\n\n";
            }
        }

        /// <summary>
        /// OnLogMessage writes to this from any thread and the upload loop drains it.
        /// ConcurrentQueue lets both run without a lock.
        /// </summary>
        private ConcurrentQueue<LogEntry> entries = new ConcurrentQueue<LogEntry>();
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        private void OnEnable()
        {
            // The threaded variant fires on whichever thread logged, so OnLogMessage only
            // enqueues.
            Application.logMessageReceivedThreaded += OnLogMessage;

            // A source cancelled by OnDisable stays cancelled, so each enable takes a new one.
            cancellationTokenSource = new CancellationTokenSource();
            CancellationToken ct = cancellationTokenSource.Token;
            // The loop starts on the main thread and resumes there after each await, because web
            // requests may only be made from the main thread. Cancelling in OnDisable stops it
            // after the current delay.
            ContinouslyDumpEntriesToBackendAsync(entries, ct);
            Debug.Log("Log dumper has been activated");
        }

        private void OnDisable()
        {
            Application.logMessageReceivedThreaded -= OnLogMessage;

            // This only requests cancellation. The loop reads the token at the top of each pass,
            // and Task.Delay is not given the token.
            cancellationTokenSource.Cancel();
            Debug.Log("Log dumper has been deactivated");
        }

        private void OnLogMessage(string condition, string stackTrace, LogType type)
        {
            entries.Enqueue(LogEntry.MakeNow(condition, stackTrace, type));
        }

        /// <summary>
        /// Fire-and-forget: OnEnable does not await it. It shares the queue with the log callback
        /// and keeps looping until the token is cancelled.
        /// </summary>
        private static async void ContinouslyDumpEntriesToBackendAsync(ConcurrentQueue<LogEntry> entries, CancellationToken cancellationToken)
        {
            Debug.Log("Log dumper is starting continous dumping");

            StringBuilder ss = new StringBuilder(capacity: 4096);

            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(millisecondsDelay: 5000);

                // Without a token the entries stay queued and accumulate until a pass finds one.
                if (!entries.IsEmpty && AuthenticationTools.AuthorizationToken != null)
                {
                    ss.Clear();
                    uint logEntryCount = 0;
                    // Dequeues until the queue is empty, so entries logged during the drain can
                    // join this batch.
                    while (entries.TryDequeue(out LogEntry entry))
                    {
                        ss.Append(entry.ToString());
                        logEntryCount += 1;
                    }

                    if (ss.Length > 0)
                    {
                        // Example: batch text "ab" becomes UTF-8 bytes 61 62 and then Base64
                        // "YWI=", which is sent as the log variable.
                        string graphQlString = MakePutLogEntryGraphQLMessage(Convert.ToBase64String(Encoding.UTF8.GetBytes(ss.ToString())));

                        UnityWebRequest request = UnityWebRequest.Post(
                            uri: ConfigManager.Config.ZensatraBaseUrl + "/api/graphql",
                            postData: graphQlString,
                            contentType: "application/json");

                        request.SetRequestHeader(name: "Accept",
                            value: "application/json");
                        request.SetRequestHeader(name: "Authorization",
                            value: "Bearer " + AuthenticationTools.AuthorizationToken);

                        request.SendWebRequest();

                        // Polls isDone and yields between checks instead of blocking the thread.
                        while (!request.isDone)
                        {
                            await Task.Yield();
                        }

                        // Some kind of error occured.
                        if (request.result == UnityWebRequest.Result.ConnectionError)
                        {
                            Debug.LogError("Log dumping failed: Network error");
                        }
                        else if (request.result == UnityWebRequest.Result.ProtocolError)
                        {
                            Debug.LogError($"Log dumping failed: HTTP error: {request.responseCode}");
                        }
                    }
                }
            }

            Debug.Log("Log dumper is ending continous dumping");
        }

        /// <summary>
        /// Builds
        /// {"operationName":"PutLogEntry","query":&lt;mutation&gt;,"variables":{"log":&lt;log&gt;}}.
        /// JsonTextWriter escapes the query text, and its newlines and indentation are sent as
        /// written.
        /// </summary>
        private static string MakePutLogEntryGraphQLMessage(string log)
        {
            using (var sw = new StringWriter())
            {
                using (var writer = new JsonTextWriter(sw))
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName(name: "operationName");
                    writer.WriteValue(value: "PutLogEntry");
                    writer.WritePropertyName(name: "query");
                    writer.WriteValue(value: @"
                    mutation PutLogEntry($log: String) {
                        putLogEntry(log: $log)
                    }
                ");
                    writer.WritePropertyName(name: "variables");
                    writer.WriteStartObject();
                    writer.WritePropertyName(name: "log");
                    writer.WriteValue(value: log);
                    writer.WriteEnd();
                    writer.WriteEnd();

                    return sw.ToString();
                }
            }
        }
    }
}
