/*
 * Turns team-file requests into scene objects and uploads local files to a team. Messages on the
 * import topics carry JSON that is parsed into FilePreviewData. Images go to ImageImporter. Models
 * are fetched as bytes, stored through AWSManager under a team model path, then spawned from
 * ModelRootPrefab in front of the user. The public Call methods take the same JSON but read
 * fileUrl as a local path, while the topic listeners download it from a URL. Listeners exist only
 * between OnEnable and OnDisable, and the static Instance points at the component that ran Awake
 * last.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using Zensatra.Avatars;
using Zensatra.JalnoRel.UI;
using Zensatra.Managers;
using Zensatra.Platforms;
using Zensatra.Utils;
using Zensatra.Objects;
using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.Networking;
using UniTask = Cysharp.Threading.Tasks.UniTask;

namespace Zensatra.JalnoRel.Components
{
    public class TeamFile : MonoBehaviour
    {
        /// <summary>
        /// JSON shape shared by image and model requests; only teamId and fileUrl are read in this
        /// class, and JsonUtility leaves fields missing from the message at their defaults.
        /// </summary>
        [Serializable]
        private struct FilePreviewData
        {
            public string teamId;
            public string fileUrl;
            public string width;
            public string height;
            public string date;
            public string itemType;
            public string name;
            public int pdfLength;
            public int pageNumber;
        }

        [Serializable]
        private struct VideoPreviewData
        {
            public string fileUrl;
            public string name;
            public string date;
            public bool paused;
            public bool looped;
            public float normalizedTime;
            public float volume;
        }

        /// <summary>
        /// Payload sent on the upload status topic. status is "uploading", "complete" or "failed",
        /// and processingStatusItemId is set only on completion, staying null otherwise.
        /// </summary>
        [Serializable]
        private struct FileUploadStatus
        {
            public float progress;
            public string status;
            public string processingStatusItemId;
        }

        /// <summary>
        /// Assigned in Awake with no check, so with several instances it refers to whichever one
        /// woke last.
        /// </summary>
        public static TeamFile Instance { get; private set; }
        private const string FileUploadStatusTopic = "File upload status";
        private const string FileImportStatusTopic = "File import loading";
        private const string OpenImagePreviewTopic = "Open image preview";
        private const string ImportImageTopic = "Import image";
        private const string LoadModelTopic = "Import model";
        private const string StartAddingFileTopic = "Start adding file";

        private const int ResponseBufferSize = 8 * 1024 * 1024;
        
        [Tooltip("Prefab for model import loading.")]
        [SerializeField]
        GameObject LoadingIndicator;

        [Tooltip("Prefab for importing model.")]
        [SerializeField]
        GameObject ModelRootPrefab;
        [SerializeField]
        ImageAsset ImageAssetPrefab;

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Subscriptions follow the enabled state, so a disabled component stops reacting to
        /// messages; OnDisable must remove exactly the handlers added here.
        /// </summary>
        void OnEnable()
        {
            Messaging.AddListener(ImportImageTopic, ImportImage);
            Messaging.AddListener(LoadModelTopic, LoadModel);
            Messaging.AddListener(StartAddingFileTopic, StartAddingFile);
        }

        void OnDisable()
        {
            Messaging.RemoveListener(ImportImageTopic, ImportImage);
            Messaging.RemoveListener(LoadModelTopic, LoadModel);
            Messaging.RemoveListener(StartAddingFileTopic, StartAddingFile);
        }

        /// <summary>
        /// Entry point for a model on local disk: the message is the same JSON as on the topic, but
        /// fileUrl is read as a file path.
        /// </summary>
        public void CallLoadModel(string message)
        {
            LoadModelFromFile(message);
        }
        
        /// <summary>
        /// Image counterpart of CallLoadModel; fromFile makes ImageImporter read fileUrl as a local
        /// path.
        /// </summary>
        public void CallImportImage(string message)
        {
            HandleImportImage(message, fromFile: true);
        }
        
        void ImportImage(string message)
        {
            HandleImportImage(message);
        }
        
        /// <summary>
        /// Sends true on the import status topic to signal that an image import is running;
        /// EndImageImport sends the matching false.
        /// </summary>
        static void StartImageImport()
        {
            Messaging.Send(new Message<BooleanMessage> { topic = FileImportStatusTopic, args = new BooleanMessage { value = true } });
        }

        /// <summary>
        /// Runs from both the success and the error callback of an import, so the status returns to
        /// false either way; in KBAM mode it also hides the tablet.
        /// </summary>
        static void EndImageImport()
        {
            Messaging.Send(new Message<BooleanMessage> { topic = FileImportStatusTopic, args = new BooleanMessage { value = false } });
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                JalnoRel.UI.Tablet.Hide();
            }
        }

        void HandleImportImage(string message, bool fromFile = false)
        {
            Debug.Log("TeamFile::ImportImage " + message);
            FilePreviewData previewData = JsonUtility.FromJson<FilePreviewData>(message);
            // The local head must be available here, since its transform is dereferenced directly.
            var bodyPart = Avatars.Avatars.TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart.Head).transform;
            (Vector3 position, Quaternion rotation) transform;
            // In KBAM mode the image spawns one unit in front of the head, using the head rotation
            // with its x and z quaternion components cleared; in other modes it uses the tablet's
            // image spawn point.
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                var rot = bodyPart.rotation;
                rot.x = 0;
                rot.z = 0;
                transform = (bodyPart.position + bodyPart.forward * 1, rot);
            }
            else
            {
                transform = (JalnoRel.UI.Tablet.ImageSpawnpoint.position, JalnoRel.UI.Tablet.ImageSpawnpoint.rotation);
            }

            // Only the URL branch sends the import-started status. Both branches end through
            // EndImageImport on success or error, and the callbacks discard the imported result.
            if (fromFile)
            {
                StartCoroutine(ImageImporter.ImportImageFromFileAsync(previewData.teamId, ImageAssetPrefab, transform.position, transform.rotation,
                    previewData.fileUrl, (_) => EndImageImport(), error =>
                    {
                        Debug.LogError(error);
                        EndImageImport();
                    }));
            }
            else
            {
                StartImageImport();
                StartCoroutine(ImageImporter.ImportImageAsync(previewData.teamId, ImageAssetPrefab, transform.position, transform.rotation,
                    previewData.fileUrl, (_) => EndImageImport(), error =>
                    {
                        Debug.LogError(error);
                        EndImageImport();
                    }));
            }
        }

        /// <summary>
        /// Places a loading indicator two units ahead of the head on the horizontal plane and half
        /// a unit lower, facing the head's yaw. Example: a head at (0, 1.7, 0) looking down with
        /// forward (0, -0.5, 0.87) gives a flattened, normalized forward of (0, 0, 1), so pos is
        /// (0, 1.2, 2).
        /// </summary>
        void LoadModel(string message)
        {
            FilePreviewData modelData = JsonUtility.FromJson<FilePreviewData>(message);
            Debug.Log("JalnoRel::TeamFile::LoadModel Loading model from url: " + modelData.fileUrl);
            AvatarBodyPart avatar = Avatars.Avatars.TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart.Head);
            Vector3 forward = avatar.transform.forward;
            // Zeroing y before normalizing keeps the distance at two units however far the user
            // looks up or down.
            forward.y = 0;
            Vector3 pos = avatar.transform.position + forward.normalized * 2 - Vector3.up * 0.5f;
            Quaternion rot = Quaternion.Euler(new Vector3(0, avatar.transform.rotation.eulerAngles.y, 0));
            var indicator = Instantiate(LoadingIndicator, pos, rot);
            // The download coroutine runs on a component added to the indicator. Destroying the
            // indicator therefore also stops the coroutine, and its callbacks never fire.
            indicator.AddComponent<Dummy>().StartCoroutine(GetModelData(modelData.fileUrl, (response) =>
            {
                // The storage path comes from the team id plus the URL's extension with its dot,
                // for example ".glb"; the downloaded bytes are stored there before the model is
                // spawned.
                string path = ModelAsset.GetModelPath(modelData.teamId, Path.GetExtension(modelData.fileUrl));
                ZensatraManager<AWSManager>.Instance.StoreObject(path, response,
                    () =>
                    {
                        // Unity's overloaded null check is true once the indicator has been
                        // destroyed, so no model is spawned if the indicator vanished during the
                        // upload.
                        if (indicator == null)
                        {
                            Debug.LogWarning("TeamTile::LoadModel: Indicator in null, model import failed!");
                            return;
                        }
                        Destroy(indicator);
                        // The model root appears where the indicator stood and receives the stored
                        // path and the raw bytes. If the prefab lacks ModelAsset, GetComponent
                        // returns null and the root is left without data.
                        var modelAsset = Instantiate(ModelRootPrefab, pos, rot).GetComponent<ModelAsset>();
                        if (modelAsset)
                        {
                            modelAsset.SetData(path, response);
                            modelAsset.AllowImportSound();
                        }
                    }, error =>
                    {
                        Destroy(indicator);
                        Debug.LogError("ModelSelectionUI: Failed to load model " + path);
                    });
            }, (error) =>
            {
                Destroy(indicator);
                Debug.LogError("TeamFilesView::HandleModel:: Failed to load model " + modelData.fileUrl + ", error " + error);
            }));
        }
        
        /// <summary>
        /// Same flow as LoadModel, except that GetModelDataFromFile reads the bytes from disk, so
        /// the message's fileUrl must be a local path.
        /// </summary>
        void LoadModelFromFile(string message)
        {
            FilePreviewData modelData = JsonUtility.FromJson<FilePreviewData>(message);
            Debug.Log("JalnoRel::TeamFile::LoadModel Loading model from url: " + modelData.fileUrl);
            AvatarBodyPart avatar = Avatars.Avatars.TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart.Head);
            Vector3 forward = avatar.transform.forward;
            forward.y = 0;
            Vector3 pos = avatar.transform.position + forward.normalized * 2 - Vector3.up * 0.5f;
            Quaternion rot = Quaternion.Euler(new Vector3(0, avatar.transform.rotation.eulerAngles.y, 0));
            var indicator = Instantiate(LoadingIndicator, pos, rot);
            indicator.AddComponent<Dummy>().StartCoroutine(GetModelDataFromFile(modelData.fileUrl, (response) =>
            {
                string path = ModelAsset.GetModelPath(modelData.teamId, Path.GetExtension(modelData.fileUrl));
                ZensatraManager<AWSManager>.Instance.StoreObject(path, response,
                    () =>
                    {
                        if (indicator == null)
                        {
                            Debug.LogWarning("TeamTile::LoadModel: Indicator in null, model import failed!");
                            return;
                        }
                        Destroy(indicator);
                        var modelAsset = Instantiate(ModelRootPrefab, pos, rot).GetComponent<ModelAsset>();
                        if (modelAsset)
                        {
                            modelAsset.SetData(path, response);
                            modelAsset.AllowImportSound();
                        }
                    }, error =>
                    {
                        Destroy(indicator);
                        Debug.LogError("ModelSelectionUI: Failed to load model " + path);
                    });
            }, (error) =>
            {
                Destroy(indicator);
                Debug.LogError("TeamFilesView::HandleModel:: Failed to load model " + modelData.fileUrl + ", error " + error);
            }));
        }
        
        /// <summary>
        /// Reads synchronously and invokes one callback before its single yield, so the result
        /// arrives during the StartCoroutine call itself. An empty file gives an empty array, which
        /// counts as success.
        /// </summary>
        static IEnumerator GetModelDataFromFile(string filePath,
            Action<byte[]> successCallback, Action<string> failedCallback)
        {
            bool success = false;
            byte[] responseData = null;
            // ReadAllBytes throws on a missing or unreadable file rather than returning null. The
            // exception is caught here, so the failure callback runs instead.
            try
            {
                responseData = File.ReadAllBytes(filePath);
            }
            catch (Exception e)
            {
                Debug.LogError("TeamFile::GetModelDataFromFile: Failed to read " + filePath + ", error " + e.Message);
            }
            if (responseData != null)
                success = true;

            if (success)
            {
                successCallback?.Invoke(responseData);
            }
            else
            {
                failedCallback?.Invoke("Failed to load model data");
            }

            // This yield only makes the method an iterator; all the work is already done by this
            // point.
            yield return null;
        }
        
        /// <summary>
        /// Downloads the whole response into memory. Any result other than Success, such as a
        /// connection or HTTP error, collapses into the same fixed failure message.
        /// </summary>
        static IEnumerator GetModelData(string url,
            Action<byte[]> successCallback, Action<string> failedCallback)
        {
            var request = UnityWebRequest.Get(url);
            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                successCallback?.Invoke(request.downloadHandler.data);
            }
            else
            {
                failedCallback?.Invoke("Failed to load model data");
            }
        }
        
        /// <summary>
        /// The JSON's value is the team id. A file dialog is shown, and each chosen path is
        /// uploaded separately, with its progress relayed on the upload status topic.
        /// </summary>
        void StartAddingFile(string message)
        {
            var args = JsonUtility.FromJson<StringMessage>(message);
            string teamId = args.value;
            Debug.Log("TeamFile::StartAddingFile: Start adding file to team " + teamId);
            JalnoRel.UI.Tablet.ShowLoadFileDialog(
                paths =>
                {
                    JalnoRel.UI.Tablet.HideFileDialog();
                    // Each path starts its own upload. The lambdas capture the loop variable,
                    // which C# scopes per iteration, so each log line names its own file.
                    foreach (string path in paths)
                    {
                        Debug.Log("TeamFile::StartAddingFile: Start uploading to team files. File path: " + path);
                        bool applyNormalCursor = false;
                        TeamFilesManager.StoreObject(teamId, path, applyNormalCursor,
                            statusItemId =>
                            {
                                Debug.Log("TeamFile::StartAddingFile: File uploaded successfully. File path: " + path);
                                // Completion reports progress 1 together with the processing item
                                // id returned by the upload.
                                var message = new Message<FileUploadStatus>
                                {
                                    topic = FileUploadStatusTopic,
                                    args =
                                    {
                                        status = "complete",
                                        progress = 1,
                                        processingStatusItemId = statusItemId,
                                    },
                                };
                                Messaging.Send(in message);
                            },
                            progress =>
                            {
                                // Progress values pass through unchanged: 0.5 becomes a status
                                // message with progress 0.5 and no item id.
                                var message = new Message<FileUploadStatus>
                                {
                                    topic = FileUploadStatusTopic,
                                    args =
                                    {
                                        status = "uploading",
                                        progress = progress,
                                    },
                                };
                                Messaging.Send(in message);
                            },
                            error =>
                            {
                                Debug.LogError("TeamFile::StartAddingFile: Uploading file to Team Files failed. Error: " + error + "\nFile path: " + path);
                                // Failure resets progress to 0; the error text goes only to the
                                // log, not into the message.
                                var message = new Message<FileUploadStatus>
                                {
                                    topic = FileUploadStatusTopic,
                                    args =
                                    {
                                        status = "failed",
                                        progress = 0,
                                    },
                                };
                                Messaging.Send(in message);
                            });
                    }
                },
                () =>
                {
                    // Cancelling only logs; no status message is sent.
                    Debug.Log("TeamFile::StartAddingFile: File selection canceled");
                }
            );
        }
    }
}
