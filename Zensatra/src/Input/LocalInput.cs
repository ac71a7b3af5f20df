/*
 * Applies position and rotation commands from the server to the local player. Once the session
 * client is ready, Start subscribes to the two reliable message types. Each handler drops messages
 * whose ClientId differs from this client's and passes the converted vector to the InputManager
 * singleton. In VR or on Android, the tablet is carried along with the root by keeping its offset
 * across the position change.
 */
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.Utils;
using Zensatra.Platforms;
using Zensatra.JalnoRel.UI;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Input
{
    public class LocalInput : MonoBehaviour
    {
        void Start()
        {
            Zensatra.Managers.ZensatraManager<Network.SessionClient>.Instance.OnReady(() =>
            {
                ZensatraManager<Network.SessionClient>.Instance.ListenReliable<InputSetPosition>(Protocol.Message.Input.SetPosition, SetPosition);
                ZensatraManager<Network.SessionClient>.Instance.ListenReliable<InputSetRotation>(Protocol.Message.Input.SetRotation, SetRotation);
            }, true);
        }

        private void SetRotation(Zensatra.Protocol.Proto.InputSetRotation rotation)
        {
            // A null message is treated as ClientId 0, so it passes this check only when this
            // client's own id is 0.
            if ((rotation?.ClientId ?? 0u) == ZensatraManager<Zensatra.Network.SessionClient>.Instance.ClientId)
            {
                OnRotationSet(Zensatra.Utils.Conversions.ToVector3(rotation?.Rotation));
            }
        }

        private void SetPosition(Zensatra.Protocol.Proto.InputSetPosition position)
        {
            if ((position?.ClientId ?? 0u) == ZensatraManager<Zensatra.Network.SessionClient>.Instance.ClientId)
            {
                // Offset of the tablet from CurrentRoot, read before the move and added back after
                // it. Example: a tablet at (2, 1, 3) and a root at (1, 0, 1) give an offset of (1,
                // 1, 2); if the root then ends up at (5, 0, 5), the tablet is placed at (6, 1, 7).
                Vector3 localTabletPosition = Vector3.zero;

                if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR || Application.platform == RuntimePlatform.Android)
                {
                    localTabletPosition = JalnoRel.UI.Tablet.GetPosition() - InputManager.Instance.CurrentRoot.position;
                }

                OnPositionSet(Zensatra.Utils.Conversions.ToVector3(position?.Position));

                // Move the tablet along with the root
                if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR || Application.platform == RuntimePlatform.Android)
                {
                    JalnoRel.UI.Tablet.SetPosition(InputManager.Instance.CurrentRoot.position + localTabletPosition);
                }
            }
        }

        private void OnPositionSet(Vector3 position)
        {
            ZensatraManager<Zensatra.Managers.InputManager>.Instance.SetPosition(position);
        }

        private void OnRotationSet(Vector3 rotation)
        {
            ZensatraManager<Zensatra.Managers.InputManager>.Instance.SetRotation(rotation);
        }



    }
}
