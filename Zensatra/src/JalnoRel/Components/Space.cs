/*
 * Links messaging topics to room, scene and session events. It joins or leaves spaces on request,
 * reports space changes, scene loads and remaining session time, and runs at most one template
 * bundle download at a time. OnEnable and OnDisable subscribe and unsubscribe the same set of
 * listeners and events. DownloadTemplate and the SceneManager download callbacks share
 * currentlyDownloadedTemplateUrl: it is set when a download begins, checked before start and
 * progress events are reported, and cleared by the finish or failure callback. Progress messages
 * are throttled using downloadUpdated and downloadRate.
 */
using System;

using Zensatra.JalnoRel.UI;
using Zensatra.Managers;
using Zensatra.Network;

using Newtonsoft.Json;

using UnityEngine;


namespace Zensatra.JalnoRel.Components
{
    public class Space : MonoBehaviour
    {
        private const string JoinSpaceTopic = "Join space";
        private const string ReturnHomeTopic = "Return home";
        
        private const string RequestLeaveSpaceTopic = "Request return home";

        private const string GetCachedTemplateUrlsTopic = "Scene.GetCachedTemplateUrls";
        private const string DownloadTemplateTopic = "Scene.DownloadTemplate";
        private const string CancelTemplateDownloadTopic = "Scene.CancelTemplateDownload";

        private const string RequestJoinSpaceTopic = "Request join space";

        private const string ForceCurrentSpaceTopic = "Force current space";
        private const string SpaceChangeTopic = "Current space changed";
        private const string SpaceLoadedTopic = "Space loaded";

        private const string OpenExitDialogTopic = "Open exit dialog";

        private const string TimeRemainingTopic = "Remaining session time";

        private const string SetCachedTemplateUrlsTopic = "Space.SetCachedTemplateUrls";
        private const string SetTemplateDownloadStateTopic = "Space.SetTemplateDownloadState";

        /// <summary>
        /// Payload for SetTemplateDownloadStateTopic. In the messages sent here, status is
        /// "downloading", "finished" or "failed", and progress is a percentage from 0 to 100.
        /// </summary>
        private struct TemplateDownloadState
        {
            public string sceneUrl;
            public string status;
            public int progress;
            public string error;
        }

        /// <summary>
        /// Marked Serializable so JsonUtility can read it in JoinSpace. ForceCurrentSpace sends the
        /// same shape back.
        /// </summary>
        [Serializable]
        private struct JoinSpaceData
        {
            public RoomManager.Room room;
            public bool takeEveryone;
        }

        /// <summary>
        /// Non-null while a download started by DownloadTemplate is running. Null means no template
        /// download is being tracked.
        /// </summary>
        private string currentlyDownloadedTemplateUrl;

        /// <summary>
        /// Time.time of the last state message sent for the running download.
        /// </summary>
        private float downloadUpdated = 0;
        private const float downloadRate = 1f; // per second


        private void OnEnable()
        {
            Messaging.AddListener(JoinSpaceTopic, JoinSpace);
            Messaging.AddListener(ReturnHomeTopic, ReturnHome);

            Messaging.AddListener(RequestLeaveSpaceTopic, RespondToLeaveSpaceRequest);

            Messaging.AddListener(GetCachedTemplateUrlsTopic, GetCachedTemplateUrls);
            Messaging.AddListener(DownloadTemplateTopic, DownloadTemplate);
            Messaging.AddListener(CancelTemplateDownloadTopic, CancelTemplateDownload);

            Messaging.InitDataRequest += ForceCurrentSpace;

            RoomManager.OnRoomChanged += OnSpaceChanged;
            SceneManager.SceneLoaded += OnSceneLoaded;
            ZensatraManager<SessionClient>.Instance.OnSessionTimeChanged += OnSessionTimeChanged;

            SceneManager.DownloadStarted += OnTemplateDownloadStarted;
            SceneManager.DownloadProgress += OnTemplateDownloadProgress;
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(JoinSpaceTopic, JoinSpace);
            Messaging.RemoveListener(ReturnHomeTopic, ReturnHome);

            Messaging.RemoveListener(RequestLeaveSpaceTopic, RespondToLeaveSpaceRequest);

            Messaging.RemoveListener(GetCachedTemplateUrlsTopic, GetCachedTemplateUrls);
            Messaging.RemoveListener(DownloadTemplateTopic, DownloadTemplate);
            Messaging.RemoveListener(CancelTemplateDownloadTopic, CancelTemplateDownload);

            Messaging.InitDataRequest -= ForceCurrentSpace;

            RoomManager.OnRoomChanged -= OnSpaceChanged;
            SceneManager.SceneLoaded -= OnSceneLoaded;
            SceneManager.DownloadStarted -= OnTemplateDownloadStarted;
            SceneManager.DownloadProgress -= OnTemplateDownloadProgress;

            // Guarded by HasInstance so unsubscribing does not go through Instance when no session
            // client exists.
            if (ZensatraManager<SessionClient>.HasInstance)
            {
                ZensatraManager<SessionClient>.Instance.OnSessionTimeChanged -= OnSessionTimeChanged;
            }
        }

        /// <summary>
        /// Static entry point that sends the server key on RequestJoinSpaceTopic rather than
        /// entering the room directly.
        /// </summary>
        public static void RequestJoinSpace(string serverKey)
        {
            Messaging.Send(RequestJoinSpaceTopic, serverKey);
        }

