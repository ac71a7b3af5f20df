/*
 * Runs an in-world video camera. Start stops the headset view from being mirrored to the desktop
 * window and applies the starting focal length. One frame later it hides the local avatar's head
 * and root. Each LateUpdate matches the camera's aspect to the screen and stretches the video tap
 * root to it. While either grip is held, the sum of both vertical trackpad axes zooms the lens.
 */
using System.Collections;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;
using TMPro;
using Zensatra.Avatars;
using Zensatra.Protocol.Proto;
using Avatar = Zensatra.Protocol.Proto.Avatar;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Objects
{

    public class InGameCamera : MonoBehaviour {

        public Renderer VideoTap;
        public TextMeshPro focalLengthtText;
        public float FocalLength = 60;
        public float ZoomSpeed = .25f;
        public Transform VideoTapRoot;
    
        // unity internal camera
        private Camera camera;

        IEnumerator Start() {
            // don't blit out a copy to the computer monitor
            XRSettings.showDeviceView = false;

            camera = GetComponentInChildren<Camera>();
            SetFocalLength(FocalLength);

            // hack, this script is getting start before avatar is initalised, skip a frame
            yield return null;
            Avatars.Avatars.SetLocalEvent(Avatar.EventType.Visibility, Avatar.BodyPart.Head, new Avatar.Event() {
                Visibility = new Avatar.VisibilityEvent() {
                    Visible = false
                }
            });
            Avatars.Avatars.SetLocalEvent(Avatar.EventType.Visibility, Avatar.BodyPart.Root, new Avatar.Event() {
                Visibility = new Avatar.VisibilityEvent() {
                    Visible = false
                }
            });
        }

        void SetFocalLength(float f) {
            // Focal length stays within 5 to 600, and the label shows the value cut to an integer,
            // so 72.8 shows as "72mm".
            f = Mathf.Clamp(f, 5, 600);

            FocalLength = f;
            focalLengthtText.text = $"{((int)f)}mm";
            camera.focalLength = f;
        }

        void LateUpdate() {
            camera.aspect = (float) Screen.width / Screen.height;
            // On a 1920x1080 screen the aspect is about 1.78, so the tap root is stretched 1.78
            // times along X.
            VideoTapRoot.localScale = new Vector3(camera.aspect, 1, 1);

            // zoom in/out
            if (UnityEngine.Input.GetAxis("LeftGrip") != 0 || UnityEngine.Input.GetAxis("RightGrip") != 0) {
                float amt = UnityEngine.Input.GetAxis("PrimaryTrackpadVertical") + UnityEngine.Input.GetAxis("SecondaryTrackpadVertical");
                // Negated, so a positive axis value shortens the lens; with both axes at 1 and
                // ZoomSpeed 0.25, 60 becomes 59.5 that frame, with no scaling by frame time.
                amt *= -ZoomSpeed;

                if (amt != 0) {
                    SetFocalLength(FocalLength + amt);
                }
            }
        }
    }
}
