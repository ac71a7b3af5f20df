/*
 * Matches team ID requests with their responses. RequestTeamId sends a request under a new GUID
 * and stores the caller's callback under that GUID in a static dictionary. TeamIdResponse invokes
 * and then removes the callback whose ID the response carries.
 */
using System;
using System.Collections.Generic;

using UnityEngine;


namespace Zensatra.JalnoRel.Components
{
    /// <summary>
    /// Obtain team ID.
    /// </summary>
    public class Team : MonoBehaviour
    {
        private const string RequestTeamIdTopic = "Request team ID";
        private const string TeamIdResponseTopic = "Team ID response";

        private struct TeamIdResponseData
        {
            public string requestId;
            public string teamId;
        }

        /// <summary>
        /// Static, so requests made through the static RequestTeamId are answered by whichever Team
        /// instance is listening.
        /// </summary>
        private static Dictionary<string, Action<string>> teamIdCallbackDictionary = new Dictionary<string, Action<string>>();

        private void OnEnable()
        {
            Messaging.AddListener(TeamIdResponseTopic, TeamIdResponse);
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(TeamIdResponseTopic, TeamIdResponse);
        }

        public static void RequestTeamId(Action<string> onResponse)
        {
            string requesterId;
            Guid guid = Guid.NewGuid();
            requesterId = guid.ToString();

            Messaging.Send(new Message<StringMessage> { topic = RequestTeamIdTopic, args = new StringMessage { value = requesterId } });

            teamIdCallbackDictionary.Add(requesterId, onResponse);
        }

        private void TeamIdResponse(string message)
        {
            TeamIdResponseData msg = JsonUtility.FromJson<TeamIdResponseData>(message);

            Debug.Log("TeamID response for requester " + msg.requestId + ": " + msg.teamId);

            // Responses with an unknown or already answered ID are ignored. A null callback is
            // allowed and is simply removed.
            if (teamIdCallbackDictionary.TryGetValue(msg.requestId, out var onResponse))
            {
                onResponse?.Invoke(msg.teamId);
                teamIdCallbackDictionary.Remove(msg.requestId);
            }
        }
    }
}
