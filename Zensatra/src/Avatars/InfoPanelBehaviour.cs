/*
 * Shows the lag of one remote client on a panel that hides itself when updates stop. It subscribes
 * to the lag changes from RemoteClients and ignores any client other than the one set by
 * SetClientId. On a match it shows the lag in seconds and pushes the hide time forward.
 */
using Zensatra.Managers;
using Zensatra.Network;
using TMPro;
using UnityEngine;

namespace Zensatra.Avatars
{
    public class InfoPanelBehaviour : MonoBehaviour
    {
        private uint clientId;
        private System.DateTime timeout;
        public TextMeshProUGUI text;

        private void Start()
        {
            RemoteClients.Instance.ClientLagChanged += OnClientLagChanged;
            // Starts hidden. Update does not run while the panel is inactive, but the subscription
            // from Start still delivers lag changes, and a matching one turns the panel back on.
            this.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (RemoteClients.HasInstance)
            {
                RemoteClients.Instance.ClientLagChanged -= OnClientLagChanged;
            }
        }

        private void Update()
        {
            // Checked every frame while active, using local wall-clock time.
            if (System.DateTime.Now > timeout)
            {
                this.gameObject.SetActive(false);
            }
        }

        private void OnClientLagChanged(Protocol.Proto.ClientLag cli)
        {
            if ((cli?.ClientId ?? 0u) == clientId)
            {
                // Formats to two decimals; for example, a lag of 0.1234 shows as "Lag: 0.12s".
                SetStatusText($"Lag: {cli.Lag.ToString("F2")}s");
                // For example, a watermark of 2 hides the panel 2.5 s after the last matching
                // update, unless a newer update pushes the timeout further.
                this.timeout = System.DateTime.Now.AddSeconds(SessionClient.Instance.PingReceiveLowWatermark + 0.5f);
                this.gameObject.SetActive(true);
            }
        }

        private void SetStatusText(string text)
        {
            this.text.text = text;
        }

        public void SetClientId(uint clientId)
        {
            this.clientId = clientId;
        }
    }
}
