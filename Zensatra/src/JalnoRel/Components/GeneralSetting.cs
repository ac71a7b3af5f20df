/*
 * Connects a settings interface to the client through string topics on Messaging. While the
 * component is enabled, each incoming payload is parsed as a BooleanMessage and its flag is
 * applied to tunneling, personal space, grabbing mode or crash logging. Other topics clear the
 * scene cache or ask for the settings view. Replies go out through Messaging.Send, and an
 * init-data request sends crash status, version, commit id and device model in that order. A
 * static instance set in Awake lets other code set personal space and grabbing mode directly,
 * through the same internal setters the message handlers use.
 */
using Zensatra.Audio.Events;
using Zensatra.Avatars;
using Zensatra.Input;
using Zensatra.Managers;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Zensatra.JalnoRel.Components
{
    /// <summary>
    /// Relays settings between the interface and the client, and answers an init-data request with
    /// status, version, commit and device model.
    /// </summary>
    public class GeneralSetting : MonoBehaviour
    {
        /// <summary>
        /// These strings are the keys handed to Messaging, so renaming one changes which messages
        /// reach or leave this component.
        /// </summary>
        private const string SetForceTunnelingTopic = "Set force tunneling";
        private const string SetPersonalSpaceTopic = "Set personal space";
        private const string PersonalSpaceChangeTopic = "Personal space status changed";
        private const string SetGrabbingModeTopic = "Set grabbing mode";
        private const string GrabbingModeChangeTopic = "Grabbing mode status changed";
        private const string SetCrashReportsTopic = "Set crash reports";
        private const string CrashReportsChangedTopic = "Crash reports status changed";
        private const string ClearAssetsCacheTopic = "Clear assets cache";
        private const string ClientVersionTopic = "Client version";
        private const string ClientHashTopic = "Client hash";
        private const string ClientDeviceModelTopic = "Client device model";
        private const string ToggleSettingsTopic = "Toggle settings menu";
        private const string RequestSettingsViewTopic = "Request settings view";
        
        private const string SettingsAudioTriggerMessage = "Tools/Settings/Press";
        
        /// <summary>
        /// Set in Awake; the static setters do nothing until then.
        /// </summary>
        private static GeneralSetting instance;
        
        /// <summary>
        /// Awake runs before OnEnable, so instance is set before any listener can fire. If several
        /// components exist, the last one to wake owns the static reference.
        /// </summary>
        private void Awake()
        {
            instance = this;
        }

        private void OnEnable()
        {
            // Every registration here is undone in OnDisable with the same method group. Editing
            // one side without the other would leave a disabled component still receiving topics.
            Messaging.InitDataRequest += OnInitDataRequest;
            
            Messaging.AddListener(SetForceTunnelingTopic, SetForceTunneling);
            Messaging.AddListener(SetPersonalSpaceTopic, SetPersonalSpace);
            Messaging.AddListener(SetGrabbingModeTopic, SetGrabbingMode);
            Messaging.AddListener(SetCrashReportsTopic, SetCrashReports);
            Messaging.AddListener(ClearAssetsCacheTopic, ClearAssetsCache);
            Messaging.AddListener(RequestSettingsViewTopic, HandleSettingsVisibilityRequest);
        }

        private void OnDisable()
        {
            Messaging.InitDataRequest -= OnInitDataRequest;
            
            Messaging.RemoveListener(SetForceTunnelingTopic, SetForceTunneling);
            Messaging.RemoveListener(SetPersonalSpaceTopic, SetPersonalSpace);
            Messaging.RemoveListener(SetGrabbingModeTopic, SetGrabbingMode);
            Messaging.RemoveListener(SetCrashReportsTopic, SetCrashReports);
            Messaging.RemoveListener(ClearAssetsCacheTopic, ClearAssetsCache);
            Messaging.RemoveListener(RequestSettingsViewTopic, HandleSettingsVisibilityRequest);
        }

        /// <summary>
        /// Sends the values the interface cannot read itself whenever it asks for initial data.
        /// </summary>
        private void OnInitDataRequest()
        {
            SendCrashReportStatus();
            SendClientVersion();
            SendClientHash();
            SendClientDeviceModel();
        }

        private void SetForceTunneling(string message)
        {
            // A payload of {"value":true} gives data.value = true. A payload lacking the field
            // leaves the bool at false, which turns the setting off.
            var data = JsonUtility.FromJson<BooleanMessage>(message);
            ConfigManager.SetForceTunneling(data.value);
        }
        
        private void SetPersonalSpace(string message)
        {
            var data = JsonUtility.FromJson<BooleanMessage>(message);
            SetPersonalSpaceInternal(data.value);
        }

        /// <summary>
        /// Shared by the message handler and the static SetPersonalSpace, so both paths apply the
        /// flag the same way. Neither path sends a status back.
        /// </summary>
        private void SetPersonalSpaceInternal(bool active)
        {
            PersonalSpaceHandler.SetActive(active);
        }

        private void SetGrabbingMode(string message)
        {
            var data = JsonUtility.FromJson<BooleanMessage>(message);
            SetGrabbingModeInternal(data.value);
        }

        private void SetGrabbingModeInternal(bool active)
        {
            VRInput.ControllerToggle = active;
        }
        
        private void SetCrashReports(string message)
        {
            var data = JsonUtility.FromJson<BooleanMessage>(message);
            // Crash reporting is tied to the Unity logger: turning it off also silences all Debug
            // logging.
            Debug.unityLogger.logEnabled = data.value;
            // Stored as 1 or 0 so the choice persists across sessions.
            PlayerPrefs.SetInt("Analytics.CrashLog", data.value ? 1 : 0);
            // The status sent back comes from the logger flag, so the interface shows the value
            // actually applied.
            SendCrashReportStatus();
        }

        /// <summary>
        /// The message content is ignored. The reply goes through the same static send as other
        /// callers, so it also plays the audio cue.
        /// </summary>
        private void HandleSettingsVisibilityRequest(string message)
        {
            SendToggleSettingsVisibility();
        }

        private void ClearAssetsCache(string message)
        {
            SceneManager.ClearCache();
        }

        /// <summary>
        /// Each send helper reads its value fresh on every call. Being static, these helpers need
        /// no instance.
        /// </summary>
        private static void SendClientVersion()
        {
            Messaging.Send(ClientVersionTopic, UnityEngine.Application.version);
        }

        private static void SendClientHash()
        {
            Messaging.Send(ClientHashTopic, AutoVariables.CommitId);
        }
        
        private static void SendClientDeviceModel()
        {
            Messaging.Send(ClientDeviceModelTopic, SystemInfo.deviceModel);
        }

        private static void SendCrashReportStatus()
        {
            // Sends a bool rather than a string, so it uses a different Send overload than the
            // version and hash helpers.
            Messaging.Send(CrashReportsChangedTopic, Debug.unityLogger.logEnabled);
        }
        
        /// <summary>
        /// Unity's bool check on instance is false before Awake and after the component is
        /// destroyed, so calls made then do nothing. A disabled but living instance still applies
        /// the value.
        /// </summary>
        public static void SetPersonalSpace(bool active)
        {
            if (instance)
            {
                instance.SetPersonalSpaceInternal(active);
            }
        }

        public static void SetGrabbingMode(bool active)
        {
            if (instance)
            {
                instance.SetGrabbingModeInternal(active);
            }
        }

        public static void SendToggleSettingsVisibility()
        {
            // The message carries no payload; the interface toggles on the topic alone.
            Messaging.Send(ToggleSettingsTopic, (string)null);
            // The settings press sound plays each time the toggle is sent, whether the request
            // came from the interface or from a static caller.
            AudioEventManager.Instance.TriggerLiveEvents(SettingsAudioTriggerMessage);
        }
    }
}
