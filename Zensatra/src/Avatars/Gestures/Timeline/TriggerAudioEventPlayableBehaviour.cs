using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Plays an audio event based on object that gesture was attached to.
    /// </summary>
    [System.Serializable]
    public class TriggerAudioEventPlayableBehaviour : PlayableBehaviour
    {
        /// <summary>
        /// Audio event for the local side, with a separate event used for remote users.
        /// </summary>
        public string Event;
        public string RemoteEvent;
    }
}
