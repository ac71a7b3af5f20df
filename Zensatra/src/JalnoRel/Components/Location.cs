/*
 * Connects teleport markers to the message channel. A request is answered with the marker names in
 * manager order. A go-to message teleports to a named marker, alone or with the group, and a
 * regroup message triggers an immediate regroup. The payloads of the request and regroup messages
 * are ignored.
 */
using System.Linq;
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
    public class Location : MonoBehaviour
    {
        private const string LocationsRequestTopic = "Request locations";
        private const string LocationsRequestResponseTopic = "Locations";
        private const string GoToLocationTopic = "Go to location";
        private const string RegroupTopic = "Regroup";
        
        private void OnEnable()
        {
            Messaging.AddListener(LocationsRequestTopic, RequestLocations);
            Messaging.AddListener(GoToLocationTopic, GoToLocation);
            Messaging.AddListener(RegroupTopic, Regroup);
        }
        
        private void OnDisable()
        {
            Messaging.RemoveListener(LocationsRequestTopic, RequestLocations);
            Messaging.RemoveListener(GoToLocationTopic, GoToLocation);
            Messaging.RemoveListener(RegroupTopic, Regroup);
        }

        private void RequestLocations(string message)
        {
            // With no markers, an empty names array is sent.
            var names = TeleportMarkersManager.Instance.Markers.Select(x => x.Name).ToArray();
            Messaging.Send(new Message<LocationsData>
            {
                topic = LocationsRequestResponseTopic,
                args = new LocationsData
                {
                    names = names
                }
            });
        }
        
        private void GoToLocation(string message)
        {
            var data = JsonUtility.FromJson<GoToLocationData>(message);
            TeleportMarkersManager.GoTo(data.name, data.group);
        }
        
        private void Regroup(string message)
        {
            TeleportMarkersManager.RegroupImmediate();
        }

        /// <summary>
        /// JsonUtility only handles types marked Serializable, and only their public fields. Both
        /// structs therefore need the attribute, and their field names must match the JSON keys.
        /// </summary>
        [System.Serializable]
        private struct LocationsData
        {
            public string[] names;
        }
        
        [System.Serializable]
        private struct GoToLocationData
        {
            public string name;
            public bool group;
        }
    }
}
