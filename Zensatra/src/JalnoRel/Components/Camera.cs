/*
 * Drives an in-game photo camera from messaging topics, with one listener per topic that opens or
 * closes the viewfinder, changes a setting or takes a picture. The settings struct is the shared
 * state: the handlers write resolution, anti-aliasing and selfie values, TakePicture reads them,
 * and SendCameraStatus reports the whole struct. The live Unity camera depends on the desktop
 * platform mode: VR uses the tablet camera and KBAM uses the head camera. A mode change while the
 * viewfinder is shown reopens the camera to swap them. TakePicture renders once into a temporary
 * texture, turns rolled shots upright, saves a JPG locally and hands it to TeamFilesManager, whose
 * callbacks report upload status on a separate topic.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Zensatra.Managers;
using Zensatra.Platforms;

// This component has two major parts; Tablet-Camera and KBAM-Camera:
// - JalnoRel UI has a camera component from where you can see what the camera is seeing and how pictures will be taken. This camera is called tablet-camera and it used on VR,
// - Player's avatar has a camera in their head which is just for the first person. This is called KBAM-camera and it used on desktop.

namespace Zensatra.JalnoRel.Components
{
    // Component for camera
    public class Camera : MonoBehaviour
    {
        // MessagingTopics
        const string OpenCameraTopic = "Open camera";
        const string CloseCameraTopic = "Close camera";
        const string CameraStatusTopic = "Camera status";
        const string GetCameraStatusTopic = "Get camera status";
        const string ToggleGridTopic = "Toggle grid";
        const string ToggleProModeTopic = "Toggle pro mode";
        const string ToggleVideoModeTopic = "Toggle video mode";
        const string ToggleSelfieModeTopic = "Toggle selfie camera";
        const string ChangeFovTopic = "Change fov";
        const string ChangeResolutionTopic = "Change resolution";
        const string TakePictureTopic = "Take photo";
        const string FileUploadStatusTopic = "File upload status";

        /// <summary>
        /// Restored as the current camera's target after every photo, replacing the temporary
        /// texture used for the shot.
        /// </summary>
        [Tooltip("RenderTexture used by the cameras as the target texture.")]
        [SerializeField] RenderTexture targetTexture;
        [Tooltip("How far the KBAM camera is from the players head when selfie mode is active.")]
        [SerializeField] float KBAMSelfieCameraDistance = 1f;

        /// <summary>
        /// Bit 24 of the camera culling mask. Outside selfie mode this bit is cleared so the head
        /// camera does not draw the player's own avatar.
        /// </summary>
        const int firstPersonAvatarLayer = 24;

        /// <summary>
        /// Defaults used until a message changes them. The first ToggleProMode call turns pro mode
        /// on and keeps antiAliasing at 8; the second turns it off and drops antiAliasing to 1.
        /// </summary>
        Settings settings = new()
        {
            fov = 18,
            antiAliasing = 8,
            width = 1920,
            height = 1080,
            selfieMode = false,
            resolution = "1920x1080",
            isUHD = false
        };

        /// <summary>
        /// Payload on the upload-status topic. Only the complete status carries
        /// processingStatusItemId. Progress is 1 when complete, 0 when failed, and the reported
        /// fraction while uploading.
        /// </summary>
        [Serializable]
        struct FileUploadStatus
        {
            public string filePath;
            public float progress;
            public string status;
            public string processingStatusItemId;
        }

        [Serializable]
        struct Settings
        {
            public bool proMode;
            public bool selfieMode;
            public bool isUHD;
            public bool isUploading;
            public int fov;
            public int antiAliasing;
            public int width;
            public int height;
            public string resolution;
        }

        // "Viewfinder" is the RawImage where player can see what the camera is seeing
        RawImage viewFinder => JalnoRel.UI.Tablet.CameraImage;

        /// <summary>
        /// Resolved afresh on each access from the current desktop mode: KBAM selects the head
        /// camera and any other mode selects the tablet camera.
        /// </summary>
        UnityEngine.Camera camera => DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM ? kbamCamera : tabletCamera;
        UnityEngine.Camera tabletCamera => JalnoRel.UI.Tablet.Camera;
        UnityEngine.Camera kbamCamera => KBAMPlatform.Camera;

        void OnEnable()
        {
            Messaging.AddListener(OpenCameraTopic, OpenCamera);
            Messaging.AddListener(CloseCameraTopic, CloseCamera);
            Messaging.AddListener(GetCameraStatusTopic, SendCameraStatus);
            Messaging.AddListener(ToggleGridTopic, ToggleGrid);
            Messaging.AddListener(ToggleProModeTopic, ToggleProMode);
            Messaging.AddListener(ToggleVideoModeTopic, ToggleVideoMode);
            Messaging.AddListener(ToggleSelfieModeTopic, ToggleSelfieMode);
            Messaging.AddListener(ChangeFovTopic, ChangeFov);
            Messaging.AddListener(ChangeResolutionTopic, ChangeResolution);
            Messaging.AddListener(TakePictureTopic, TakePicture);

            Platforms.DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
        }

        void OnDisable()
        {
            Messaging.RemoveListener(OpenCameraTopic, OpenCamera);
            Messaging.RemoveListener(CloseCameraTopic, CloseCamera);
            Messaging.RemoveListener(GetCameraStatusTopic, SendCameraStatus);
            Messaging.RemoveListener(ToggleGridTopic, ToggleGrid);
            Messaging.RemoveListener(ToggleProModeTopic, ToggleProMode);
            Messaging.RemoveListener(ToggleVideoModeTopic, ToggleVideoMode);
            Messaging.RemoveListener(ToggleSelfieModeTopic, ToggleSelfieMode);
            Messaging.RemoveListener(ChangeFovTopic, ChangeFov);
            Messaging.RemoveListener(ChangeResolutionTopic, ChangeResolution);
            Messaging.RemoveListener(TakePictureTopic, TakePicture);

            Platforms.DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
        }

        void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
        {
            // Only a visible viewfinder is reopened, so switching modes while the camera is closed
            // leaves both cameras off.
            if (viewFinder.gameObject.activeSelf)
            {
                // Reopen camera object as VR player has its own camera and KBAM players have not.
                OpenCamera(null);
            }
        }

        /// <summary>
        /// Activate viewfinder from image component, and set tablet and kbam camera active depending what platform player is using.
        /// </summary>
        void OpenCamera(string message)
        {
            // KBAMUI.IsCameraOn is set here and cleared in CloseCamera, so it follows the
            // viewfinder's visibility.
            viewFinder.gameObject.SetActive(true);
            Zensatra.UI.KBAM.KBAMUI.IsCameraOn = true;

            // Exactly one camera is left active: VR keeps the tablet camera and every other mode
            // keeps the head camera.
            bool isVR = DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR;
            kbamCamera.gameObject.SetActive(!isVR);
            tabletCamera.gameObject.SetActive(isVR);
        }

        /// <summary>
        /// Disable viewfinder from image component, and disable tablet and kbam camera from scene.
        /// </summary>
        void CloseCamera(string message)
        {
            viewFinder.gameObject.SetActive(false);
            Zensatra.UI.KBAM.KBAMUI.IsCameraOn = false;

            kbamCamera.gameObject.SetActive(false);
            tabletCamera.gameObject.SetActive(false);

            // Closing also hides the composition grid, so the grid is off after the next open
            // whatever ToggleGrid last set.
            JalnoRel.UI.Tablet.SetCompositionGridActive(false);
        }

        /// <summary>
        /// Enable or disable composition grid.
        /// </summary>
        void ToggleGrid(string message)
        {
            // Expects JSON with a boolean value field; true shows the grid and false hides it.
            JalnoRel.UI.Tablet.SetCompositionGridActive(JsonUtility.FromJson<BooleanMessage>(message).value);
        }

        void ToggleVideoMode(string message)
        {
            Debug.LogError("Camera::ToggleVideoMode: Not implemented!");
        }

        /// <summary>
        /// Selfie camera will flip the texture by scale.
        /// </summary>
        void ToggleSelfieMode(string message)
        {
            BooleanMessage boolMessage = JsonUtility.FromJson<BooleanMessage>(message);

            // Selfie on turns both cameras 180 degrees about their local vertical axis and mirrors
            // the viewfinder with an x scale of -1. Selfie off resets the rotation to identity and
            // the scale to 1.
            Quaternion rot = Quaternion.Euler(0, boolMessage.value ? 180 : 0, 0);
            tabletCamera.transform.localRotation = rot;
            viewFinder.transform.localScale = new Vector3(boolMessage.value ? -1 : 1, 1, 1);
            settings.selfieMode = boolMessage.value;

            kbamCamera.transform.localRotation = rot;
            // The head camera also moves along its local z by KBAMSelfieCameraDistance, 1 by
            // default. Combined with the 180-degree turn, it faces back toward its parent's origin
            // from that distance.
            kbamCamera.transform.localPosition = new Vector3(0, 0, boolMessage.value ? KBAMSelfieCameraDistance : 0);
            // ~0 renders every layer, the avatar included. ~(1 << 24) renders every layer except
            // 24.
            kbamCamera.cullingMask = boolMessage.value ? ~0 : ~(1 << firstPersonAvatarLayer);
        }

        void ChangeFov(string message)
        {
            IntMessage intMessage = JsonUtility.FromJson<IntMessage>(message);

            // The value is stored as settings.fov and written to focalLength on both cameras; for
            // example, 35 sets focalLength to 35 on each.
            settings.fov = intMessage.value;
            kbamCamera.focalLength = settings.fov;
            tabletCamera.focalLength = settings.fov;
        }

        void ChangeResolution(string message)
        {
            StringMessage stringMessage = JsonUtility.FromJson<StringMessage>(message);

            // Expects width and height joined by x with no spaces. For example, 3840x2160 sets
            // width 3840, height 2160 and isUHD true. A value without exactly one x changes
            // nothing, and a non-numeric part makes int.Parse throw.
            var values = stringMessage.value.Split('x');
            if (values.Length == 2)
            {
                settings.width = int.Parse(values[0]);
                settings.height = int.Parse(values[1]);

                if (stringMessage.value == "3840x2160")
                {
                    settings.isUHD = true;
                }
                else
                {
                    settings.isUHD = false;
                }
            }
        }

        /// <summary>
        /// ProMode will change anti-aliasing from 1 to 8 so the photo has higher quality.
        /// </summary>
        void ToggleProMode(string message)
        {
            settings.proMode = !settings.proMode;
            if (settings.proMode)
            {
                settings.antiAliasing = 8;
            }
            else
            {
                settings.antiAliasing = 1;
            }
        }

        /// <summary>
        /// Take photo from viewfinder camera, save it in persistent storage and post it to Team files.
        /// </summary>
        void TakePicture(string message)
        {
            // Team id from message
            string team = JsonUtility.FromJson<StringMessage>(message).value;

            Debug.Log($"Take photo to team {team}");
            // Allocates a temporary texture at the chosen width and height with
            // settings.antiAliasing samples. It must be released with ReleaseTemporary after the
            // pixels are read.
            RenderTexture temp = RenderTexture.GetTemporary(settings.width, settings.height, firstPersonAvatarLayer, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, settings.antiAliasing);
            // ReadPixels below copies from RenderTexture.active, so the temporary texture is made
            // active and also set as the camera target before the single Render call.
            RenderTexture.active = temp;
            camera.targetTexture = RenderTexture.active;
            camera.Render();

            // Check if the camera is rotated 
            bool isCameraRotated = Mathf.Abs(camera.transform.right.y) > Mathf.Abs(camera.transform.up.y);
            // Traced: when the camera is rolled 90 degrees, right.y is 1 and up.y is 0. The shot
            // then counts as rotated, and because 0 < 1 it is turned with clockwise false. When
            // the camera is held upside down, up.y is -1 and right.y is 0. The shot is then not
            // rotated but inverted, so it is turned twice, 180 degrees in all.
            bool invertedUpRight = camera.transform.up.y < camera.transform.right.y;

            // RGB24 drops alpha; the read covers the whole temporary texture from its origin.
            Texture2D image = new(temp.width, temp.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, temp.width, temp.height), 0, 0);
            image.Apply();

            if (isCameraRotated)
            {
                // RotateTexture returns a new texture each time, so the one it replaces is
                // destroyed at once rather than left allocated.
                Texture2D rotated = RotateTexture(image, !invertedUpRight);
                Destroy(image);
                image = rotated;
            }
            else if (invertedUpRight)
            {
                Texture2D rotated = RotateTexture(image, true);
                Destroy(image);
                image = RotateTexture(rotated, true);
                Destroy(rotated);
            }

            // Gives the camera back its serialized target before the temporary texture is
            // released.
            camera.targetTexture = targetTexture;

            RenderTexture.ReleaseTemporary(temp);

            try
            {
                // Get current time
                DateTime now = DateTime.Now;

                // Use the format string "yyMMddHmmssff" with ToString() to format the current time in the desired format.
                string formattedTime = now.ToString("yyMMddHmmssff");

                // The name comes from the local clock down to hundredths of a second, and the file
                // is written to Unity's persistent data folder.
                string fileName = $"Photo_{formattedTime}.jpg";
                string filePath = $"{UnityEngine.Application.persistentDataPath}/{fileName}";

                // JPG quality 98 out of 100. Encoding finishes before the finally block destroys
                // the texture, so the bytes do not depend on it afterwards.
                byte[] bytes = image.EncodeToJPG(98);
                File.WriteAllBytes(filePath, bytes);

                // Each of the three callbacks becomes one FileUploadStatus message carrying the
                // local file path. Completion passes a status item id, progress passes a float,
                // and failure passes an error string.
                TeamFilesManager.StoreObject(team, filePath, false, statusItemId => {
                    Debug.Log($"TabletCamera::TakePicture: File uploaded successfully. File path: {filePath}");
                    Message<FileUploadStatus> msg = new()
                    {
                        topic = FileUploadStatusTopic,
                        args = new()
                        {
                            status = "complete",
                            progress = 1,
                            filePath = filePath,
                            processingStatusItemId = statusItemId
                        }
                    };

                    Messaging.Send(msg);
                }, (float progress) => {
                    Message<FileUploadStatus> msg = new()
                    {
                        topic = FileUploadStatusTopic,
                        args = new()
                        {
                            status = "uploading",
                            progress = progress,
                            filePath = filePath
                        }
                    };

                    Messaging.Send(msg);
                }, (string error) => {
                    Debug.LogError($"TabletCamera::TakePicture: Uploading file to Team Files failed. Error: {error}\nFile path: {filePath}");
                    Message<FileUploadStatus> msg = new()
                    {
                        topic = FileUploadStatusTopic,
                        args = new()
                        {
                            status = "failed",
                            progress = 0,
                            filePath = filePath
                        }
                    };

                    Messaging.Send(msg);
                });
            }
            catch (Exception e)
            {
                // Errors while writing the file or starting the upload are only logged; no failed
                // status message is sent for them.
                Debug.LogError($"TabletCamera::TakePicture: Failed to store picture, error {e.Message}");
            }
            finally
            {
                // Runs whether saving succeeded or not, freeing the captured and possibly rotated
                // texture.
                Destroy(image);
            }
        }

        void SendCameraStatus(string message)
        {
            // Settings is a struct, so the message carries a copy of the current values.
            Messaging.Send(new Message<Settings>
            {
                topic = CameraStatusTopic,
                args = settings
            });
        }

        /// <summary>
        /// Returns a new h-by-w texture holding a 90-degree turn of the source. The destination
        /// index (i+1)*h - j - 1 puts source column i into destination row i and source row j into
        /// destination column h-1-j. For example, with w=2, h=3, i=0 and j=0, the index is 2. When
        /// clockwise is true, pixels are read from the reversed array (index Length-1-k), which
        /// point-reflects the image first and so gives the opposite turn.
        /// </summary>
        Texture2D RotateTexture(Texture2D originalTexture, bool clockwise)
        {
            Color32[] original = originalTexture.GetPixels32();
            Color32[] rotated = new Color32[original.Length];
            int w = originalTexture.width;
            int h = originalTexture.height;

            int iRotated, iOriginal;

            for (int j = 0; j < h; ++j)
            {
                for (int i = 0; i < w; ++i)
                {
                    iRotated = (i + 1) * h - j - 1;
                    iOriginal = clockwise ? original.Length - 1 - (j * w + i) : j * w + i;
                    rotated[iRotated] = original[iOriginal];
                }
            }

            // Width and height are swapped for the result. This constructor uses its default
            // format, not the RGB24 of the capture.
            Texture2D rotatedTexture = new Texture2D(h, w);
            rotatedTexture.SetPixels32(rotated);
            rotatedTexture.Apply();
            return rotatedTexture;
        }
    }
}
