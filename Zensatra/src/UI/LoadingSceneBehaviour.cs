/*
 * Drives the loading screen while a space is fetched and opened. OnEnable resets state, subscribes
 * to SceneManager's load events and starts an animated status loop. Each event handler then
 * updates the status text, the thumbnail and the "_FillAmount" of the progress bar material.
 * Download progress fills the first half of the bar and bundle initialization fills the rest. When
 * a non-UI scene has loaded, Update waits until the greeting has been shown for over two seconds,
 * counts down the fade time, and then lets SceneManager activate the scene; OnDisable undoes the
 * subscriptions and stops the status loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zensatra.Managers;
using Zensatra.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Zensatra.UI
{
    public class LoadingSceneBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Seconds the greeting must accumulate before scene activation is allowed; the time is
        /// counted only after isConnecting goes false.
        /// </summary>
        private static float MinimumGreetingViewTime = 2f;
        /// <summary>
        /// Length of the countdown in Update; fadeoutTimer starts at the same value.
        /// </summary>
        private static float FadeoutTime = 0.5f;

        [Tooltip("How long we hide the graphics.")]
        [SerializeField]
        private float initDuration = 0.1f;

        [Tooltip("Camera the loading screen graphics follow in Y-axis.")]
        [SerializeField]
        private Camera followCamera;

        [Tooltip("Pivot under which all significant graphical objects are located.")]
        [SerializeField]
        private GameObject pivot;

        public GreetingListObject GreetingList;
        public Color ProgressReadyColor;

        public TMP_Text StatusText;
        public Renderer LoadProgressSlider;
        public TMP_Text RoomNameText;
        public RawImage RoomThumbnail;
        public MeshRenderer Fader;

        /// <summary>
        /// Cleared by the first load, bundle or download event; until then greetingViewTimer does
        /// not advance.
        /// </summary>
        bool isConnecting = true;
        bool fadingOut = false;
        bool bundleWasDownloaded = false;
        bool hashValidationInProgress = false;
        int retryCount = 0;
        float greetingViewTimer = 0f;
        /// <summary>
        /// Picked once per enable, so every handler that replaces the status text shows the same
        /// greeting.
        /// </summary>
        string greetingText = string.Empty;
        float fadeoutTimer = 0.5f;

        Coroutine StatusTextUpdater;

        const FilterMode thumbFilterMode = FilterMode.Trilinear;
        const int thumbAnisoLevel = 8;

        void Awake()
        {
            // The graphics stay hidden until Start has waited initDuration and aligned the pivot
            // with the camera.
            pivot.SetActive(false);
        }

        // Apparently if we set the camera rotation immediately in Awake, it's out of sync with CameraRoot and some
        // setting needs to update. So let's do it in a coroutine.
        IEnumerator Start()
        {
            yield return new WaitForSeconds(initDuration);

            Quaternion rotation = followCamera.transform.rotation;
            Vector3 euler = rotation.eulerAngles;
            // Only the camera's yaw is kept, so the screen stands upright, facing along the
            // camera's horizontal direction.
            euler.x = euler.z = 0;
            transform.rotation = Quaternion.Euler(euler);

            pivot.SetActive(true);
        }

        public void OnEnable()
        {
            bundleWasDownloaded = false;
            hashValidationInProgress = false;
            StatusText.text = "Connecting...";
            greetingText = CreateGreetingText();

            DownloadAndAssignThumbnail(RoomManager.Current?.thumbnailUrl);

            // The handle is kept so that load events and OnDisable can stop this loop.
            StatusTextUpdater = StartCoroutine(UpdateStatusText());

            RoomNameText.text = RoomManager.Current?.name;

            LoadProgressSlider.material.SetFloat("_FillAmount", 0);

            // Every subscription here is mirrored by a removal in OnDisable, so keep both lists in
            // step when adding an event.
            SceneManager.StartSceneLoad              += SceneLoadStarted;
            SceneManager.DownloadStarted             += DownloadStarted;
            SceneManager.DownloadProgress            += DownloadProgress;
            SceneManager.HashValidationStarted       += HashValidationStarted;
            SceneManager.StartBundleLoad             += BundleLoadStarted;
            SceneManager.SceneLoaded                 += SceneLoaded;
            SceneManager.SceneInitializationProgress += SceneInitializationProgress;
        }

        public void OnDisable()
        {
            LoadProgressSlider.material.SetFloat("_FillAmount", 0);
            StatusText.text = string.Empty;

            SceneManager.StartSceneLoad              -= SceneLoadStarted;
            SceneManager.DownloadStarted             -= DownloadStarted;
            SceneManager.DownloadProgress            -= DownloadProgress;
            SceneManager.HashValidationStarted       -= HashValidationStarted;
            SceneManager.StartBundleLoad             -= BundleLoadStarted;
            SceneManager.SceneLoaded                 -= SceneLoaded;
            SceneManager.SceneInitializationProgress -= SceneInitializationProgress;

            StopCoroutine(StatusTextUpdater);
        }

        private IEnumerator UpdateStatusText()
        {
            int ellipseIndex = 0;

            while (true)
            {
                // The text follows the flags. Before any download event it shows "Connecting".
                // During a download it shows "Downloading", or "Retrying" once the retry count is
                // above zero. After hash validation has begun it shows "Verifying".
                if (!bundleWasDownloaded)
                {
                    StatusText.text = "Connecting";
                }
                else if (!hashValidationInProgress)
                {
                    if (retryCount > 0)
                        StatusText.text = "Space template download failed. Retrying";
                    else
                        StatusText.text = "Downloading space template";
                }
                else
                {
                    StatusText.text = "Verifying space template";
                }

                // The dots cycle every half second through one, two and three visible; the rest
                // are drawn black with a TextMeshPro color tag, so the text keeps three dots'
                // width.
                switch (ellipseIndex)
                {
                    case 0:
                        StatusText.text += ".<color=#000>..";
                        ++ellipseIndex;
                        break;
                    case 1:
                        StatusText.text += "..<color=#000>.";
                        ++ellipseIndex;
                        break;
                    case 2:
                        StatusText.text += "...";
                        ellipseIndex = 0;
                        break;
                }

                yield return new WaitForSeconds(0.5f);
            }
        }

        private void DownloadAndAssignThumbnail(string url)
        {
            StartCoroutine(ImageImporter.DownloadImageAsync(url,
                                                            imageData =>
                                                            {
                                                                AssignThumbnailImage(imageData);
                                                            },
                                                            null)
            );
        }

        private void AssignThumbnailImage(byte[] image)
        {
            // The 4×4 DXT1 texture is only a starting object; LoadImage replaces its size and
            // format with those of the decoded image.
            var texture = new Texture2D(4, 4, TextureFormat.DXT1, true);
            texture.filterMode = thumbFilterMode;
            texture.anisoLevel = thumbAnisoLevel;

            // If decoding throws, a warning is logged and the previous thumbnail stays in place.
            try
            {
                texture.LoadImage(image);
            }
            catch (Exception e)
            {
                Debug.LogWarning("LoadingSceneBehaviour::AssignThumbnailImage: Unable to assign thumbnail image, " + e.Message);
                return;
            }
            RoomThumbnail.texture = texture;
        }

        public void DownloadProgress(float downloadProgress)
        {
            // A download fills only the first half of the bar: progress 0.6 sets 0.3.
            LoadProgressSlider.material.SetFloat("_FillAmount", downloadProgress * 0.5f);
        }

        private void SceneLoadStarted(bool isUIScene)
        {
            isConnecting = false;
            StopCoroutine(StatusTextUpdater);
            // A scene load fills the bar completely and stops the dot loop, so the greeting
            // replaces the status text.
            LoadProgressSlider.material.SetFloat("_FillAmount", 1);
            StatusText.text = greetingText;
            if (isUIScene)
            {
                // For UI scenes the room name label is overwritten with "Home".
                RoomNameText.text = "Home";
            }
        }

        private void BundleLoadStarted()
        {
            StopCoroutine(StatusTextUpdater);
            isConnecting = false;
            StatusText.text = greetingText;
        }

        private void SceneLoaded(bool isUIScene)
        {
            if (!isUIScene)
            {
                // Only a non-UI scene triggers the fade-out and the later scene activation in
                // Update.
                fadingOut = true;
            }
        }

        private void DownloadStarted(int retryCount)
        {
            hashValidationInProgress = false;
            this.retryCount = retryCount;
            isConnecting = false;

            // Each download attempt, retries included, requests the current room's thumbnail again
            // and restarts the bar from zero.
            DownloadAndAssignThumbnail(RoomManager.Current?.thumbnailUrl);

            LoadProgressSlider.material.SetFloat("_FillAmount", 0);
            bundleWasDownloaded = true;
        }

        private void HashValidationStarted()
        {
            hashValidationInProgress = true;
        }

        public void SceneInitializationProgress(AssetBundleCreateRequest bundleRequest)
        {
            // After a download the bar continues from its halfway mark: 0.5 + progress / 1.8
            // reaches 1 at progress 0.9, and 0.45 gives 0.75. Without a download the whole bar
            // maps progress / 0.9, so 0.45 gives 0.5. Mathf.Min caps both at 1.
            if (bundleWasDownloaded)
            {
                LoadProgressSlider.material.SetFloat("_FillAmount", Mathf.Min(0.5f + bundleRequest.progress / 1.8f, 1));
            }
            else
            {
                LoadProgressSlider.material.SetFloat("_FillAmount", Mathf.Min(bundleRequest.progress / 0.9f, 1));
            }
        }

        private void Update()
        {
            // The fade-out waits until the greeting has been on screen for more than
            // MinimumGreetingViewTime.
            if (fadingOut && greetingViewTimer > MinimumGreetingViewTime)
            {
                float fade = Mathf.Clamp01(fadeoutTimer / FadeoutTime);
                // Activation comes on the first frame after fadeoutTimer drops below zero, about
                // FadeoutTime seconds after the greeting time is met. Clearing fadingOut means
                // AllowSceneActivation is called once per fade.
                if (fadeoutTimer < 0)
                {
                    fadingOut = false;
                    SceneManager.AllowSceneActivation();
                }

                fadeoutTimer -= Time.deltaTime;
            }
            if (!isConnecting)
            {
                greetingViewTimer += Time.deltaTime;
            }
        }

        private string CreateGreetingText()
        {
            // The stored nickname, or "Anonymous", fills the {0} placeholder of the chosen
            // template.
            string nickname = PlayerPrefs.HasKey("Avatar.Nickname") ? PlayerPrefs.GetString("Avatar.Nickname") : "Anonymous";

            string baseText = string.Empty;

            List<string> dayList = new List<string>();

            switch (DateTime.Now.ToLocalTime().DayOfWeek)
            {
                case DayOfWeek.Monday:
                    dayList = GreetingList.MondayGreetingText;
                    break;
                case DayOfWeek.Tuesday:
                    dayList = GreetingList.TuesdayGreetingText;
                    break;
                case DayOfWeek.Wednesday:
                    dayList = GreetingList.WednesdayGreetingText;
                    break;
                case DayOfWeek.Thursday:
                    dayList = GreetingList.ThursdayGreetingText;
                    break;
                case DayOfWeek.Friday:
                    dayList = GreetingList.FridayGreetingText;
                    break;
                case DayOfWeek.Saturday:
                    dayList = GreetingList.SaturdayGreetingText;
                    break;
                case DayOfWeek.Sunday:
                    dayList = GreetingList.SundayGreetingText;
                    break;
            }

            bool hasWeekdayGreetings = dayList.Count != 0;

            // The random value picks the pool: below 0.25 a generic greeting, below 0.5 a weekday
            // greeting, otherwise one for the current local hour. For example, 0.4 on a day with
            // no entries falls through to the hour list.
            float randomSelector = Random.Range(0f, 1f);

            if (randomSelector < 0.25)
            {
                baseText = GreetingList.GenericGreetingText[Random.Range(0, GreetingList.GenericGreetingText.Count)];
            }
            else if (randomSelector < 0.50 && hasWeekdayGreetings)
            {
                baseText = dayList[Random.Range(0, dayList.Count)];
            }
            else
            {
                if (DateTime.Now.ToLocalTime().TimeOfDay.Hours < 6)
                {
                    baseText = GreetingList.NightGreetingText[Random.Range(0, GreetingList.NightGreetingText.Count)];
                }
                else if (DateTime.Now.ToLocalTime().TimeOfDay.Hours < 12)
                {
                    baseText = GreetingList.MorningGreetingText[Random.Range(0, GreetingList.MorningGreetingText.Count)];
                }
                else if (DateTime.Now.ToLocalTime().TimeOfDay.Hours < 17)
                {
                    baseText = GreetingList.AfternoonGreetingText[Random.Range(0, GreetingList.AfternoonGreetingText.Count)];
                }
                else
                {
                    baseText = GreetingList.EveningGreetingText[Random.Range(0, GreetingList.EveningGreetingText.Count)];
                }
            }

            try
            {
                // A template whose placeholders need more than one argument makes string.Format
                // throw; the error is logged and "Greetings" is returned instead.
                return string.Format(baseText, nickname);
            }
            catch (Exception e)
            {
                Debug.Log($"LoadingSceneBehaviour:CreateGreetingText() : {e.Message}");
            }
            return "Greetings";
        }
    }


}
