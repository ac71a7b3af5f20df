/*
 * Base types for tools attached to avatars. When enabled, the typed subclass links itself to the
 * VRTool of its type for the body part it sits under. It exposes that link cast to the concrete
 * tool type, which is null when the stored tool is of another type or when VRTools has no
 * instance.
 */
using UnityEngine;

using Zensatra.Protocol.Proto;
using Zensatra.Tools;

namespace Zensatra.Avatars.Tools
{
    public abstract class AvatarTool : MonoBehaviour
    {
        public abstract Protocol.Proto.Avatar.ToolType Type { get; }
        public VRTool VRTool { get; set; }

        public virtual void Hide()
        {
            gameObject.SetActive(false);
        }

        public abstract void Show();
        public abstract byte[] GetData();
        public abstract void SetData(byte[] data);
    }

    public abstract class AvatarTool<TVRTool> : AvatarTool where TVRTool : VRTool
    {
        public new TVRTool VRTool => base.VRTool as TVRTool;

        private void OnEnable()
        {
            base.VRTool = VRTools.Instance?.GetTool<TVRTool>(GetComponentInParent<AvatarBodyPart>().Type);
        }
    }
}
