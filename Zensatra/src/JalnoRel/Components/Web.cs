/*
 * Routes JSON messages on named topics to web view UI instances kept by control id, and sends the
 * events those instances raise back out as JSON messages on other topics. Instances join through
 * Register, which adds them to the instance table and the downloaded-file table and subscribes to
 * their events; Unregister reverses this. Downloads an instance reports are recorded per instance,
 * so a later import message can send the file to team files, to the space, or to both, with
 * progress states reported along the way. File selection requests from a page wait in the uploads
 * table until a device file browser choice, a batch of team-file downloads or a cancel message
 * resolves them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Zensatra.Avatars;
using Zensatra.Managers;
using Zensatra.Media.Objects;
using Zensatra.Objects;
using Zensatra.Platforms;
using Zensatra.Protocol.Proto;
using Zensatra.Utils;
using Zensatra.JalnoRel.UI;
using Newtonsoft.Json;
using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Vuplex.WebView;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.JalnoRel.Components
{
    /// <summary>
    /// Single manager reached through Instance by the static entry points at the end of the class.
    /// Message listeners exist only while the component is enabled, and the downloads folder is
    /// emptied once on Awake.
    /// </summary>
    public class Web : ZensatraManager<Web>
    {
        // Messages
        private const string CloseTopic = "WebControl.Close";
        /// <summary>
        /// Incoming topics handled by the listeners attached in OnEnable. Every payload is JSON
        /// whose instanceId string GetInstanceId or the handler parses as an integer control id.
        /// </summary>
        private const string SetContentVisibilityTopic = "WebControl.SetContentVisibility";
        private const string ShowContentTopic = "WebControl.ShowContent";
        private const string HideContentTopic = "WebControl.HideContent";
        private const string DetachContentTopic = "WebControl.DetachContent";
        private const string GoBackTopic = "WebControl.GoBack";
        private const string GoForwardTopic = "WebControl.GoForward";
        private const string ReloadTopic = "WebControl.Reload";
        private const string ZoomInTopic = "WebControl.ZoomIn";
        private const string ZoomOutTopic = "WebControl.ZoomOut";
        private const string CaptureScreenshotTopic = "WebControl.CaptureScreenshot";
        private const string OpenUrlTopic = "WebControl.OpenUrl";
        private const string SetKeyboardActiveTopic = "WebControl.SetKeyboardActive";
        private const string SetPresentationActiveTopic = "WebControl.SetPresentationActive";
        private const string ReceiveSpeechRecognitionStateTopic = "WebControl.SpeechRecognitionState";
        private const string WebStateRequestTopic = "WebControl.WebStateRequest";                       

        // Callbacks
        private const string ContentSelectTopic = "WebControl.ContentSelect";
        /// <summary>
        /// Outgoing topics sent by the instance event handlers further down, each carrying the
        /// control id converted back to a string.
        /// </summary>
        private const string ControlSelectTopic = "WebControl.ControlSelect";
        private const string SetStateTopic = "WebControl.SetState";
        private const string SetNavigationTopic = "WebControl.SetNavigation";
        private const string SetSpeechRecognitionActiveTopic = "WebControl.SetSpeechRecognitionActive";
        private const string CaptureScreenshotActiveTopic = "WebControl.CaptureScreenshotActive";
        private const string HideDialog = "WebControl.HideDialog";

        // Download
        private const string DownloadStartedTopic = "WebControl.DownloadStarted";
        /// <summary>
        /// Download and import topics: DownloadStarted, SetDownloadState and SetImportState go out,
        /// while CancelFileImport and ImportDownloadedFile come in.
        /// </summary>
        private const string SetDownloadStateTopic = "WebControl.SetDownloadState";
        private const string CancelFileImportTopic = "WebControl.CancelFileImport";
        private const string ImportDownloadedFileTopic = "WebControl.ImportDownloadedFile";
        private const string SetImportStateTopic = "WebControl.SetImportState";

        // Upload
        private const string SetUploadStateTopic = "WebControl.SetUploadState";
        /// <summary>
        /// Upload topics: SetUploadState goes out, and the other three come in and act on the
        /// pending request stored in uploads.
        /// </summary>
        private const string OpenDeviceFileBrowserTopic = "WebControl.OpenDeviceFileBrowser";
        private const string UploadTeamFilesTopic = "WebControl.UploadTeamFiles";
        private const string CancelFileUploadTopic = "WebControl.CancelFileUpload";

        // Structures
        private struct VisibilityMessage
        {
            /// <summary>
            /// In these message structs instanceId is a string that handlers turn into an int with
            /// int.Parse, so a missing or non-numeric value throws before any lookup.
            /// </summary>
            public string instanceId;
            public bool visible;
        }

        private struct TitleMessage
        {
            public string instanceId;
            public string title;
        }

        private struct DetachMessage
        {
            /// <summary>
            /// When present is true, the newly created control view enters presentation mode right
            /// after the content is attached to it.
            /// </summary>
            public bool present;
            public string instanceId;
            /// <summary>
            /// Handed unchanged to AttachContent on the new instance.
            /// </summary>
            public string controlSearchParams;
        }

        private struct StateMessage
        {
            public string instanceId;
            public WebviewState state;
        }

        private struct SimpleMessage
        {
            public string instanceId;
        }

        private struct NavigationMessage
        {
            public string instanceId;
            public WebViewNavigation navigation;
        }

        private struct SpeechRecognitionMessage
        {
            public string instanceId;
            public bool active;
        }

        private struct CaptureScreenshotMessage
        {
            public string instanceId;
            public string teamId;
        }

        private struct CaptureScreenshotActiveMessage
        {
            public string instanceId;
            public bool active;
        }

        private struct DownloadStartedMessage
        {
            public string instanceId;
            /// <summary>
            /// Holds the local file path from the download event, not a web address, and is the key
            /// into the per-instance fileInfos map.
            /// </summary>
            public string fileUrl;
        }

        private struct DownloadStateMessage
        {
            public string instanceId;
            public string fileUrl;
            public DownloadState state;
        }

        private struct ImportDownloadedFileMessage
        {
            public string instanceId;
            public string fileUrl;
            /// <summary>
            /// importToFiles and serverKey together choose the branch ImportFile takes: files only,
            /// files then space, or space only.
            /// </summary>
            public bool importToFiles;
            public string teamId;
            /// <summary>
            /// A non-empty serverKey is the only thing that turns on the space import step.
            /// </summary>
            public string serverKey;
        }

        private struct FileImportStateMessage
        {
            public string instanceId;
            public string fileUrl;
            public FileImportState state;
        }

        private struct CancelImportMessage
        {
            public string instanceId;
            public string fileUrl;
        }

        private struct FileUploadMessage
        {
            public string instanceId;
            /// <summary>
            /// Each item is fetched into the downloads folder by DownloadFromTeamFilesAsync before
            /// the pending upload continues.
            /// </summary>
            public TeamFileDownloadInfo[] items;
        }

        private struct FileUploadStateMessage
        {
            public string instanceId;
            public FileUploadState state;
        }

        private struct UrlMessage
        {
            public string instanceId;
            public string url;
        }

        private struct KeyboardMessage
        {
            public string instanceId;
            public bool active;
            /// <summary>
            /// Passed as given to the UI instance's SetKeyboardActive together with active.
            /// </summary>
            public float delayInSeconds;
        }

        private struct PresentationMessage
        {
            public string instanceId;
            public bool active;
        }

        private struct TeamFileDownloadInfo
        {
            /// <summary>
            /// Used as the local file name, so GetDownloadPath rejects it when it resolves outside
            /// the downloads folder.
            /// </summary>
            public string name;
            public string signedUrl;
            public ulong fileSize;
        }

        private struct FileInfo
        {
            /// <summary>
            /// This nested FileInfo hides System.IO.FileInfo inside the class, so FileInfo here
            /// means this struct. fileSizeBytes is set to 0 wherever the struct is built.
            /// </summary>
            public string fileName;
            public string fileType;
            public ulong fileSizeBytes;
        }

        private struct DownloadState
        {
            public FileInfo fileInfo;
            /// <summary>
            /// Holds the name of the event's ProgressChangeType value as text. progress is the
            /// event's fraction scaled to 0–100.
            /// </summary>
            public string status;
            public int progress;
        }

        private enum ImportableFileType
        {
            /// <summary>
            /// None makes ImportFileToSpace report "File type is not importable".
            /// </summary>
            None,
            Image,
            Model,
        }

        private enum FileImportStatus
        {
            /// <summary>
            /// A files-and-space import goes ImportingToFiles, then ImportingToSpace, then
            /// Finished, and can end in Failed at either stage.
            /// </summary>
            ImportingToSpace,
            ImportingToFiles,
            Finished,
            Failed,
        }

        private struct FileImportState
        {
            public FileImportStatus status;
            /// <summary>
            /// Both progress values run from 0 to 100. A value of -1 marks the stage that failed,
            /// and a stage that does not run stays at 0.
            /// </summary>
            public int spaceImportProgress;
            public int filesImportProgress;
            public string error;
        }

        private enum FileUploadStatus
        {
            /// <summary>
            /// WaitingForFiles is sent when a page asks for files. Both a completed and a cancelled
            /// selection are reported as Finished.
            /// </summary>
            WaitingForFiles,
            Uploading,
            Finished,
            Failed,
        }

        private struct FileUploadState
        {
            public FileUploadStatus status;
            /// <summary>
            /// multipleAllowed and acceptFilters are filled in only for the WaitingForFiles state,
            /// copied from the page's selection request.
            /// </summary>
            public bool multipleAllowed;
            public string[] acceptFilters;
            public string error;
        }

        // UI
        [SerializeField] private Zensatra.JalnoRel.UI.Web webUIPrefab;

        // Private Variables

        private Dictionary<int, Zensatra.JalnoRel.UI.Web> instances = new Dictionary<int, Zensatra.JalnoRel.UI.Web>();
        /// <summary>
        /// Maps each control id to the downloaded files recorded for it, keyed by local file path.
        /// RegisterInternal creates the inner map and UnregisterInternal drops it, so download
        /// events must come from registered instances, because the outer indexer throws on an
        /// unknown id.
        /// </summary>
        private Dictionary<int, Dictionary<string, FileInfo>> fileInfos = new Dictionary<int, Dictionary<string, FileInfo>>();
        /// <summary>
        /// Holds the latest file selection request per control id. A newer request for the same id
        /// replaces the stored one.
        /// </summary>
        private Dictionary<int, FileSelectionEventArgs> uploads = new Dictionary<int, FileSelectionEventArgs>();

        // Unity Lifetime

        protected override void Awake()
        {
            base.Awake();

            // Removes files left in the downloads folder before this session handles any download.
            ClearDownloadsFolder();
        }

        private void OnEnable()
        {
            Messaging.AddListener(CloseTopic, Close);
            Messaging.AddListener(SetContentVisibilityTopic, SetContentVisibility);
            Messaging.AddListener(ShowContentTopic, ShowContent);
            Messaging.AddListener(HideContentTopic, HideContent);
            // The detach topic goes to the string overload of CreateControlView, which moves
            // content out of an existing control.
            Messaging.AddListener(DetachContentTopic, CreateControlView);
            Messaging.AddListener(GoBackTopic, GoBack);
            Messaging.AddListener(GoForwardTopic, GoForward);
            Messaging.AddListener(ReloadTopic, Reload);
            Messaging.AddListener(ZoomInTopic, ZoomIn);
            Messaging.AddListener(ZoomOutTopic, ZoomOut);
            Messaging.AddListener(CaptureScreenshotTopic, TakeScreenshot);
            Messaging.AddListener(OpenUrlTopic, OpenUrl);
            Messaging.AddListener(SetKeyboardActiveTopic, SetKeyboardActive);
            Messaging.AddListener(SetPresentationActiveTopic, SetPresentationActive);
            Messaging.AddListener(CancelFileImportTopic, CancelFileImport);
            Messaging.AddListener(ImportDownloadedFileTopic, ImportDownloadedFile);
            Messaging.AddListener(OpenDeviceFileBrowserTopic, OpenDeviceFileBrowser);
            Messaging.AddListener(UploadTeamFilesTopic, UploadTeamFiles);
            Messaging.AddListener(CancelFileUploadTopic, CancelFileUpload);
            Messaging.AddListener(WebStateRequestTopic, WebStateRequest);
            // Start and stop both re-send the state of every instance with content, so one handler
            // serves both events.
            MediaManager.PresentationStart += OnPresentationEvent;
            MediaManager.PresentationStop += OnPresentationEvent;
        }

        private void OnDisable()
        {
            // Removes the same method groups added in OnEnable, which keeps handlers from piling
            // up across enable cycles.
            Messaging.RemoveListener(CloseTopic, Close);
            Messaging.RemoveListener(SetContentVisibilityTopic, SetContentVisibility);
            Messaging.RemoveListener(ShowContentTopic, ShowContent);
            Messaging.RemoveListener(HideContentTopic, HideContent);
            Messaging.RemoveListener(DetachContentTopic, CreateControlView);
            Messaging.RemoveListener(GoBackTopic, GoBack);
            Messaging.RemoveListener(GoForwardTopic, GoForward);
            Messaging.RemoveListener(ReloadTopic, Reload);
            Messaging.RemoveListener(ZoomInTopic, ZoomIn);
            Messaging.RemoveListener(ZoomOutTopic, ZoomOut);
            Messaging.RemoveListener(CaptureScreenshotTopic, TakeScreenshot);
            Messaging.RemoveListener(OpenUrlTopic, OpenUrl);
            Messaging.RemoveListener(SetKeyboardActiveTopic, SetKeyboardActive);
            Messaging.RemoveListener(SetPresentationActiveTopic, SetPresentationActive);
            Messaging.RemoveListener(CancelFileImportTopic, CancelFileImport);
            Messaging.RemoveListener(ImportDownloadedFileTopic, ImportDownloadedFile);
            Messaging.RemoveListener(OpenDeviceFileBrowserTopic, OpenDeviceFileBrowser);
            Messaging.RemoveListener(UploadTeamFilesTopic, UploadTeamFiles);
            Messaging.RemoveListener(CancelFileUploadTopic, CancelFileUpload);
            Messaging.RemoveListener(WebStateRequestTopic, WebStateRequest);
            MediaManager.PresentationStart -= OnPresentationEvent;
            MediaManager.PresentationStop -= OnPresentationEvent;
        }

        // Messaging
        private void Close(string message)
        {
            // Messages for an unknown control id are ignored without a log.
            if (TryGetControl(message, out var web))
            {
                web.Close();
            }
        }

        private void ShowContent(string message)
        {
            if (TryGetControl(message, out var web))
            {
                web.ShowContent();
            }
        }

        private void HideContent(string message)
        {
            if (TryGetControl(message, out var web))
            {
                web.HideContent();
            }
        }

        private void SetContentVisibility(string message)
        {
            // The payload is parsed twice, here for visible and again inside TryGetControl for the
            // id.
            var visibilityMessage = JsonConvert.DeserializeObject<VisibilityMessage>(message);

            if (TryGetControl(message, out var web))
            {
                if (visibilityMessage.visible)
                {
                    web.ShowContent();
                }
                else
                {
                    web.HideContent();
                }
            }
        }

        private void CreateControlView(string message)
        {
            // Moves the content out of an existing control into a newly spawned UI placed by
            // GetSpawnPositionAndRotation. The source must be registered, or nothing happens.
            if (!TryGetControl(message, out var web)) return;

            Debug.Log("Web::CreateControlView: " + message);

            var detachMessage = JsonConvert.DeserializeObject<DetachMessage>(message);

            var instance = CreateWebUI();

            // Move the content to the new instance
            var content = web.DetachContent();
            // The object returned by DetachContent is what ties the content to the new instance,
            // together with the search params from the message.
            instance.AttachContent(content, detachMessage.controlSearchParams);

            if (detachMessage.present)
            {
                instance.SetPresentationActive(true);
            }
        }

        /// <summary>
        /// Spawns a new control view for a content id with no search params.
        /// OpenControlViewInternal uses it when no instance shows that content yet.
        /// </summary>
        private void CreateControlView(int webId)
        {
            Debug.Log(string.Format("Web::CreateControlView: {0}", webId));

            var instance = CreateWebUI();
            instance.AttachContent(webId, null);
        }

        /// <summary>
        /// Reuses an instance that already shows the content and moves it to the current spawn
        /// pose; otherwise it creates a new view for the content.
        /// </summary>
        private void OpenControlViewInternal(int webContentId)
        {
            Debug.Log(string.Format("Web::OpenControlView: {0}", webContentId));

            if (!TryGetContent(webContentId, out var instance))
            {
                CreateControlView(webContentId);
                return;
            }

            GetSpawnPositionAndRotation(out var spawnerPosition, out var spawnerRotation);
            instance.transform.SetPositionAndRotation(spawnerPosition, spawnerRotation);
        }

        private void GoBack(string message)
        {
            if (TryGetControl(message, out var web))
            {
                web.GoBack();
            }
        }

        private void GoForward(string message)
        {
            if (TryGetControl(message, out var web))
            {
                web.GoForward();
            }

        }

        private void Reload(string message)
        {
            if (TryGetControl(message, out var web))
            {
                web.Reload();
            }
        }

        private void ZoomIn(string message)
        {
            if (TryGetControl(message, out var web))
            {
                web.ZoomIn();
            }
        }

        private void ZoomOut(string message)
        {
            if (TryGetControl(message, out var web))
            {
                web.ZoomOut();
            }
        }

        private void TakeScreenshot(string message)
        {
            // Looks the id up in instances directly instead of through TryGetControl, which gives
            // the same result for a registered id.
            var info = JsonConvert.DeserializeObject<CaptureScreenshotMessage>(message);
            if (instances.TryGetValue(
                int.Parse(info.instanceId),
                out var source)
            )
            {
                CaptureScreenshot(source, info.teamId);
            }
        }

        private void OpenUrl(string message)
        {
            var info = JsonConvert.DeserializeObject<UrlMessage>(message);
            if (instances.TryGetValue(
                int.Parse(info.instanceId),
                out var web)
            )
            {
                web.LoadUrl(info.url);
            }
        }

        private void SetKeyboardActive(string message)
        {
            var info = JsonConvert.DeserializeObject<KeyboardMessage>(message);
            if (instances.TryGetValue(
                int.Parse(info.instanceId),
                out var web)
            )
            {
                web.SetKeyboardActive(info.active, info.delayInSeconds);
            }
        }

        private void SetPresentationActive(string message)
        {
            var info = JsonConvert.DeserializeObject<PresentationMessage>(message);
            var id = int.Parse(info.instanceId);

            // Unlike the other handlers, an unknown id here is logged as an error.
            if (instances.TryGetValue(id, out var web))
            {
                web.SetPresentationActive(info.active);
                return;
            }

            Debug.LogError("Web::SetPresentationActive: Uknown instanceId " + id);
        }

        private void CancelFileImport(string message)
        {
            // Only forgets the recorded download, so a later space import of that path reports it
            // as not found. The file on disk stays.
            if (!TryGetControl(message, out _)) return;

            var info = JsonConvert.DeserializeObject<CancelImportMessage>(message);
            RemoveFile(info.instanceId, info.fileUrl);
        }

        /// <summary>
        /// Reports capture as active, captures a PNG, then stores it twice: once at the image-asset
        /// path for the team and once as a team file written from a local copy. The active flag is
        /// cleared when the team-file store succeeds or fails.
        /// </summary>
        private void CaptureScreenshot(Zensatra.JalnoRel.UI.Web source, string teamId)
        {
            Debug.LogError(string.Format("Web::CaptureScreenshot: {0}, teamId {1}", source.ControlId, teamId));

            SendCaptureScreenshotState(source.ControlId, true);

            var task = source.CaptureScreenshot();
            // The continuation may run off Unity's main thread, so the storage and file work below
            // is sent back through Dispatcher.RunOnMainThread.
            task.ContinueWith(t =>
            {
                // Result rethrows if the capture task faulted, so the code after it runs only with
                // PNG bytes in hand.
                var pngData = t.Result;

                Dispatcher.RunOnMainThread(() =>
                {
                    var imagePath = ImageAsset.GetImagePath(teamId, ImageType.Png);
                    AWSManager.Instance.StoreObject(imagePath, pngData,
                        successCallback: null, failedCallback: error => { Debug.LogError("Web::CaptureScreenshot: Failed to fetch image, error " + error); });

                    try
                    {
                        var time = DateTime.Now;
                        // The name carries only a six-digit yyMMdd stamp, so captures on the same
                        // day use one path, and WriteAllBytes overwrites the earlier file.
                        var fileName = "WebScreenshot_" + time.ToString("yyMMdd") + ".png";
                        var outputPath = UnityEngine.Application.persistentDataPath + "/" + fileName;

                        var successful = true;

                        // WRITE
                        System.IO.File.WriteAllBytes(outputPath, pngData);

                        TeamFilesManager.StoreObject(
                            teamId,
                            outputPath,
                            successful,
                            successCallback: statusItemId => { SendCaptureScreenshotState(source.ControlId, false); },
                            progressCallback: progress => { },
                            failedCallback: error =>
                            {
                                Debug.LogError("Web::CaptureScreenshot: Failed to store object, error " + error);
                                SendCaptureScreenshotState(source.ControlId, false);
                            }
                        );

                    }
                    catch (Exception ex)
                    {
                        Debug.LogError("Web::CaptureScreenshot: Failed to store picture, error " + ex.Message);
                    }
                });
            });
        }

        private void SendCaptureScreenshotState(int instanceId, bool active)
        {
            Messaging.Send(
                new Message<CaptureScreenshotActiveMessage> { topic = CaptureScreenshotActiveTopic,
                    args = new CaptureScreenshotActiveMessage { instanceId = instanceId.ToString(), active = active } });
        }

        /// <summary>
        /// Relays every import state to the page on SetImportState. A Finished state also drops the
        /// recorded download, so the same path cannot be imported into the space a second time.
        /// </summary>
        private void ImportDownloadedFile(string message)
        {
            if (!TryGetControl(message, out _)) return;

            var importMessage = JsonConvert.DeserializeObject<ImportDownloadedFileMessage>(message);
            ImportFile(importMessage,
                state =>
                {
                    Messaging.Send(new Message<FileImportStateMessage>
                    {
                        topic = SetImportStateTopic,
                        args = new FileImportStateMessage
                        {
                            instanceId = importMessage.instanceId,
                            fileUrl = importMessage.fileUrl,
                            state = state
                        }
                    });
                    if (state.status == FileImportStatus.Finished)
                    {
                        RemoveFile(importMessage.instanceId, importMessage.fileUrl);
                    }
                });
        }

        /// <summary>
        /// Needs a pending selection request for the control. Choosing files passes the chosen
        /// paths on, and cancelling cancels the request. Both outcomes report Finished, and only
        /// the success path hides the file dialog.
        /// </summary>
        private void OpenDeviceFileBrowser(string message)
        {
            if (!TryGetControl(message, out _)) return;

            var simpleMessage = JsonConvert.DeserializeObject<SimpleMessage>(message);
            var parsedId = int.Parse(simpleMessage.instanceId);

            // Without a stored request nothing can receive paths, so the page is told Failed
            // instead.
            if (!uploads.ContainsKey(parsedId))
            {
                Messaging.Send(new Message<FileUploadStateMessage>
                {
                    topic = SetUploadStateTopic,
                    args = new FileUploadStateMessage
                    {
                        instanceId = simpleMessage.instanceId,
                        state = new FileUploadState()
                        {
                            status = FileUploadStatus.Failed,
                            error = "No pending upload",
                        }
                    }
                });

                return;
            }

            JalnoRel.UI.Tablet.ShowLoadFileDialog(
                onSuccess: (string[] paths) =>
                {
                    JalnoRel.UI.Tablet.HideFileDialog();
                    // Hands the chosen device paths to the page's stored selection request.
                    uploads[parsedId].Continue(paths);

                    Messaging.Send(new Message<FileUploadStateMessage>
                    {
                        topic = SetUploadStateTopic,
                        args = new FileUploadStateMessage
                        {
                            instanceId = simpleMessage.instanceId,
                            state = new FileUploadState()
                            {
                                status = FileUploadStatus.Finished,
                            }
                        }
                    });
                },
                onCancel: () =>
                {
                    uploads[parsedId].Cancel();

                    Messaging.Send(new Message<FileUploadStateMessage>
                    {
                        topic = SetUploadStateTopic,
                        args = new FileUploadStateMessage
                        {
                            instanceId = simpleMessage.instanceId,
                            state = new FileUploadState()
                            {
                                status = FileUploadStatus.Finished,
                            }
                        }
                    });
                });
        }

        /// <summary>
        /// Downloads the listed team files into the downloads folder at the same time and then
        /// completes the pending selection with their local paths. If any download yields null, the
        /// whole request is cancelled and reported as Failed.
        /// </summary>
        private async void UploadTeamFiles(string message)
        {
            if (!TryGetControl(message, out _)) return;

            var uploadMessage = JsonConvert.DeserializeObject<FileUploadMessage>(message);
            var parsedId = int.Parse(uploadMessage.instanceId);

            if (!uploads.ContainsKey(parsedId))
            {
                Messaging.Send(new Message<FileUploadStateMessage>
                {
                    topic = SetUploadStateTopic,
                    args = new FileUploadStateMessage
                    {
                        instanceId = uploadMessage.instanceId,
                        state = new FileUploadState()
                        {
                            status = FileUploadStatus.Failed,
                            error = "No pending upload",
                        }
                    }
                });

                return;
            }
            
            Messaging.Send(new Message<FileUploadStateMessage>
            {
                topic = SetUploadStateTopic,
                args = new FileUploadStateMessage
                {
                    instanceId = uploadMessage.instanceId,
                    state = new FileUploadState()
                    {
                        status = FileUploadStatus.Uploading,
                    }
                }
            });

            uploadMessage.items.ForEach(item =>
            {
                Debug.Log($"Web::UploadTeamFiles: Team file upload requested: {item.signedUrl}, size = {item.fileSize}");
            });

            // Task.WhenAll keeps input order, so for items [a, b] the result holds a's path then
            // b's path, with null where a download failed.
            var localUrls = await Task.WhenAll(uploadMessage.items.Select(item => DownloadFromTeamFilesAsync(item.name, item.signedUrl, item.fileSize)));
            localUrls.ForEach(url =>
            {
                Debug.Log($"Web::UploadTeamFiles: Uploading file {url}");
            });

            // One failed item cancels the whole selection rather than passing on a partial set of
            // files.
            if (localUrls.Any(url => url == null))
            {
                uploads[parsedId].Cancel();

                Messaging.Send(new Message<FileUploadStateMessage>
                {
                    topic = SetUploadStateTopic,
                    args = new FileUploadStateMessage
                    {
                        instanceId = uploadMessage.instanceId,
                        state = new FileUploadState()
                        {
                            status = FileUploadStatus.Failed,
                            error = "Download failed",
                        }
                    }
                });

                return;
            }

            uploads[parsedId].Continue(localUrls);

            Messaging.Send(new Message<FileUploadStateMessage>
            {
                topic = SetUploadStateTopic,
                args = new FileUploadStateMessage
                {
                    instanceId = uploadMessage.instanceId,
                    state = new FileUploadState()
                    {
                        status = FileUploadStatus.Finished,
                    }
                }
            });
        }

        /// <summary>
        /// Cancels a stored request if one exists, then reports Finished either way, even when
        /// nothing was pending.
        /// </summary>
        private void CancelFileUpload(string message)
        {
            if (!TryGetControl(message, out _)) return;

            var info = JsonConvert.DeserializeObject<SimpleMessage>(message);
            var parsedId = int.Parse(info.instanceId);

            if (uploads.ContainsKey(parsedId))
            {
                uploads[parsedId].Cancel();
            }

            Messaging.Send(new Message<FileUploadStateMessage>
            {
                topic = SetUploadStateTopic,
                args = new FileUploadStateMessage
                {
                    instanceId = info.instanceId,
                    state = new FileUploadState()
                    {
                        status = FileUploadStatus.Finished,
                    }
                }
            });
        }

        /// <summary>
        /// Re-sends the control's current state on SetState, the same way a StateChanged event from
        /// the instance would.
        /// </summary>
        private void WebStateRequest(string message)
        {
            if (!TryGetControl(message, out var web)) return;

            var webId = web.ControlId;
            var state = web.GetState();
            Debug.Log(string.Format("Web::WebStateRequest: {0}, state {1}", webId, state));
            OnStateChanged(webId, state);
        }

        /// <summary>
        /// presentationId is only logged. Every instance whose content is set has its state
        /// re-sent, because presentation start or stop can change that state.
        /// </summary>
        private void OnPresentationEvent(string presentationId)
        {
            Debug.Log("OnPresentationEvent: " + presentationId);

            foreach (var item in instances)
            {
                var web = item.Value;
                if (web.ContentSet)
                {
                    OnStateChanged(item.Key, web.GetState());
                }
            }
        }

        // Helper methods
        private bool TryGetControl(string message, out Zensatra.JalnoRel.UI.Web web)
        {
            // Parsing happens before the lookup, so malformed JSON or a non-numeric id throws
            // instead of returning false.
            web = null;

            var instanceId = GetInstanceId(message);
            if (instances?.TryGetValue(instanceId, out web) ?? false)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans the instances one by one and returns the first whose ContentId matches, skipping
        /// null entries. The out value is meaningful only when the method returns true.
        /// </summary>
        private bool TryGetContent(int contentId, out Zensatra.JalnoRel.UI.Web web)
        {
            web = null;
            foreach (var entry in instances)
            {
                web = entry.Value;

                if (web == null)
                {
                    Debug.LogError("Web::TryGetContent: Null instance found!");
                    continue;
                }

                if (web.ContentId == contentId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing if the control or the path is not recorded.
        /// </summary>
        private void RemoveFile(string instanceId, string fileUrl)
        {
            var parsedId = int.Parse(instanceId);

            if (fileInfos.ContainsKey(parsedId) && fileInfos[parsedId].ContainsKey(fileUrl))
            {
                fileInfos[parsedId].Remove(fileUrl);
            }
        }

        /// <summary>
        /// Checks the MIME type first: JPEG and PNG are images, and the STL type is a model. For
        /// application/octet-stream it falls back to a case-sensitive extension check, so "x.glb"
        /// gives Model while "x.GLB" gives None.
        /// </summary>
        private ImportableFileType GetImportableFileType(string fileUrl, FileInfo info)
        {
            if (info.fileType == "image/jpeg" || info.fileType == "image/png")
            {
                return ImportableFileType.Image;
            }
            else if (info.fileType == "application/vnd.ms-pki.stl")
            {
                return ImportableFileType.Model;
            }

            var extension = Path.GetExtension(fileUrl);
            if (info.fileType == "application/octet-stream")
            {
                if (extension == ".fbx" || extension == ".glb" || extension == ".obj" || extension == ".stl" || extension == ".ply" || extension == ".3mf" || extension == ".gltf")
                {
                    return ImportableFileType.Model;
                }
            }

            return ImportableFileType.None;
        }

        /// <summary>
        /// Looks up the recorded download for the control and path, classifies it, then passes the
        /// whole re-serialized import message to TeamFile.Instance as an image import or a model
        /// load. onSuccess is invoked as soon as that call returns.
        /// </summary>
        private void ImportFileToSpace(ImportDownloadedFileMessage importMessage, Action onSuccess, Action<string> onError)
        {
            var parsedId = int.Parse(importMessage.instanceId);

            // Fails when the control has no download map, for example after Unregister removed it.
            if (fileInfos == null || !fileInfos.TryGetValue(parsedId, out var infoDict))
            {
                onError?.Invoke(string.Format("Importable files not found for webview ID {0}", parsedId));
                return;
            }

            if (!infoDict.TryGetValue(importMessage.fileUrl, out var fileInfo))
            {
                onError?.Invoke(string.Format("Importable file {0} not found for webview ID {1}", importMessage.fileUrl, parsedId));
                return;
            }

            var importableType = GetImportableFileType(importMessage.fileUrl, fileInfo);

            // reserialize
            var data = JsonConvert.SerializeObject(importMessage);

            // Only the two importable kinds proceed; any other result is reported through onError.
            switch (importableType)
            {
                case ImportableFileType.Image:
                    TeamFile.Instance.CallImportImage(data);
                    onSuccess?.Invoke();
                    break;
                case ImportableFileType.Model:
                    TeamFile.Instance.CallLoadModel(data);
                    onSuccess?.Invoke();
                    break;
                default:
                    onError?.Invoke("File type is not importable");
                    break;
            }
        }

        /// <summary>
        /// Checks that the path exists on disk and that a team id is present, then runs one of
        /// three branches. With importToFiles it stores to team files and, if serverKey is set,
        /// imports into the space afterwards. Without it, a non-empty serverKey does a space-only
        /// import; with neither, no further state is sent.
        /// </summary>
        private void ImportFile(ImportDownloadedFileMessage importMessage, Action<FileImportState> onStateChange)
        {
            // Validate message
            if (string.IsNullOrEmpty(importMessage.fileUrl) || !File.Exists(importMessage.fileUrl))
            {
                onStateChange?.Invoke(new FileImportState()
                {
                    status = FileImportStatus.Failed,
                    spaceImportProgress = 0,
                    filesImportProgress = 0,
                    error = "Invalid file path",
                });

                return;
            }

            if (string.IsNullOrEmpty(importMessage.teamId))
            {
                onStateChange?.Invoke(new FileImportState()
                {
                    status = FileImportStatus.Failed,
                    spaceImportProgress = 0,
                    filesImportProgress = 0,
                    error = "Missing team ID",
                });

                return;
            }

            // Import to files
            if (importMessage.importToFiles)
            {
                // An initial state is sent before upload progress starts, so the page shows the
                // stage at once.
                onStateChange?.Invoke(new FileImportState()
                {
                    status = FileImportStatus.ImportingToFiles,
                    spaceImportProgress = 0,
                    filesImportProgress = 0,
                    error = null
                });

                TeamFilesManager.StoreObject(
                    importMessage.teamId,
                    importMessage.fileUrl,
                    generateFilePostfix: false,
                    successCallback: statusItemId =>
                    {
                        // With files done and no server key, the import ends here with files at
                        // 100 and space at 0.
                        if (string.IsNullOrEmpty(importMessage.serverKey))
                        {
                            onStateChange?.Invoke(new FileImportState()
                            {
                                status = FileImportStatus.Finished,
                                spaceImportProgress = 0,
                                filesImportProgress = 100,
                                error = null
                            });

                            return;
                        }

                        onStateChange?.Invoke(new FileImportState()
                        {
                            status = FileImportStatus.ImportingToSpace,
                            spaceImportProgress = 0,
                            filesImportProgress = 100,
                            error = null
                        });

                        ImportFileToSpace(importMessage, () =>
                        {
                            onStateChange?.Invoke(new FileImportState()
                            {
                                status = FileImportStatus.Finished,
                                spaceImportProgress = 100,
                                filesImportProgress = 100,
                                error = null
                            });
                        },
                        error =>
                        {
                            onStateChange?.Invoke(new FileImportState()
                            {
                                status = FileImportStatus.Failed,
                                spaceImportProgress = -1,
                                filesImportProgress = 100,
                                error = error
                            });
                        });
                    },
                    progressCallback: progress =>
                    {
                        onStateChange?.Invoke(new FileImportState()
                        {
                            status = FileImportStatus.ImportingToFiles,
                            spaceImportProgress = 0,
                            filesImportProgress = (int)(progress * 100),
                            error = null
                        });
                    },
                    failedCallback: error =>
                    {
                        onStateChange?.Invoke(new FileImportState()
                        {
                            status = FileImportStatus.Failed,
                            spaceImportProgress = 0,
                            filesImportProgress = -1,
                            error = error
                        });
                    });

                return;
            }

            // Just import to space
            if (!string.IsNullOrEmpty(importMessage.serverKey))
            {
                // Space-only import. filesImportProgress stays 0 in every state it sends.
                onStateChange?.Invoke(new FileImportState()
                {
                    status = FileImportStatus.ImportingToSpace,
                    spaceImportProgress = 0,
                    filesImportProgress = 0,
                    error = null
                });

                ImportFileToSpace(importMessage, () =>
                {
                    onStateChange?.Invoke(new FileImportState()
                    {
                        status = FileImportStatus.Finished,
                        spaceImportProgress = 100,
                        filesImportProgress = 0,
                        error = null
                    });
                },
                error =>
                {
                    onStateChange?.Invoke(new FileImportState()
                    {
                        status = FileImportStatus.Failed,
                        spaceImportProgress = -1,
                        filesImportProgress = 0,
                        error = error
                    });
                });
            }
        }

        /// <summary>
        /// Builds the downloads folder path by splitting the temporary cache path on both slash
        /// kinds, dropping its first three components and appending the rest under the userprofile
        /// environment variable, then "Vuplex.WebView/downloads". For components [A, B, C, D, E]
        /// the result is userprofile/D/E/Vuplex.WebView/downloads.
        /// </summary>
        private string GetDownloadsFolderPath()
        {
            var pathComponentSeparators = new char[] { '/', '\\' };
            var pathComponents = UnityEngine.Application.temporaryCachePath.Split(pathComponentSeparators);

            var downloadsFolderPath = System.Environment.GetEnvironmentVariable("userprofile");
            for (var i = 3; i < pathComponents.Length; ++i)
            {
                downloadsFolderPath = Path.Combine(downloadsFolderPath, pathComponents[i]);
            }
            downloadsFolderPath = Path.Combine(downloadsFolderPath, "Vuplex.WebView", "downloads");

            return downloadsFolderPath;
        }

        /// <summary>
        /// Creates the folder if needed and returns the full path for fname, or null when the
        /// resolved path falls outside the folder. For example, "a.png" stays inside, while
        /// "../a.png" resolves to the parent and is rejected.
        /// </summary>
        private string GetDownloadPath(string fname)
        {
            var downloadsFolderPath = GetDownloadsFolderPath();

            if (!Directory.Exists(downloadsFolderPath))
            {
                Directory.CreateDirectory(downloadsFolderPath);
            }

            // The trailing separator keeps a sibling folder such as "downloads2" from passing the
            // prefix check. The comparison ignores case.
            var basePath = Path.GetFullPath(downloadsFolderPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(downloadsFolderPath, fname));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return fullPath;
        }

        /// <summary>
        /// Deletes only the files directly inside the folder and leaves subfolders alone. A file
        /// that cannot be deleted throws out of Awake.
        /// </summary>
        private void ClearDownloadsFolder()
        {
            var downloadsFolderPath = GetDownloadsFolderPath();
            if (!Directory.Exists(downloadsFolderPath))
            {
                return;
            }

            var dir = new DirectoryInfo(downloadsFolderPath);
            foreach (var file in dir.GetFiles())
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Returns the local path of the downloaded file, or null when the name is rejected, the
        /// request throws, or the result is not Success. fileSizeBytes is only logged.
        /// </summary>
        private async Task<string> DownloadFromTeamFilesAsync(string fname, string itemUrl, ulong fileSizeBytes)
        {
            Debug.Log($"Web::DownloadFromTeamFilesAsync: Downloading {itemUrl}, size = {fileSizeBytes}");

            var downloadPath = GetDownloadPath(fname);
            if (downloadPath == null)
            {
                Debug.Log("Web::DownloadFromTeamFilesAsync: Invalid file name " + fname);
                return null;
            }

            var request = UnityWebRequest.Get(itemUrl);
            // DownloadHandlerFile streams the response body straight to downloadPath.
            request.downloadHandler = new DownloadHandlerFile(downloadPath);

            try
            {
                // A failure can surface either as an exception from the awaited request or as a
                // non-success result, so both are checked below.
                await request.SendWebRequest().ToUniTask();
            }
            catch (Exception ex)
            {
                Debug.Log("Web::DownloadFromTeamFilesAsync: Download failed, error " + ex.Message);
                return null;
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.Log("Web::DownloadFromTeamFilesAsync: Returned status code " + request.responseCode);
                return null;
            }

            return downloadPath;
        }

        // Callbacks
        private void OnStateChanged(int instanceId, WebviewState state)
        {
            Messaging.Send(new Message<StateMessage> { topic = SetStateTopic, args = new StateMessage
            { instanceId = instanceId.ToString(), state = state } });
        }

        private void OnContentSelect(int instanceId)
        {
            Messaging.Send(new Message<SimpleMessage> { topic = ContentSelectTopic, args = new SimpleMessage
            { instanceId = instanceId.ToString() } });
        }
        private void OnControlSelect(int instanceId)
        {
            Messaging.Send(new Message<SimpleMessage> { topic = ControlSelectTopic, args = new SimpleMessage
            { instanceId = instanceId.ToString() } });
        }

        private void OnNavigationChanged(int instanceId, WebViewNavigation navigation)
        {
            Messaging.Send(new Message<NavigationMessage> { topic = SetNavigationTopic, args = new NavigationMessage
            { instanceId = instanceId.ToString(), navigation = navigation } });
        }

        private void OnSpeechRecognitionStateChanged(int instanceId, bool active)
        {
            Messaging.Send(new Message<SpeechRecognitionMessage> { topic = SetSpeechRecognitionActiveTopic,
                args = new SpeechRecognitionMessage
                { instanceId = instanceId.ToString(), active = active } });
        }

        /// <summary>
        /// A Started event announces the download and records the file under its path. Every other
        /// event type sends a SetDownloadState message, with an e.Progress of 0.5 sent as 50.
        /// Finished records the file info again under the same path.
        /// </summary>
        private void OnContentDownloadProgressChanged(int instanceId, DownloadChangedEventArgs e)
        {
            var fInfo = new FileInfo()
            {
                fileName = Path.GetFileName(e.FilePath),
                fileType = e.ContentType,
                fileSizeBytes = 0,
            };
            if (e.Type == ProgressChangeType.Started)
            {
                Messaging.Send(new Message<DownloadStartedMessage> { topic = DownloadStartedTopic,
                    args = new DownloadStartedMessage
                    {
                        instanceId = instanceId.ToString(),
                        fileUrl = e.FilePath
                    } });
                // The download is recorded as soon as it starts, so it can be found by
                // ImportFileToSpace or removed by CancelFileImport before it finishes.
                fileInfos[instanceId][e.FilePath] = fInfo;
                return;
            }

            Messaging.Send(new Message<DownloadStateMessage> { topic = SetDownloadStateTopic,
                args = new DownloadStateMessage
                {
                    instanceId = instanceId.ToString(),
                    fileUrl = e.FilePath,
                    state = new DownloadState()
                    {
                        fileInfo = fInfo,
                        status = e.Type.ToString(),
                        progress = (int)(e.Progress * 100),
                    }
                } });

            if (e.Type == ProgressChangeType.Finished)
            {
                fileInfos[instanceId][e.FilePath] = fInfo;
            }
        }

        /// <summary>
        /// Stores the page's selection request for the control, replacing any earlier one, and
        /// tells the page it is waiting for files along with the request's multiple flag and accept
        /// filters.
        /// </summary>
        private void OnContentFileSelectionRequested(int instanceId, FileSelectionEventArgs e)
        {
            Debug.Log(string.Format("Web::OnContentFileSectionRequested: {0}", instanceId));


            if (!uploads.ContainsKey(instanceId))
            {
                uploads.Add(instanceId, e);
            }
            else
            {
                uploads[instanceId] = e;
            }

            Messaging.Send(new Message<FileUploadStateMessage>
            {
                topic = SetUploadStateTopic,
                args = new FileUploadStateMessage
                {
                    instanceId = instanceId.ToString(),
                    state = new FileUploadState()
                    {
                        status = FileUploadStatus.WaitingForFiles,
                        multipleAllowed = e.MultipleAllowed,
                        acceptFilters = e.AcceptFilters,
                    }
                }
            });
        }

        // Registration
        private void RegisterListeners(Zensatra.JalnoRel.UI.Web web)
        {
            web.StateChanged += OnStateChanged;
            web.ContentSelect += OnContentSelect;
            web.ControlSelect += OnControlSelect;
            web.NavigationChanged += OnNavigationChanged;
            web.ContentDownloadProgressChanged += OnContentDownloadProgressChanged;
            web.ContentFileSelectionRequested += OnContentFileSelectionRequested;
            web.SpeechRecognitionStateChanged += OnSpeechRecognitionStateChanged;
        }

        private void UnregisterListeners(Zensatra.JalnoRel.UI.Web web)
        {
            web.StateChanged -= OnStateChanged;
            web.ContentSelect -= OnContentSelect;
            web.ControlSelect -= OnControlSelect;
            web.NavigationChanged -= OnNavigationChanged;
            web.ContentDownloadProgressChanged -= OnContentDownloadProgressChanged;
            web.ContentFileSelectionRequested -= OnContentFileSelectionRequested;
            web.SpeechRecognitionStateChanged -= OnSpeechRecognitionStateChanged;
        }

        /// <summary>
        /// Dictionary.Add throws if a control with the same ControlId is already registered, so an
        /// id must be unregistered before it is reused.
        /// </summary>
        private void RegisterInternal(Zensatra.JalnoRel.UI.Web web)
        {
            instances.Add(web.ControlId, web);
            fileInfos.Add(web.ControlId, new Dictionary<string, FileInfo>());
            RegisterListeners(web);
        }

        private void UnregisterInternal(Zensatra.JalnoRel.UI.Web web)
        {
            // Listeners are removed first, so no event can reach a handler after the control's
            // download map is gone.
            UnregisterListeners(web);
            fileInfos.Remove(web.ControlId);
            instances.Remove(web.ControlId);
        }

        /// <summary>
        /// Throws on invalid JSON, on a missing instanceId (int.Parse of null) or on a non-numeric
        /// id.
        /// </summary>
        private static int GetInstanceId(string message)
        {
            return int.Parse(JsonConvert.DeserializeObject<SimpleMessage>(message).instanceId);
        }

        private static Zensatra.JalnoRel.UI.Web CreateWebUI()
        {
            GetSpawnPositionAndRotation(out Vector3 pos, out Quaternion rot);
            // Reads the prefab through the static Instance, so it needs the manager to exist.
            return Instantiate(Instance.webUIPrefab, pos, rot);
        }

        /// <summary>
        /// Defaults to the tablet's image spawn point. In KBAM mode it instead places the view one
        /// unit in front of the local head and keeps only the y and w parts of the head's rotation.
        /// </summary>
        private static void GetSpawnPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = JalnoRel.UI.Tablet.ImageSpawnpoint.position;
            rotation = JalnoRel.UI.Tablet.ImageSpawnpoint.rotation;
            // The head transform is looked up in every mode, though only the KBAM branch uses it.
            var head = Avatars.Avatars.TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart.Head).transform;

            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                var rot = head.rotation;
                rot.x = 0;
                rot.z = 0;

                position = head.position + head.forward * 1;
                rotation = rot;
            }
        }

        /// <summary>
        /// Does nothing when no manager exists, so UI instances created then are never tracked or
        /// routed.
        /// </summary>
        public static void Register(Zensatra.JalnoRel.UI.Web web)
        {
            if (Instance)
            {
                Instance.RegisterInternal(web);
            }
        }

        public static void Unregister(Zensatra.JalnoRel.UI.Web web)
        {
            if (Instance)
            {
                Instance.UnregisterInternal(web);
            }
        }

        /// <summary>
        /// Public entry for bringing a content id's control view into view, either moving an
        /// existing one or spawning a new one.
        /// </summary>
        public static void OpenControlView(int webId)
        {
            if (Instance)
            {
                Instance.OpenControlViewInternal(webId);
            }
        }
    }
}
