/*
 * Per-avatar components that each apply one kind of state to a rig: a hand gesture held as an
 * Animator integer, a nickname shown on text labels, which child tool is shown and what data it
 * holds, a position and rotation that are either set at once or eased toward each frame, and a
 * dithered fade that hides renderers. Each class keeps the last value it was given so that value
 * can be read back. Event handlers use this to read the state they send and to apply the state
 * they receive through the same component.
 */
using Zensatra.Protocol.Proto.Avatar;
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using Zensatra.Avatars.Tools;

namespace Zensatra.Avatars.Behaviours
{
    public class HandGestureBehaviour : MonoBehaviour
    {
         /// <summary>
         /// Reads the gesture back from the Animator integer, so it reflects whatever last set that
         /// parameter; with no Animator it is 0.
         /// </summary>
         public HandGestureEvent.Types.HandGesture Gesture => Animator != null ? (HandGestureEvent.Types.HandGesture)Animator.GetInteger(GestureParameter) : 0;

         [Tooltip("Name of the integer type parameter defined in the animation controller.")]
         public string GestureParameter = "";
         public Animator Animator;

         private void Awake()
         {
         }

         public void SetGesture(HandGestureEvent.Types.HandGesture gesture)
         {
             Animator?.SetInteger(GestureParameter, (int)gesture);
         }
    }

    public class IdentityBehaviour : MonoBehaviour
    {
        public TextMeshProUGUI NicknameLabel;
        public TextMeshProUGUI[] NicknameLabels;
        public string Nickname;

        public void SetNickname(string nickname)
        {
            Nickname = nickname;
            // A single label takes precedence; the array is written only when NicknameLabel is
            // unset.
            if (NicknameLabel)
            {
                NicknameLabel.text = nickname;
            }
            else if (NicknameLabels.Length > 0)
            {
                foreach (TextMeshProUGUI label in NicknameLabels)
                { 
                    label.text = nickname;
                }
            }
        }
    }

    public class ToolVisualizationBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Keyed by each child tool's Type and filled once in Awake, inactive children included;
        /// two tools with the same Type make Add throw.
        /// </summary>
        private Dictionary<ToolType, AvatarTool> avatarTools = new Dictionary<ToolType, AvatarTool>();
        private AvatarTool current;

        /// <summary>
        /// None when no tool is shown.
        /// </summary>
        public ToolType Current => current?.Type ?? ToolType.None;

        private void Awake()
        {
            GetComponentsInChildren<AvatarTool>(true).ForEach(tool => avatarTools.Add(tool.Type, tool));
        }

        public void Show(ToolType tool)
        {
            // Asking for the tool already shown does nothing, so Show(None) with nothing shown
            // also returns here.
            if (Current == tool)
            {
                return;
            }
            current?.Hide();

            // For an unknown type TryGetValue leaves current null, so nothing is shown afterwards;
            // None is expected to be absent and is not logged.
            if (!avatarTools.TryGetValue(tool, out current) && tool != ToolType.None)
            {
                Debug.LogError($"Unrecognized tool type {tool}. Make sure that the avatar rig contains the corresponding AvatarTool.");
            }

            current?.Show();
        }

        public void SetData(ToolType tool, byte[] data)
        {
            if (current == null)
            {
                return;
            }

            // Data is passed on only when the requested type matches the shown tool; for example,
            // SetData(A, ...) while B is shown logs an error and drops the data.
            if (Current == tool)
            {
                current?.SetData(data);
            }
            else
            {
                Debug.LogError($"ToolVizualizationBehaviour: Trying to set data to an invalid tool. Expected {tool}, current {current.Type}");
            }
        }

        public void Hide()
        {
            if (current != null)
            {
                current.Hide();
                current = null;
            }
        }

        public byte[] GetData()
        {
            // Null when no tool is shown.
            return current?.GetData();
        }
    }

    public class TransformBehaviour : MonoBehaviour
    {
        public float MovementLerpSpeed = 1.0f;
        public float RotationLerpSpeed = 1.0f;

        public bool Lerp = false;

        private Vector3 position;
        private Quaternion rotation = Quaternion.identity;

        private void Update()
        {
            if (Lerp)
            {
                // Covers a fraction of the remaining distance each frame: with speed 1 at 60 fps
                // about 1.7% of the gap closes per frame, so the target is approached but not
                // reached exactly.
                transform.position = Vector3.Lerp(transform.position, position, Time.deltaTime * MovementLerpSpeed);

                var fraction = Mathf.Clamp01(Time.deltaTime * RotationLerpSpeed);
                transform.rotation = Quaternion.Lerp(transform.rotation, rotation, fraction);
            }
        }

        /// <summary>
        /// The target is always stored, so turning Lerp on later eases toward the last value
        /// received; with Lerp off the transform jumps immediately.
        /// </summary>
        public void SetPosition(Vector3 position)
        {
            this.position = position;
            if (!Lerp)
            {
                transform.position = position;
            }
        }

        public void SetRotation(Quaternion rotation)
        {
            this.rotation = rotation;
            if (!Lerp)
            {
                transform.rotation = rotation;
            }
        }

    }

    public class VisilibityBehaviour : MonoBehaviour
    {
        public bool Visible { get; private set; } = true;

        /// <summary>
        /// Shared by every instance and loaded from Resources by the first Awake that finds it
        /// null.
        /// </summary>
        private static Texture ditherPattern;

        private void Awake()
        {
            if (ditherPattern == null)
            {
                ditherPattern = Resources.Load("Avatars/Textures/dot-dither-sample") as Texture;
            }
        }

        public void SetVisibility(bool visible)
        {
            Visible = visible;

            // Renderers under an AvatarTool are skipped so tools keep their own visibility;
            // inactive renderers are not returned here and keep their earlier material state.
            GetComponentsInChildren<Renderer>().Where(r => r.GetComponentInParent<AvatarTool>() == null).ForEach(r =>
            {
                var combinedVisible = Visible;
                // A nested VisilibityBehaviour nearer the renderer can also hide it: the renderer
                // stays visible only if both this component and that one are Visible.
                var parentVisibilityBehaviour = r.GetComponentInParent<VisilibityBehaviour>();
                if (parentVisibilityBehaviour != this && parentVisibilityBehaviour != null)
                {
                    combinedVisible &= parentVisibilityBehaviour.Visible;
                }

                // sharedMaterials are edited directly; an avatar's renderers hold its own copies
                // (AvatarTemplateV2), so other avatars are not changed and colour updates still apply.
                foreach (var m in r.sharedMaterials)
                {
                    // Visible clears the dither keyword, texture and fade (0); hidden sets the
                    // keyword, the shared pattern and full fade (1).
                    if (combinedVisible) { m?.DisableKeyword("_DITHER_FADE"); }
                    else { m?.EnableKeyword("_DITHER_FADE"); }
                    m?.SetTexture("_DitherPattern", combinedVisible ? null : ditherPattern);
                    m?.SetFloat("_DitherScale", 0.06f);
                    m?.SetFloat("_FadeAmount", combinedVisible ? 0f : 1f);
                }
            });
        }
    }
}
