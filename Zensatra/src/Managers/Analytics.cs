/*
 * Reports client analytics events as an authenticated GraphQL query and tracks how long the client
 * has been running. The hashed user id and the team and org ids arrive through Messaging, and each
 * is stored both in a static field and in PlayerPrefs. Uptime grows in 30-second steps. After the
 * first user id message, each step also writes the uptime to PlayerPrefs and broadcasts it. That
 * first message also reports any uptime left in PlayerPrefs by an earlier run as a quitUnclean
 * event, under that run's stored user id.
 */
using System.Collections;
using Zensatra.Auth;
using Zensatra.JalnoRel;
using UnityEngine;

namespace Zensatra.Managers
{
    [InstantiateOnStart]
    public class Analytics : ZensatraManager<Analytics>
    {
        /// <summary>
        /// Variables for the query: each field name matches one $ variable in firebaseQuery, and
        /// duration carries the uptime in seconds.
        /// </summary>
        public struct FirebaseEventData
        {
            public string userId;
            public string teamId;
            public string orgId;
            public string eventName;
            public int duration;
        }

        //  Private data
        private const string firebaseOperation = "FirebaseInfo";
        private const string firebaseQuery = "query FirebaseInfo($userId: String, $teamId: String, $orgId: String, $eventName: String, $duration: Int) {firebaseInfo(userId: $userId, teamId: $teamId, orgId: $orgId, eventName: $eventName, duration: $duration) }";
        private const string setHashedUserIdTopic = "Set analytics user id";
        private const string setTeamOrgInfoTopic = "Set analytics team and org info";
        private const string sendUptimeTopic = "Client uptime";
        private const string hashedUserIdKey = "hashedUserId";
        private const string teamIdKey = "teamId";
        private const string orgIdKey = "orgId";
        private const string analyticsEventPrefix = "client_";
        private const string uptimeKey = "uptime";
        private const string undefinedId = "notDefined";
        private const string uncleanQuitEventName = "quitUnclean";

        private struct TeamOrgMessage
        {
            public string teamId;
            public string orgId;
        }

        /// <summary>
        /// Request body sent to ConfigManager.Config.GraphQL: the operation name, the query text
        /// and its variables.
        /// </summary>
        private struct FirebaseEventRequest
        {
            public string operationName;
            public string query;
            public FirebaseEventData variables;
        }

        private struct UserIdMessage
        {
            public string userId;
        }

        /// <summary>
        /// Seconds counted by TrackUptime in this run; it grows by uptimeUpdateInterval after each
        /// wait.
        /// </summary>
        private int uptimeInSeconds;
        private int uptimeUpdateInterval = 30;
        /// <summary>
        /// Stays false until SendPreviousUptime has run, so the previous run's stored uptime is not
        /// overwritten before it can be reported.
        /// </summary>
        private bool previousUptimeSent;
        private Coroutine uptimeTracker;
        /// <summary>
        /// The static ids start as undefinedId. SendAnalyticsInfoRequest drops any event whose user
        /// id is still undefinedId, so SendEvent sends nothing before the first user id message.
        /// </summary>
        private static string userId = undefinedId;
        private static string teamId = undefinedId;
        private static string orgId = undefinedId;

        //  Lifecycle
        private void Start()
        {
            uptimeTracker = StartCoroutine(TrackUptime());
        }

        /// <summary>
        /// Listeners are added here and removed in OnDisable, so a disabled manager ignores id
        /// messages.
        /// </summary>
        private void OnEnable()
        {
            Messaging.AddListener(setHashedUserIdTopic, SetHashedUserId);
            Messaging.AddListener(setTeamOrgInfoTopic, SetTeamOrgInfo);
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(setHashedUserIdTopic, SetHashedUserId);
            Messaging.RemoveListener(setTeamOrgInfoTopic, SetTeamOrgInfo);
        }

        //  Operations
        private IEnumerator TrackUptime()
        {
            while (true)
            {
                yield return new WaitForSeconds(uptimeUpdateInterval);
                uptimeInSeconds += uptimeUpdateInterval;
                // Persisting waits for previousUptimeSent; otherwise the first step would
                // overwrite the earlier run's value. Example: three steps store 90, and if 90 is
                // still stored at the next launch, the first user id message reports quitUnclean
                // with duration 90.
                if (previousUptimeSent)
                {
                    PlayerPrefs.SetInt(uptimeKey, uptimeInSeconds);
                    PlayerPrefs.GetInt(uptimeKey);
                    Messaging.Send(new Message<IntMessage>
                    {
                        topic = sendUptimeTopic,
                        args = new IntMessage {value = uptimeInSeconds}
                    });
                }
            }
        }

