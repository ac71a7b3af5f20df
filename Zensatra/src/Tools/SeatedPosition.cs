/*
 * Lets the local player sit at this spot, offered as a "Sit" context action. SitDown turns the
 * input rig to face the seat, cancels the head's own yaw, and moves the rig root so the head ends
 * at the head target. It then carries the tablet along by its offset from the old root and plays
 * the sit sound for the ground material. The object's layer follows the desktop platform mode: it
 * is set in Awake and updated on every mode change while the component is enabled.
 */
using System;
using Zensatra.Avatars;
using Zensatra.JalnoRel;
using Zensatra.JalnoRel.UI;
using Zensatra.Input;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Protocol;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;
using Zensatra.Audio.Events;
using Zensatra.Audio;
using Zensatra.Platforms;

namespace Zensatra.Tools
{
    public class SeatedPosition : MonoBehaviour, IObjectContext
    {
        private const int defaultMask = 16;
        private const int vrMask = 12;

        [SerializeField, FormerlySerializedAs("headTargetPosition")]
        private Transform headTarget;

        private TriggerAudioEvent audioTrigger;
        private AudioGroundMaterial groundMaterial;
        private string audioEventSit;

        private void Awake()
        {
            audioTrigger = GetComponent<TriggerAudioEvent>();
            groundMaterial = GetComponent<AudioGroundMaterial>();

            // The sound name is read once from the ground material's surface type; without an
            // AudioGroundMaterial it stays null.
            audioEventSit = groundMaterial?.GetAudioString(groundMaterial.SurfaceType);
            gameObject.layer = DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR ? vrMask : defaultMask;
        }

        private void OnEnable()
        {
            DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
        }

        private void OnDisable()
        {
            DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
        }

        private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
        {
            gameObject.layer = mode == DesktopPlatform.Mode.VR ? vrMask : defaultMask;
        }

        private void SitDown()
        {
            var head = headTarget ? headTarget.position : transform.position;
            // Captured before the rig moves, so the tablet offset below is measured from the old
            // root.
            var oldRootPos = ZensatraManager<InputManager>.Instance.Input.Root.position;
            var rootPos = GetRootTargetPosition(head);

            var rotForward = Vector3.ProjectOnPlane(headTarget ? headTarget.forward : transform.forward, Vector3.up);
            var seatForwad = Quaternion.LookRotation(rotForward, Vector3.up);
            ZensatraManager<InputManager>.Instance?.SetRotation(seatForwad.eulerAngles);

            var head2 = ZensatraManager<InputManager>.Instance?.Input.Head;
            if (head2)
            {
                // After the rig faces the seat, the head may still be turned within it; rotating
                // by the negative signed angle makes the head itself face the seat. For example, a
                // head 30 degrees off the seat forward gives Rotate(-30).
                var targetHeadForward = Vector3.ProjectOnPlane(head2.forward, Vector3.up);
                float angle = Vector3.SignedAngle(rotForward, targetHeadForward, Vector3.up);
                ZensatraManager<InputManager>.Instance?.Rotate(-angle);
            }

            ZensatraManager<InputManager>.Instance?.SetPosition(rootPos, null);
            
            var tablet = JalnoRel.UI.Tablet.GetPosition();
            
            // The offset is a plain translation, so the tablet keeps its place relative to the
            // root but is not turned with the rig.
            var offset = tablet - oldRootPos;
            JalnoRel.UI.Tablet.SetPosition(rootPos + offset);

            if (audioTrigger != null)
            {
                audioTrigger.Trigger(audioEventSit);
            }
        }

        private Vector3 GetRootTargetPosition(Vector3 headTarget)
        {
            var height = 0f;

            // Height is the head's height above the rig root: the fixed KBAM height in keyboard
            // mode, otherwise measured from the tracked head. For example, a head target y of 1.2
            // and a height of 1.1 give a root y of 0.1.
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                height = (ZensatraManager<InputManager>.Instance?.Input as KBAMInput).Height;
            }
            else
            {
                var rootObj = ZensatraManager<InputManager>.Instance?.Input.Root;
                height = (ZensatraManager<InputManager>.Instance?.Input.Head).position.y - rootObj.position.y;
            }

            return new Vector3(headTarget.x, headTarget.y - height, headTarget.z);
        }

        [Obsolete]
        public void LeaveSeat()
        {
        }

        public void TrySit()
        {
            SitDown();
        }

        public (string, Action) GetObjectContext()
        {
            return ("Sit", TrySit);
        }
    }
}
