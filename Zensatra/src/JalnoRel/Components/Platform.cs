/*
 * Connects the desktop client's platform state to Messaging. On an init data request it sends a
 * PlatformInfo describing the device and the current mode. "Toggle VR" and "Toggle mouselook"
 * messages flip the DesktopPlatform and KBAMPlatform modes. The resulting mode-change events are
 * sent back as boolean status messages and trigger matching on/off audio events.
 */
using Zensatra.Audio.Events;
using Zensatra.Managers;
using Zensatra.Platforms;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
    public class Platform : MonoBehaviour
    {
        /// <summary>
        /// Reported as the device model when set; a null or empty value is sent as "undefined".
        /// </summary>
        public static string DeviceModelOverride;

        private const string ToggleVRModeTopic = "Toggle VR";

        private const string ToggleMouselookTopic = "Toggle mouselook"; 

        private const string VRModeChangeTopic = "VR mode status changed";

        private const string ClientPlatformTopic = "Client platform";

        private const string MouselookChangeTopic = "Mouselook status changed";

        private void OnEnable()
        {
            Messaging.InitDataRequest += OnInitDataRequest;
            Messaging.AddListener(ToggleVRModeTopic, ToggleVRMode);
            Messaging.AddListener(ToggleMouselookTopic, ToggleMouselook);
            KBAMPlatform.ModeChange += OnKBAMPlatformModeChange;
            DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
        }

        private void OnDisable()
        {
            Messaging.InitDataRequest -= OnInitDataRequest;
            Messaging.RemoveListener(ToggleVRModeTopic, ToggleVRMode);
            Messaging.RemoveListener(ToggleMouselookTopic, ToggleMouselook);
            KBAMPlatform.ModeChange -= OnKBAMPlatformModeChange;
            DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
        }

        private void OnInitDataRequest()
        {
            SendClientPlatform();
        }

        private static void SendClientPlatform()
        {
            PlatformInfo clientPlatform = new PlatformInfo();
            clientPlatform.DeviceModel = string.IsNullOrEmpty(DeviceModelOverride) ? "undefined" : DeviceModelOverride;
            clientPlatform.OS = "Windows";
            // Any mode other than KBAM is reported as "VR". Capabilities always list both modes,
            // whatever the current one is.
            clientPlatform.PlatformType = DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM ? "KBAM" : "VR";
            clientPlatform.Capabilities = new[] { "VR", "KBAM" };
            Messaging.Send(new Message<PlatformInfo>()
            {
                topic = ClientPlatformTopic,
                args = clientPlatform
            });
        }

        private void ToggleVRMode(string message)
        {
            // The message payload is ignored; each toggle message flips the current mode.
            DesktopPlatform.ToggleMode();
        }

        private void ToggleMouselook(string message)
        {
            KBAMPlatform.ToggleMouselook();
        }

        private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
        {
            // The status is true when the new mode is VR. The same comparison picks between the on
            // and off audio events.
            Messaging.Send(VRModeChangeTopic, mode == DesktopPlatform.Mode.VR);
            const string VRModeOnAudioTriggerMessage = "Tools/VRMode/Toggle/On/Press";
            const string VRModeOffAudioTriggerMessage = "Tools/VRMode/Toggle/Off/Press";
            ZensatraManager<AudioEventManager>.Instance.TriggerLiveEvents(mode == DesktopPlatform.Mode.VR ? VRModeOnAudioTriggerMessage : VRModeOffAudioTriggerMessage);
        }

        private void OnKBAMPlatformModeChange(KBAMPlatform.Mode mode)
        {
            // Mouselook counts as on only in Navigation mode. That flag is sent and also selects
            // the on or off audio event.
            Messaging.Send(MouselookChangeTopic, mode == KBAMPlatform.Mode.Navigation);
            const string MouselookOnAudioTriggerMessage = "Tools/Mouselook/Toggle/On/Press";
            const string MouselookOffAudioTriggerMessage = "Tools/Mouselook/Toggle/Off/Press";
            ZensatraManager<AudioEventManager>.Instance.TriggerLiveEvents(mode == KBAMPlatform.Mode.Navigation ? MouselookOnAudioTriggerMessage : MouselookOffAudioTriggerMessage);
        }
    }
}
