/*
 * Runs the application's startup sequence. Awake sets global Vuplex webview options and parses
 * launch parameters. When a cache-version change or a launch URL asks for it, Awake also wipes
 * webview data before anything else uses it, and keeps the parsed parameters in a field for Start.
 * Start, a coroutine, applies a base-URL override, logging, quality and frame-rate settings, then
 * runs the version check. It goes on to hide the JalnoRel UI, spawn the local avatar and
 * authenticate a launch token, and finally enters the room named by the launch key or loads the
 * Home scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zensatra.Auth;
using Zensatra.Avatars;
using Zensatra.Cameras;
using Zensatra.JalnoRel;
using Zensatra.JalnoRel.UI;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Settings;
using Zensatra.UI;
using Newtonsoft.Json;
using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.CrashReportHandler;
using UnityEngine.SceneManagement;
using Vuplex.WebView;
using Avatar = Zensatra.Avatars.Avatar;
using SceneManager = Zensatra.Managers.SceneManager;

namespace Zensatra.Flow
{
    public class Initialization : MonoBehaviour
    {
        #region Variables

        /// <summary>
        /// Changing this value in the inspector makes the next launch wipe webview data, because
        /// Awake compares it with the copy saved under vuplexCacheVersionKey.
        /// </summary>
        [SerializeField]
        [Tooltip("Vuplex Cache version. Vuplex cache is cleared if missing or mismatch version is found.")]
        private int vuplexCacheVersion = 1;
        private const string vuplexCacheVersionKey = "CurrentVuplexCacheVersion";

        [SerializeField]
        [Tooltip("Zensatra's target framerate when applicable.")]
        private int targetFrameRate = 60;

        [SerializeField]
        [Tooltip("How long we'll wait for the log in process before moving to Home scene as a fallback.")]
        private float maxLoginDuration = 10.0f;

        [SerializeField]
        [Tooltip("Port for remote debugging Vuplex WebViews, 0 = remote debug disabled.")]
        private int debugPort = 0;

        [SerializeField]
        [Tooltip("Use JalnoRel instead of the normal main menu?")]
        private bool useJalnoRel = false;

        [SerializeField]
        private FileBrowser fileBrowser;

        /// <summary>
        /// Filled by Awake from the command-line launch URL and read by Start; null when no URL
        /// could be parsed.
        /// </summary>
        private QueryParameters parameters;

        #endregion

        #region Unity_Events

        private void Awake()
        {
            Debug.Log($"Initialization::Awake: Zensatra v{Application.version}");

            Application.lowMemory += delegate ()
            {
                Debug.Log("Application: Low Memory warning!");
            };

            //Enable to debug Vuplex WebViews
            StandaloneWebView.SetChromiumLogLevel((ChromiumLogLevel)5);
            if (debugPort > 0)
            {
                Debug.Log($"Initialization::Awake: Enabling remote debug in port {debugPort}");
                StandaloneWebView.EnableRemoteDebugging(debugPort);
            }
            else
            {
                Vuplex.WebView.Web.EnableRemoteDebugging();
            }

            // A saved version that differs from the field, for example saved 1 with field 2, sets
            // the cache-clear flag that the block below acts on; a first launch with no saved key
            // does not.
            if (PlayerPrefs.HasKey(vuplexCacheVersionKey) &&
                PlayerPrefs.GetInt(vuplexCacheVersionKey) != vuplexCacheVersion)
            {
                Debug.Log(
                    $"Initialization::Start: Vuplex cache mismatch version {vuplexCacheVersion} != {PlayerPrefs.GetInt(vuplexCacheVersionKey)}, clearing cache!");
                // ConfigManager.Config.ClearWebCache is used as the PlayerPrefs key name of that
                // flag.
                PlayerPrefs.SetInt(ConfigManager.Config.ClearWebCache, 1);
            }

            Debug.Log("Initialization::Start: ZensatraBaseUrl " + ConfigManager.Config.ZensatraBaseUrl);
            Debug.Log($"Initialization::Start: Vuplex cache version set to {vuplexCacheVersion}");
            // Saving the current version here means a mismatch is acted on only once.
            PlayerPrefs.SetInt(vuplexCacheVersionKey, vuplexCacheVersion);
            Vuplex.WebView.Web.SetUserAgent("Mozilla/5.0 (Windows NT 10.0) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/113.0.0.0 Safari/537.36");
            Vuplex.WebView.Web.SetCameraAndMicrophoneEnabled(true);

            // Need to check here because we need to wipe data before any initializations
            var hasParameters = GetParameters(out parameters);
            // Any parsed launch URL also forces the wipe, so a launch through a link starts with
            // empty webview data and no saved nickname.
            if (PlayerPrefs.HasKey(ConfigManager.Config.ClearWebCache) || hasParameters)
            {
                try
                {
                    Debug.Log("Initialization::Start: Clearing Web Cache");
                    Vuplex.WebView.Web.ClearAllData();
                    Debug.Log("Initialization::Start: Cleared all Vuplex data, starting to clear player prefs");
                    // The flag and nickname are deleted only after ClearAllData returns without
                    // throwing, so a failed wipe is tried again on the next launch.
                    PlayerPrefs.DeleteKey(ConfigManager.Config.ClearWebCache);
                    Debug.Log("Initialization::Start: Cleared web cache reset key");
                    PlayerPrefs.DeleteKey("Avatar.Nickname");
                    Debug.Log("Initialization::Start: Cleared nickname key");
                }
                catch (Exception e)
                {
                    Debug.LogError($"Exception happened when clearing cache, message: {e.Message}, Stack: {e.StackTrace}, Source: {e.Source}");
                    if (e.InnerException != null)
                    {
                        Debug.LogError($"Inner exception happened when clearing cache, message: {e.InnerException.Message}, Stack: {e.InnerException.StackTrace}, Source: {e.InnerException.Source}");
                    }
                    // The dialog is deferred through a coroutine started on
                    // AuthenticationTools.Instance and appears only once a scene other than build
                    // index 0 is active; its button quits the application.
                    AuthenticationTools.Instance.StartCoroutine(ShowClearCacheError("Failed to clear Web Cache", $"Zensatra was unable to clear Web Cache. This might be due to dangling file handle after a crash.\n\nRecommended solution is to delete {Application.persistentDataPath}\nVuplex.WebView folder after computer restart. Error description: {e.Message}", "Exit", delegate ()
                    {
                        Application.Quit();
                    }));
                }
            }
        }


        IEnumerator Start()
        {


            // Subscribers of the static OnStart event run before any other startup work in this
            // coroutine.
            OnStart?.Invoke();

            // A zensatraBaseUrl query value in the launch URL overrides the configured base URL
            // before authentication variables are initialized.
            if (parameters != null && parameters.Parameters.TryGetValue("zensatraBaseUrl", out var parameterBaseUrl))
            {
                ConfigManager.SetZensatraBaseUrl(parameterBaseUrl);
            }

            AuthenticationTools.Instance.InitializeVariables();

            Debug.Log($"Initialization::Start: Audio sample rate is: {AudioSettings.outputSampleRate}");
            if (!PlayerPrefs.HasKey(vuplexCacheVersionKey) ||
                PlayerPrefs.GetInt(vuplexCacheVersionKey) != vuplexCacheVersion)
            {
                Debug.Log("Initialization::Start: Vuplex cache mismatch version!");
                PlayerPrefs.SetInt(ConfigManager.Config.ClearWebCache, 1);
                PlayerPrefs.SetInt(vuplexCacheVersionKey, vuplexCacheVersion);
            }

            // set crash reporting user metadata
            CrashReportHandler.SetUserMetadata("current_scene", "Initialization");

            // -1 means the preference was never written and leaves logging untouched; 1 enables
            // the logger, and any other stored value disables it.
            int analytics = PlayerPrefs.GetInt("Analytics.CrashLog", -1);
            if (analytics != -1)
            {
                bool enabled = analytics == 1;
                Debug.Log($"Initialization::Start: Logging {(enabled ? "enabled!" : "disabled")}");
                Debug.unityLogger.logEnabled = enabled;
            }

            #region FPS_level_1.5

            // Quality level 1 is applied with expensive changes allowed. vSync is turned off so
            // that targetFrameRate, not the display refresh, limits the frame rate.
            int qualityMode = 1;
            int currentQualityLevel = QualitySettings.GetQualityLevel();
            if (currentQualityLevel != qualityMode)
            {
                Debug.Log($"Initialization::Start: Changing quality level {currentQualityLevel} => {qualityMode}");
                QualitySettings.SetQualityLevel(qualityMode, true);
            }
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = targetFrameRate;
            #endregion

            /****
             * Intializing UDP/RTC communications
             ****/
            yield return null;
            ZensatraManager<RTCPipeManager>.Instance.NOP(); // For RTC idle messages

            // In case of crashes while in-game, we want to send log to the cloud upon starting the app again.
            if (Debug.isDebugBuild && ConfigManager.Config.EnableCloudWatchLog)
            {
                ZensatraManager<LogDumper>.Instance.NOP(); // To start sending logs immediately
            }

            Debug.Log("Initialization::Start: Version check.");
            // Version checking procedure
            yield return StartCoroutine(ZensatraManager<VersionCheckManager>.Instance.LoadVersionDataEnumerator());

            // An inapplicable version still spawns the avatar, waits a frame and loads Home before
            // showing the dialog, whose only button quits. The coroutine then stops without
            // authenticating or entering a room.
            if (!ZensatraManager<VersionCheckManager>.Instance.VersionApplicable)
            {
                Debug.Log(
                    "Initialization::Start: Version check detected an old application version, stopping initialization");
                SpawnAvatar();
                yield return null;
                SceneManager.LoadHomeScene();
                // VersionCheck process will ask the user to update or quit.
                UIDialogManager.ShowErrorDialog("Incompatible application version.\nNew version is available!",
                    "You seem to be using an older version of Zensatra.\nPlease visit https://www.app-downloads.example/get-started to obtain the latest version of the application.",
                    "Exit", TerminateZensatra);
                yield break;
            }
            
            Debug.Log("Initialization::Start: Creating JalnoRel UI WebViews.");

            // The tablet and context UIs are hidden half a second apart before the avatar is
            // spawned.
            JalnoRel.UI.Tablet.Hide();
            yield return new WaitForSeconds(0.5f);
            Context.Hide();
            yield return new WaitForSeconds(0.5f);
            Debug.Log("Initialization::Start: Spawning avatar.");
            SpawnAvatar();
            // A token in the launch URL is fully authenticated before any room lookup starts.
            if (parameters != null && parameters.Parameters.TryGetValue("token", out var token))
            {
                yield return StartCoroutine(AuthenticateToken(token));
            }

            // The literal key "null" is treated like no key, so such launches go to Home.
            if (parameters != null && !string.IsNullOrEmpty(parameters.Key) && !parameters.Key.Equals("null"))
            {
                // Success enters the fetched room; failure logs the error and falls back to Home.
                RoomManager.GetRoomByServerKey(parameters.Key, delegate (RoomManager.Room room)
                {
                    Debug.Log("Initialization::Start: Fetching space by server key " + parameters.Key + " succeeded!");
                    JalnoRel.UI.Tablet.ShowOnLogin(false);
                    RoomManager.EnterRoom(room);
                }, delegate (string error)
                {
                    Debug.Log("Initialization::Start: Fetching space by server key " + parameters.Key + " failed with error: " + error);
                    SceneManager.LoadHomeScene();
                });
            }
            else
            {
                SceneManager.LoadHomeScene();
            }
        }


        #endregion

        #region Instance_Methods

        /// <summary>
        /// Runs parameter authentication and then loads Home whatever the result.
        /// </summary>
        private static IEnumerator Login(QueryParameters paremeters)
        {
            yield return InitializeParameters(paremeters);
            SceneManager.LoadHomeScene();
        }


        /// <summary>
        /// Failures are only logged and end the coroutine early; callers learn the outcome from
        /// AuthenticationTools.Instance.loginStatus, not from this method.
        /// </summary>
        private static IEnumerator InitializeParameters(QueryParameters parameters)
        {
            Debug.Log("Initialization::Start: Initializing parameters");

            if (!ValidateParameters(parameters))
            {
                Debug.Log(
                    $"Initialization::Start: Invalid parameters received: {parameters}");
                yield break;
            }

            yield return AuthenticationTools.Instance.InitializeEnumerator(parameters);

            if (AuthenticationTools.Instance.loginStatus != AuthenticationTools.LoginStatus.LoggedIn)
            {
                Debug.Log($"Initialization::Start: Login error, status {AuthenticationTools.Instance.loginStatus}");
                yield break;
            }

            Debug.Log("Initialization::Start: Parameter Initialization completed");
        }

        IEnumerator ShowClearCacheError(string header, string content, string button, Action buttonAction)
        {
            // Waits one frame at a time while the scene at build index 0 is active.
            while (UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex == 0)
            {
                yield return null;
            }

            UIDialogManager.ShowErrorDialog(header, content, button, buttonAction, null, "", 7);
        }

        #endregion

        #region Logout

        private static void LogoutAndTerminateZensatra()
        {
            AuthenticationTools.Logoff();
            TerminateZensatra();
        }

        #endregion

        #region Authentication_Methods

        public static IEnumerator AuthenticateToken(string token)
        {
            // Wraps the token in a zensatra session URL so it takes the same parse, validate and
            // authenticate path as a launch URL; an empty token or an unparsable URL does nothing.
            if (!string.IsNullOrEmpty(token) && GetParameters("zensatra://session:null/?token=" + token, out var parameters))
            {
                yield return InitializeParameters(parameters);
            }
        }

        private static bool GetParameters(out QueryParameters parameters)
        {
            // Reads the url option of the parsed command line; the result is true whenever
            // QueryString.Parse returns an object, which still has to pass ValidateParameters.
            var args = CommandLineOptions<AuthenticationOptions>.Parsed;
            return (parameters = QueryString.Parse(args.url)) != null;
        }

        public static bool GetParameters(string paramString, out QueryParameters parameters)
        {
            return (parameters = QueryString.Parse(paramString)) != null;
        }

        public static bool ValidateParameters(QueryParameters parameters)
        {
            // Needs scheme zensatra, domain session and a non-empty key; for example, parameters
            // parsed to scheme zensatra, domain session and key abc pass, while an empty key
            // fails.
            return parameters.Scheme == "zensatra" && parameters.Domain == "session" &&
                   !string.IsNullOrEmpty(parameters.Key);
        }
        #endregion

        #region HardwareIntializersHelpers

        /// <summary>
        /// Applies the given nickname, or the default one when it is null or empty.
        /// </summary>
        private static void SetNickname(string nickname)
        {
            Debug.Log("Initialization::SetNickname: Initializing Nickname");
            // Invalid value passed in case function is called from OnSettingsQueryFailure 
            if (string.IsNullOrEmpty(nickname))
            {
                Debug.LogWarning(
                    "Initialization::SetAvatar: Received invalid nickname from player settings, using default nickname");
                AvatarIdentityUI.SetDefaultNickname();
                return;
            }
            AvatarIdentityUI.UpdateAvatarNickname(nickname);
        }

        private static void SpawnAvatar()
        {

            var configuration = new AvatarConfiguration();
            // When no config JSON is stored, the blueprint type comes from a freshly constructed
            // AvatarConfiguration, and Data carries the stored value unchanged.
            var stateJson = JalnoRel.Components.Avatar.GetConfig();
            if (!string.IsNullOrEmpty(stateJson))
            {
                configuration = JsonConvert.DeserializeObject<AvatarConfiguration>(stateJson);
            }
            // ConfigVersion becomes the blueprint type through a direct cast, so the two must stay
            // numerically aligned.
            SpawnAvatar(new AvatarFactory.Blueprint { Type = (AvatarFactory.BlueprintType)configuration.ConfigVersion, Data = stateJson });
        }

        /// <summary>
        /// Returns before saving or spawning when ConfigVersion is 0. Otherwise it serializes and
        /// saves the configuration, then spawns from it; if that spawn fails, the default avatar's
        /// data replaces the saved config.
        /// </summary>
        private static void SpawnAvatar(AvatarConfiguration configuration)
        {
            // Invalid value passed in case function is called from OnSettingsQueryFailure 
            if (configuration.ConfigVersion == 0)
            {
                Debug.LogWarning(
                    "Initialization::SetAvatar: Received invalid avatar from player settings, using default avatar");
                return;
            }

            var assetData = JsonConvert.SerializeObject(configuration);
            JalnoRel.Components.Avatar.SetConfig(assetData);
            SpawnAvatar(new AvatarFactory.Blueprint { Type = (AvatarFactory.BlueprintType)configuration.ConfigVersion, Data = assetData });
        }
        private static void SpawnAvatar(AvatarFactory.Blueprint blueprint)
        {
            AvatarFactory.Instantiate(blueprint, Zensatra.Managers.ZensatraManager<Zensatra.Avatars.Avatars>.Instance.transform, delegate (Avatar avatar)
            {
                Zensatra.Avatars.Avatars.SetLocal(avatar);
            }, delegate (string error)
            {
                // On failure the default avatar is spawned instead. The Data of the blueprint
                // serialized in its first ModelData entry is stored as the avatar config, which
                // the parameterless SpawnAvatar reads on later launches.
                Debug.Log($"Initialization::SpawnAvatar: Failed to set avatar, error: {error} Spawning default avatar!");
                AvatarFactory.InstantiateDefault(Zensatra.Managers.ZensatraManager<Zensatra.Avatars.Avatars>.Instance.transform, delegate (Avatar avatar)
                {
                    Zensatra.Avatars.Avatars.SetLocal(avatar);
                    JalnoRel.Components.Avatar.SetConfig(JsonConvert.DeserializeObject<AvatarFactory.Blueprint>(avatar.ModelData[0]).Data);
                });
            });
        }

        // Only called if something goes wrong when fetching the settings from the server.
        private static void OnSettingsQueryFailure()
        {
            SetNickname(null);
            SpawnAvatar(new AvatarConfiguration());
        }

        #endregion

        #region Static_Methods

        /// <summary>
        /// Static, so subscribers stay attached across instances and must unsubscribe themselves.
        /// </summary>
        public static event Action OnStart;


        public static void TerminateZensatra()
        {
            Application.Quit();
        }
        #endregion
    }
}
