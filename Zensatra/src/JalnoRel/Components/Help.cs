/*
 * Turns a help-view request message, or a direct ToggleHelp call, into a toggle-help send with no
 * payload plus the help button press sound. The request's payload is ignored.
 */
using Zensatra.Audio.Events;
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
    public class Help : MonoBehaviour
    {
        private const string ToggleHelpViewTopic = "Toggle help menu";
        private const string RequestHelpViewTopic = "Request help view";
        
        private const string HelpAudioTriggerMessage = "Tools/Help/Press";
        
        private void OnEnable()
        {
            Messaging.AddListener(RequestHelpViewTopic, SetHelpViewVisibility);
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(RequestHelpViewTopic, SetHelpViewVisibility);
        }
        
        private void SetHelpViewVisibility(string message)
        {
            ToggleHelp();
        }
        
        public static void ToggleHelp()
        {
            // The cast selects the string overload of Send, so a null payload is sent.
            Messaging.Send(ToggleHelpViewTopic, (string)null);
            
            AudioEventManager.Instance.TriggerLiveEvents(HelpAudioTriggerMessage);
        }
    }
}