        private void JoinSpace(string message)
        {
            JoinSpaceData data = JsonUtility.FromJson<JoinSpaceData>(message);

            // takeEveryone chooses EnterRoomAll over EnterRoom. A missing room only logs an error.
            if (data.room != null)
            {
                if (data.takeEveryone)
                {
                    RoomManager.EnterRoomAll(data.room);
                }
                else
                {
                    RoomManager.EnterRoom(data.room);
                }
            }
            else
            {
                Debug.LogError("Space::JoinSpace: Trying to join a null space!");
            }
        }

        private void ReturnHome(string message)
        {
            RoomManager.ExitRoom();

            UI.Tablet.Hide();
        }

        private void GetCachedTemplateUrls(string message)
        {
            var cachedTemplateUrls = SceneManager.GetUpToDateCachedBundleUrls();
            Messaging.Send(new Message<string[]> { topic = SetCachedTemplateUrlsTopic, args = cachedTemplateUrls });
        }

        /// <summary>
        /// The retry count is not read. Reports 0 percent and restarts the throttle timer, so the
        /// first progress message waits a full downloadRate.
        /// </summary>
        private void OnTemplateDownloadStarted(int retryCount)
        {
            if (currentlyDownloadedTemplateUrl == null)
            {
                return;
            }

            Messaging.Send(new Message<TemplateDownloadState> { topic = SetTemplateDownloadStateTopic,
                args = new TemplateDownloadState { sceneUrl = currentlyDownloadedTemplateUrl, status = "downloading", progress = 0, error = null } });

            downloadUpdated = Time.time;
        }

        private void OnTemplateDownloadProgress(float progress)
        {
            if (currentlyDownloadedTemplateUrl == null)
            {
                return;
            }

            // dt is the seconds since the last message. The loop sends one message for each whole
            // downloadRate elapsed and subtracts 1 per pass. For example, with 2.5 seconds elapsed
            // and progress 0.42, it sends two messages with progress 42: dt goes from 2.5 to 1.5,
            // then stops at 0.5. Under 1 second, nothing is sent.
            var dt = Time.time - downloadUpdated;
            while (dt >= downloadRate)
            {
                Messaging.Send(new Message<TemplateDownloadState> { topic = SetTemplateDownloadStateTopic,
                    args = new TemplateDownloadState { sceneUrl = currentlyDownloadedTemplateUrl, status = "downloading", progress = (int)(progress * 100), error = null } });

                downloadUpdated = Time.time;
                dt--;
            }

        }

        private void DownloadTemplate(string message)
        {
            // The payload is a JSON string literal, so it is deserialized to get the bare URL.
            var sceneUrl = JsonConvert.DeserializeObject<string>(message);

            // Only one template download is tracked. A second request while one runs is dropped
            // with a warning and gets no state message.
            if (currentlyDownloadedTemplateUrl != null)
            {
                Debug.LogWarning("Space::DownloadTemplate: Already downloading another template!");
                return;
            }

            Debug.Log($"Downloading template from url ${sceneUrl}");
            currentlyDownloadedTemplateUrl = sceneUrl;

            // Both callbacks report the final state using the URL captured from this call, then
            // clear currentlyDownloadedTemplateUrl so the next DownloadTemplate can proceed.
            SceneManager.DownloadBundle(sceneUrl, 0,
                () =>
                {
                    Messaging.Send(new Message<TemplateDownloadState> { topic = SetTemplateDownloadStateTopic,
                        args = new TemplateDownloadState { sceneUrl = sceneUrl, status = "finished", progress = 100, error = null } });

                    currentlyDownloadedTemplateUrl = null;
                },
                (error) =>
                {
                    Messaging.Send(new Message<TemplateDownloadState> { topic = SetTemplateDownloadStateTopic,
                        args = new TemplateDownloadState { sceneUrl = sceneUrl, status = "failed", progress = 0, error = error } });

                    currentlyDownloadedTemplateUrl = null;
                },
                true);
        }

        private void CancelTemplateDownload(string message)
        {
        }

        /// <summary>
        /// Sends the room's server key, or null when the room is null.
        /// </summary>
        private void OnSpaceChanged(RoomManager.Room room)
        {
            Messaging.Send(SpaceChangeTopic, room != null ? room.serverKey : null);
        }

        /// <summary>
        /// UI scene loads are ignored. Only other scenes produce SpaceLoadedTopic.
        /// </summary>
        private void OnSceneLoaded(bool isUIScene)
        {
            if (isUIScene)
            {
                return;
            }

            Messaging.Send(SpaceLoadedTopic, (string)null);
        }

        /// <summary>
        /// A leave request is answered by asking for the exit dialog. The room is not left here.
        /// </summary>
        private void RespondToLeaveSpaceRequest(string message)
        {
            Messaging.Send(OpenExitDialogTopic, (string)null);
        }

        private void OnSessionTimeChanged(int timeInMillis)
        {
            Messaging.Send(TimeRemainingTopic, timeInMillis);
        }

        /// <summary>
        /// Answers an init data request with the current room, always with takeEveryone set to
        /// false.
        /// </summary>
        private void ForceCurrentSpace()
        {
            RoomManager.Room room = RoomManager.Current;

            Messaging.Send(new Message<JoinSpaceData> { topic = ForceCurrentSpaceTopic, args = new JoinSpaceData { room = room, takeEveryone = false } });
        }
    }
}