        private void SetTeamOrgInfo(string payload)
        {
            // MakeNewRequest reads team and org from PlayerPrefs, not from these static fields, so
            // the PlayerPrefs writes below are what requests see.
            var msg = JsonUtility.FromJson<TeamOrgMessage>(payload);
            teamId = msg.teamId;
            orgId = msg.orgId;
            PlayerPrefs.SetString(teamIdKey, teamId);
            PlayerPrefs.SetString(orgIdKey, orgId);
        }

        private void SetHashedUserId(string payload)
        {
            // This has to run before the new id is saved below, so that the earlier run's uptime
            // is sent under the earlier run's stored id.
            if (!previousUptimeSent)
            {
                SendPreviousUptime();
            }

            userId = JsonUtility.FromJson<UserIdMessage>(payload).userId;
            PlayerPrefs.SetString(hashedUserIdKey, userId);
        }


        private void SendPreviousUptime()
        {
            var previousUptime = PlayerPrefs.GetInt(uptimeKey);

            // Reports only when the stored uptime is positive and all three ids are stored. A
            // stored 0, as written by ResetUptimeTrackingInternal, skips the report.
            if (previousUptime > 0 && PlayerPrefs.HasKey(hashedUserIdKey) && PlayerPrefs.HasKey(teamIdKey) &&
                PlayerPrefs.HasKey(orgIdKey))
            {
                var previousHashedId = PlayerPrefs.GetString(hashedUserIdKey);
                Debug.Log($"Analytics::SendPreviousUptime: id {previousHashedId}, uptime {previousUptime}");
                SendEventInternal(previousHashedId, uncleanQuitEventName, previousUptime);
            }
            else
            {
                Debug.Log("Analytics::SendPreviousUptime: No need to update");
            }

            // Set on both branches, so the check happens once per run and TrackUptime starts
            // persisting.
            previousUptimeSent = true;
        }

        private void SendEventInternal(string userId, string analyticsEvent)
        {
            SendEventInternal(userId, analyticsEvent, uptimeInSeconds);
        }

        private void SendEventInternal(string userId, string analyticsEvent, int uptime)
        {
            // Event names get the client_ prefix; for example, SendEvent("login") sends
            // client_login with the current uptime as its duration.
            var firebaseEventRequest = MakeNewRequest(userId, $"{analyticsEventPrefix}{analyticsEvent}", uptime);
            StartCoroutine(SendAnalyticsInfoRequest(firebaseEventRequest));
        }

        private IEnumerator SendAnalyticsInfoRequest(FirebaseEventRequest request)
        {
            // Events for an undefined user are discarded before any request is made.
            if (request.variables.userId.Equals(undefinedId)) yield break;
            yield return StartCoroutine(AuthenticationTools.Instance.SendAuthenticatedRequest<FirebaseEventRequest,
                SignedUrlResponse>(
                ConfigManager.Config.GraphQL,
                request, (responsePayload, responseCode) =>
                {
                    // Only non-200 codes are logged; the response payload itself is not read.
                    if (responseCode != 200)
                    {
                        Debug.LogError(
                            $"Analytics::SendAnalyticsInfoRequest: Send failed, response: {responseCode} event {request.variables.eventName}");
                    }
                }));
        }

        private static FirebaseEventRequest MakeNewRequest(string userId, string eventName, int uptime)
        {
            var savedTeamId = PlayerPrefs.GetString(teamIdKey) ?? undefinedId;
            var savedOrgId = PlayerPrefs.GetString(orgIdKey) ?? undefinedId;
            // GetString returns an empty string for a missing key, and an empty org id is replaced
            // by undefinedId.
            if (savedOrgId == "")
                savedOrgId = undefinedId;
            return new FirebaseEventRequest
            {
                operationName = firebaseOperation,
                query = firebaseQuery,
                variables = new FirebaseEventData
                    {userId = userId, teamId = savedTeamId, orgId = savedOrgId, eventName = eventName, duration = uptime}
            };
        }

        private void ResetUptimeTrackingInternal()
        {
            // Stops the uptime coroutine, so uptime stops accumulating, then zeroes both the
            // in-memory and the persisted counter.
            if (uptimeTracker != null)
                StopCoroutine(uptimeTracker);
            uptimeInSeconds = 0;
            PlayerPrefs.SetInt(uptimeKey, uptimeInSeconds);
        }

        //  Public Api
        public static string TeamId => teamId;

        public static void ResetUptimeTracking()
        {
            if (HasInstance)
            {
                Instance.ResetUptimeTrackingInternal();
            }
            else
            {
                Debug.LogError($"Analytics::SendEvent: Instance not found!");
            }
        }

        public static void SendEvent(string eventName)
        {
            if (HasInstance)
            {
                Instance.SendEventInternal(userId, eventName);
            }
            else
            {
                Debug.LogError($"Analytics::SendEvent: Instance not found!");
            }
        }
    }
}
