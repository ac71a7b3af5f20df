using UnityEngine;

/// <summary>
/// Class <c>CrashReportUI</c> manages user settings for the automatic crash logging.
/// </summary>
namespace Zensatra.UI
{
    public class CrashReportUI : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key.
        /// </summary>
        public const string PP_ENABLE_CRASH_LOG_KEY = "Analytics.CrashLog";

        /// <summary>
        /// The current scene key.
        /// </summary>
        public const string PP_METADATA_SCENE = "current_scene";

        /// <inheritdoc/>
        private void OnDisable()
        {
            //set default value and disable logging and notify user.
            if (PlayerPrefs.GetInt(PP_ENABLE_CRASH_LOG_KEY, -1) == -1)
            {
                // A stored value of -1 means no choice was ever saved, so this default only
                // applies until the user picks a setting.
                Debug.Log($"{nameof(CrashReportUI)}::{nameof(OnDisable)}: Logging disabled!");

                // Turns off all Unity logging, not only crash logs, and saves 0 so later sessions
                // start disabled.
                Debug.unityLogger.logEnabled = false;
                PlayerPrefs.SetInt(PP_ENABLE_CRASH_LOG_KEY, 0);
            }
        }

        /// <summary>
        /// Enables and sets the player prefs to true.
        /// </summary>
        public void EnableCrashReports()
        {
            Debug.Log($"{nameof(CrashReportUI)}::{nameof(OnDisable)}: Logging enabled!");

            // Writes 1 so the choice survives restarts and OnDisable no longer overrides it.
            Debug.unityLogger.logEnabled = true;
            PlayerPrefs.SetInt(PP_ENABLE_CRASH_LOG_KEY, 1);
        }

        /// <summary>
        /// Disables and sets the player prefs to false.
        /// </summary>
        public void DisableCrashReports()
        {
            Debug.Log($"{nameof(CrashReportUI)}::{nameof(OnDisable)}: Logging disabled!");

            // Saving 0 also stops OnDisable from treating this as an unset preference.
            Debug.unityLogger.logEnabled = false;
            PlayerPrefs.SetInt(PP_ENABLE_CRASH_LOG_KEY, 0);
        }
    }
}
