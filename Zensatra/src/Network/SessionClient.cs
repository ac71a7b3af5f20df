/*
 * Keeps one persistent client session with a server. It opens a TCP stream transport and a UDP
 * transport, either directly or tunnelled through WebRTC channels. It introduces itself with a
 * random hash and becomes ready when the server echoes that hash back with a client id. Each
 * frame, Update drains both transports into their message dispatchers and, once ready, sends
 * keep-alive pings and tracks how long each link has been silent. Transport errors, server kill
 * messages, ping timeouts and session expiry go through TearDownConnection and then a dialog that
 * is queued and shown from LateUpdate. Callers wait for readiness through OnReady and send typed
 * protobuf messages through SendReliable and SendUnreliable.
 */
using System.Collections;
using System;
using UnityEngine;
using Zensatra.Auth;
using Zensatra.Managers;
using Zensatra.MessageQueue;
using Zensatra.Protocol;
using Zensatra.Protocol.Proto;
using Zensatra.Platforms;
using Zensatra.UI;
using Zensatra.RTC;
using UnityEngine.Serialization;
using Message = Zensatra.MessageQueue.Message;

namespace Zensatra.Network
{
    [Zensatra.Managers.AllowImplicitInstantiation]
    public class SessionClient : ZensatraManager<SessionClient>
    {
        /// <summary>
        /// Controls extra logging. The checks compare with &gt;=, so DEBUG enables the per-message
        /// logs in RouteFrom, SendReliable and SendUnreliable and the own-lag log in Lag; NORMAL
        /// leaves them off.
        /// </summary>
        public enum LogLevel
        {
            NORMAL,
            DEBUG,
        }

        /// <summary>
        /// Serializes TearDownConnection, which can be reached from transport error events as well
        /// as from Update, so the IsReady check and the disposal run as one step.
        /// </summary>
        private static object lockTearDown = new object();
        /// <summary>
        /// Name of the TextAsset that Resources.Load reads before every TCP connect; its text is
        /// passed to StreamTransport.Connect as the key argument.
        /// </summary>
        public const string MQ_KEY = "MQKey";
        
        /// <summary>
        /// FormerlySerializedAs keeps values saved under the old lower-case field names, so
        /// renaming the fields does not reset scenes or prefabs.
        /// </summary>
        [FormerlySerializedAs("fallbackHost")]
        public string FallbackHost = "127.0.0.1";
        [FormerlySerializedAs("fallbackPort")]
        public ushort FallbackPort = 7780;

        /// <summary>
        /// All of these are seconds, compared against Time.realtimeSinceStartup in ProcessPings. A
        /// ping is sent once more than PingSendLowWatermark has passed since the last send. Silence
        /// longer than PingReceiveLowWatermark raises a Missing flag. PingTimeout (TCP) or
        /// UDPPingTimeout (UDP) tears the connection down.
        /// </summary>
        public float PingSendLowWatermark = 3.0f;
        public float PingReceiveLowWatermark = 3.0f;
        public float PingTimeout = 15.0f;
        public float UDPPingTimeout = 10.0f;  
        /// <summary>
        /// Countdown in seconds handed to the auto-confirm reconnect dialog in ShowReconnectDialog.
        /// </summary>
        public float reconnectDelay = 15.0f;
        
        /// <summary>
        /// Parameters of the last Connect or ConnectWithTunneling call. They are kept so OnControl
        /// can connect later and OnTransportError can retry through the tunnel with the same
        /// values.
        /// </summary>
        private string currentSessionHost;
        private ushort currentSessionPort;
        private string currentServerKey;
        private string currentSignalingChannelHash;

        /// <summary>
        /// Fresh GUID string for each TCP connection, created in OnConnected and sent in the add
        /// request. AddResponse accepts only a response that carries this exact value.
        /// </summary>
        private string hash;
        public bool ConnectOnStart;

        /// <summary>
        /// Timestamps from Time.realtimeSinceStartup. The received pair is updated in
        /// ProcessMessages whenever at least one message arrives, and the sent pair is updated in
        /// ProcessPings after a ping goes out.
        /// </summary>
        private float lastTCPMsgReceived;
        private float lastUDPMsgReceived;
        private float lastTCPMsgSent;
        private float lastUDPMsgSent;

        /// <summary>
        /// Tunnel wrapper created only by ConnectWithTunneling. Disconnect and TearDownConnection
        /// call Cleanup on it whenever ForceTunneling is set.
        /// </summary>
        private WebRTCSessionConnection connection;

        public string AuthToken { get; set; }

        public uint ClientId { get; private set; }

        public bool IsConnected
        {
            get
            {
                // False while no transport exists, for example before the first Connect or after a
                // teardown has nulled it.
                return transport?.IsConnected ?? false;
            }
        }

        /// <summary>
        /// Recreated on every Connect, so listeners added to an earlier dispatch do not carry over;
        /// that is why OnConnected and the ready handlers register them again on each connection.
        /// </summary>
        private MessageDispatch dispatch;
        // Each ListenReliable callback's listener in the dispatch, so RemoveListenerReliable can
        // take it out again.
        private readonly System.Collections.Generic.Dictionary<(TypeHash, Delegate), MessageDispatch.ListenerCallback> reliableListeners = new System.Collections.Generic.Dictionary<(TypeHash, Delegate), MessageDispatch.ListenerCallback>();
        private StreamTransport transport;
        private MessageDispatch udpDispatch;
        private UdpTransport udpTransport;
        
        /// <summary>
        /// Set one frame after the server assigns a client id (see SetClientId) and cleared by
        /// Disconnect and TearDownConnection. Pings, dialogs and teardown all depend on it.
        /// </summary>
        public bool IsReady { get; private set; }

        public bool IsProxyConnection { get; private set; }
        
        public LogLevel LogFilter { get; set; }

        /// <summary>
        /// One-shot ready handlers. SetClientId invokes them once and then sets the event to null.
        /// The persistent handlers below are never cleared and fire on every ready.
        /// </summary>
        private event Action ready;

        private event Action persistentReady;

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event Action SessionDisconnect;
        public event Action<int> OnSessionTimeChanged;
        public event EventHandler<NetworkPingStatus> NetworkPingStatusChanged;
        /// <summary>
        /// Bit flags; the Missing TCP and UDP bits are set by SetNetworkPingError and removed by
        /// ClearNetworkPingError. Reset to Ok at the start of each connect.
        /// </summary>
        public NetworkPingStatus NetworkPingStatus { get; private set; }

        public SessionClient() {}

        protected override void Awake()
        {
            base.Awake();
            // Keeps the client and its open transports alive across scene loads.
            DontDestroyOnLoad(gameObject);
        }

        /**
         * Wrappers around webrtc callbacks...
         */
        private void SendUnorderedData(byte[] data, int length)
        {
            // These three wrappers pass data to the matching RTCPipeManager channel.
            // ConnectWithTunneling hands them to the WebRTC wrapper as its send functions and also
            // uses the control one directly.
            RTCPipeManager.Instance.SendData(Channel.unordered, data, length);
        }
        private void SendOrderedData(byte[] data, int length)
        {
            RTCPipeManager.Instance.SendData(Channel.ordered, data, length);
        }

        private void SendControlMessage(byte[] data, int length)
        {
            RTCPipeManager.Instance.SendData(Channel.control, data, length);
        }
        
        

        /// <summary>
        /// Any message on the control channel starts the TCP connect. Under ForceTunneling, host ""
        /// and port 0 are passed because the transport was built on the tunnel stream; otherwise
        /// the host and port stored by the last connect call are used.
        /// </summary>
        public void OnControl(byte[] data)
        {
            Debug.Log("Received control data");
            Debug.LogWarning("Starting to connect");
            string key =
                   Resources.Load<TextAsset>(MQ_KEY)
                   .ToString();
            
            if (ConfigManager.Config.ForceTunneling)
            {    
                transport.Connect("", 0, "", key);
            }
            else
            {
                transport.Connect(this.currentSessionHost, (ushort)this.currentSessionPort, string.Empty, key);            
            }
        }
        
        /// <summary>
        /// Hooks the RTC pipe events once per component. If ConnectOnStart is set, it connects to
        /// the fallback host and port with no server key or channel hash, picking the tunnel when
        /// the config forces tunneling.
        /// </summary>
        private void Start()
        {
        
            RTCPipeManager.Instance.receivedControlMessage += OnControl;
            RTCPipeManager.Instance.receivedUnorderedMessage += WebRTCSessionConnection.OnUnordered;
            this.NetworkPingStatusChanged += OnNetworkPingStatusChanged;

            if (ConnectOnStart)
            {
                if (ConfigManager.Config.ForceTunneling)
                {
                    this.ConnectWithTunneling(this.FallbackHost, (ushort)this.FallbackPort, null, null);
                }
                else
                {
                    this.Connect(this.FallbackHost, (ushort)this.FallbackPort, null, null);
                }
            }
        }

        private void OnEnable()
        {
            DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
        }

        private void OnDisable()
        {
            // Only the handlers bound to methods can be detached here. The logging lambdas added
            // in SetupLogging stay attached to the transport.
            if (this.transport != null)
            {
                this.transport.Connected -= this.OnConnected;
                this.transport.Disconnected -= this.OnDisconnected;
                this.transport.Error -= this.OnTransportError;
            }

            this.NetworkPingStatusChanged -= this.OnNetworkPingStatusChanged;
            DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
        }

        private void Update()
        {
            // Messages are drained as soon as the transport is connected, so the add response can
            // arrive. Pings wait for IsReady, because they carry ClientId, which is only assigned
            // then.
            if (this.IsConnected)
            {
                this.ProcessMessages();
                if (this.IsReady)
                    this.ProcessPings();
            }
        }


        private void LateUpdate()
        {
            // Runs at most one queued action, the latest one stored by ThreadSafeAction, and
            // clears it under the same lock used to store it.
            lock(lockAction){
            if(threadSafeAction != null){
                threadSafeAction();
                threadSafeAction = null;
            }}
        }

        private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
        {
            // Reports a local mode change to the server. When not connected, SendReliable only
            // logs a warning and the update is dropped.
            this.SendReliable(Protocol.Message.Client.UpdateMode, new ClientModeUpdate
            {
                ClientId = this.ClientId,
                Mode = ConvertDesktopMode(mode)
            });
        }

        /// <summary>
        /// Maps the desktop mode to the protocol enum. Any value other than the three known modes
        /// is logged as an error and reported as ClientMode.None.
        /// </summary>
        public static ClientMode ConvertDesktopMode(DesktopPlatform.Mode mode)
        {
            switch (mode)
            {
                case DesktopPlatform.Mode.KBAM:
                    return ClientMode.Kbam;

                case DesktopPlatform.Mode.VR:
                    return ClientMode.Vr;

                case DesktopPlatform.Mode.None:
                    return ClientMode.None;

                default:
                    Debug.LogError($"SessionClient::ConvertDesktopMode: Unknown mode {mode}");
                    return ClientMode.None;
            }
        }
        
        private static object lockObject = new object();
        private static object lockAction = new object();
        private System.Action threadSafeAction;
        /// <summary>
        /// Stores a single pending action for LateUpdate. A second call before the next LateUpdate
        /// replaces the first, so only the newest dialog request is shown.
        /// </summary>
        private void ThreadSafeAction(System.Action action)
        {
            lock (lockAction){
                threadSafeAction = action;}
        }

        public void OnTransportError(object caller, StreamTransportError ste)
        {
            Debug.LogError($"SessionClient::OnTransportError: TCP transport error, error code {ste.errorCode}");
            if (ste.exception != null)
            {
                Debug.LogError($"OnTransportError exception details: {ste.exception.Message}, source: {ste.exception.Source}, stack: {ste.exception.StackTrace}");
                if (ste.exception.InnerException != null)
                {
                    Debug.LogError($"OnTransportError inner exception details: {ste.exception.InnerException.Message}, source: {ste.exception.InnerException.Source}, stack: {ste.exception.InnerException.StackTrace}");
                }
            }
            
            // A failure after the session was ready is a lost connection and leads to the
            // reconnect dialog.
            if (IsReady)
            {
                this.TearDownConnection();
                switch (ste.errorCode)
                {
                    default:
                        this.ShowReconnectDialog("The server connection could not be established or was lost.");
                        break;
                }
            }
            else
            {
                // A failure before ready is treated as a failed connect. The first such failure
                // switches the config to forced tunneling and retries through the tunnel on the
                // main thread with the stored parameters. A failure while tunneling is already
                // forced shows the dialog instead.
                this.TearDownConnection();
                if (!ConfigManager.Config.ForceTunneling)
                {
                    ConfigManager.SetForceTunneling(true);
                    Dispatcher.RunOnMainThread(() =>
                               {
                                   this.ConnectWithTunneling(this.currentSessionHost, (ushort)this.currentSessionPort, this.currentServerKey, this.currentSignalingChannelHash);
                               }
                    );
                }
                else
                {
                    this.ShowReconnectDialog("Unknown network error happend while trying to connect to the Space.");
                }
            }
        }
        
        public void OnUdpTransportError(object caller, UdpTransportError ute)
        {
            Debug.LogError($"SessionClient::OnTransportError: UDP transport error, error code {ute.errorCode}");

            // Every UDP error, whatever its code, ends the session and offers a reconnect.
            this.TearDownConnection();
            switch (ute.errorCode)
            {
                default:
                    this.ShowReconnectDialog("The server connection was lost.");
                    break;
            }
        }

        private void OnConnected(object caller, System.Net.IPEndPoint remoteEndPoint)
        {
            // UDP is aimed at the same endpoint the TCP stream reached. The new hash must exist
            // before IntroduceSelf sends it, and SetupListeners must run first so the add response
            // has a listener when it arrives.
            this.udpTransport.Connect(remoteEndPoint);
            this.hash = Guid.NewGuid().ToString();
            this.SetupListeners();
            this.IntroduceSelf();

            this.Connected?.Invoke(this, null);
            // Publishes the current ping status, which the connect call reset to Ok, to anyone
            // listening for NetworkPingStatusChanged.
            this.NetworkPingStatusChanged?.Invoke(this, this.NetworkPingStatus);
        }

        private void OnDisconnected(object caller, System.Net.IPEndPoint remoteEndPoint)
        {
            this.Disconnected?.Invoke(this, null);
        }
        
        private void OnNetworkPingStatusChanged(object caller, NetworkPingStatus s)
        {
            Debug.LogWarning($"Network ping status changed: {NetworkPingStatus.ToString()}");
        }

        public void OnApplicationQuit()
        {
        	// Only the registered singleton instance disconnects, so a second SessionClient object
        	// does not close the shared connection.
        	if (SessionClient.Instance != this)
        	    return;
            
            if (this.IsConnected)
            {
                this.Disconnect();
                Debug.Log("SessionClient: Cleaned up.");
            }
        }

        private void ShowReconnectDialog(string breadText)
        {
            // Runs through ThreadSafeAction so the dialog is built in LateUpdate on the main
            // thread, even when the error is reported from a transport callback. In a loading
            // scene it leaves the room and shows a plain error. Otherwise the auto-confirm dialog
            // offers to rejoin or exit the room, counting down reconnectDelay seconds.
            ThreadSafeAction(delegate
            {
                if (SceneManager.InLoadingScene)
                {
                    RoomManager.ThreadSafeExitRoom();
                    UIDialogManager.ShowErrorDialog(
                        "A network error has occurred:",
                        breadText,
                        "Ok");
                    return;
                }

                UIDialogManager.ShowAutoConfirmDialog(
                    "A network error has occurred:",
                    breadText,
                    "Reconnect",
                    "Return Home",
                    "Reconnecting in {0}...",
                    this.reconnectDelay,
                    () => { RoomManager.ThreadSafeRejoin(); },
                    () => { RoomManager.ThreadSafeExitRoom(); }
                );
            });
        }

        private void ShowSessionExpiredDialog()
        {
            // Queued like the reconnect dialog, but it leaves the room at once and offers no
            // reconnect.
            ThreadSafeAction(() =>
            {
                RoomManager.ThreadSafeExitRoom();
                UIDialogManager.ShowErrorDialog(
                    "Session time limit exceeded",
                    "You can return to the Space to start another session whenever you like.",
                    "Ok");
            });
        }

        private void SetupLogging()
        {
            // These log-only lambdas are added on every connect, on the new transport each time.
            this.transport.Connected += (_obj, arg) =>
            {
                Debug.Log($"SessionClient: Connected to {arg}");
            };

            this.transport.Disconnected += (_obj, arg) =>
            {
                Debug.Log($"SessionClient: Disconnected from {arg}");
            };

            this.transport.Error += (_obj, arg) =>
            {
                Debug.Log($"SessionClient: TCP error: {arg.exception}");
            };
        }

        private void SetupUdpLogging()
        {
            this.udpTransport.Error += (_obj, arg) =>
            {
                Debug.Log($"SessionClient: UDP error: {arg.exception}");
            };
        }
        
        private void SetupListeners()
        {
            // Only the add response is registered before ready. The other listeners wait on the
            // one-shot ready event and are added right after the client id is set.
            this.ListenReliable(Protocol.Message.Client.AddResponse, this.AddResponse);
            this.ready += this.SetupKillListener;
            this.ready += this.SetupOwnLagListener;
            this.ready += this.SetupSessionTimeListener;
        }

        private void AddResponse(ClientAddResponse response)
        {
            // Ignored once ready, and also when the hash is missing or differs from the one sent
            // in IntroduceSelf. Only the matching response starts SetClientId.
            if (!this.IsReady)
            {
                if (!string.IsNullOrEmpty(response?.Hash) && response.Hash.Equals(this.hash))
                {
                    StartCoroutine(SetClientId(response.ClientId));
                }
            }
        }

        private void SetupOwnLagListener()
        {
            this.ListenReliable(Protocol.Message.Client.Lag, this.Lag);
        }
        
        private void Lag(ClientLag lag)
        {
            // Logs only lag reported for this client id, and only at DEBUG level. A null message
            // compares as id 0.
            if ((lag?.ClientId ?? 0) == ClientId && LogFilter >= LogLevel.DEBUG)
            {
                Debug.Log($"SessionClient::SetupOwnLagListener: Lagging ({lag?.Lag ?? -1}");
            }
        }

        private void SetupKillListener()
        {
            this.ListenReliable(Protocol.Message.Client.Die, this.Die);
        }

        private void Die(ClientIdentity identity)
        {
            // Acts only on a kill addressed to this client while ready. A null identity compares
            // as id 0. The teardown happens before the dialog is queued.
            if ((identity?.ClientId ?? 0) == ClientId && IsReady)
            {
                Debug.LogWarning("SessionClient::SetupKillListener: Connection terminated by server.");
                this.TearDownConnection();
                this.ShowReconnectDialog("The connection was terminated by the server.");
            }
        }
        
        private void SetupSessionTimeListener()
        {
            this.ListenReliable(Protocol.Message.Session.RemainingTime, this.RemainingTime);
        }

        private void RemainingTime(SessionRemainingTime timeRemaining)
        {
            // Zero or negative remaining time while ready ends the session with the expiry dialog.
            // Otherwise, including zero while not ready, the value is logged divided by 60000 as
            // minutes and passed on as an int. For example, 150000 is logged with 150000 / 60000
            // and raised as 150000.
            if (timeRemaining.TimeRemaining <= 0 && IsReady)
            {
                Debug.LogWarning("SessionClient::SetupSessionTimeListener: Session expired.");
                this.TearDownConnection();
                this.ShowSessionExpiredDialog();
            }
            else
            {
                Debug.Log($"SessionClient::SetupSessionTimeListener: {timeRemaining.TimeRemaining / 60000} minutes left in session.");
                this.OnSessionTimeChanged?.Invoke((int)timeRemaining.TimeRemaining);
            }
        }
        
        private void ProcessPings()
        {
            // One clock value is used for the whole pass, so the send and receive checks agree on
            // "now".
            var t = Time.realtimeSinceStartup;

            // With the default 3-second watermark, a TCP ping goes out on the first frame more
            // than 3 s after the last one. It is stamped when sent, whether or not the send
            // succeeded.
            if (t - this.lastTCPMsgSent > this.PingSendLowWatermark)
            {
                this.SendReliable(Protocol.Message.Client.PingTCP, new ClientIdentity
                {
                    ClientId = this.ClientId
                });
                this.lastTCPMsgSent = t;
            }

            if (t - this.lastUDPMsgSent > this.PingSendLowWatermark)
            {
                this.SendUnreliable(Protocol.Message.Client.PingUDP, new ClientIdentity
                {
                    ClientId = this.ClientId
                });
                this.lastUDPMsgSent = t;
            }

            var timeSinceLastMsgTCP = t - this.lastTCPMsgReceived;
            var timeSinceLastMsgUDP = t - this.lastUDPMsgReceived;

            // The first branch runs only while MissingTCP is not yet set. For example, with
            // defaults, 3 s of silence sets the flag (outside loading scenes). After that, the
            // else branch runs each frame and tears down once silence reaches 15 s. In a loading
            // scene the flag is not set, so the timeout branch is not reached either.
            if ((this.NetworkPingStatus & NetworkPingStatus.MissingTCP) != NetworkPingStatus.MissingTCP &&
                timeSinceLastMsgTCP >= this.PingReceiveLowWatermark)
            {
                Debug.LogWarning($"SessionClient::ProcessPings: No TCP message received within the previous {timeSinceLastMsgTCP} seconds.");
                if (!SceneManager.InLoadingScene)
                    this.SetNetworkPingError(NetworkPingStatus.MissingTCP);
            }
            else
            {
                if (timeSinceLastMsgTCP >= this.PingTimeout && !SceneManager.InLoadingScene)
                {
                    this.TearDownConnection();
                    this.ShowReconnectDialog("Connection to the TCP server timed out.");
                }
            }

            // Same two-step scheme for UDP, with UDPPingTimeout (default 10 s) as the teardown
            // limit.
            if ((this.NetworkPingStatus & NetworkPingStatus.MissingUDP) != NetworkPingStatus.MissingUDP &&
                timeSinceLastMsgUDP >= this.PingReceiveLowWatermark)
            {
                if (!SceneManager.InLoadingScene)
                {
                    Debug.LogWarning($"SessionClient::ProcessPings: No UDP message received within the previous {timeSinceLastMsgUDP} seconds.");
                    this.SetNetworkPingError(NetworkPingStatus.MissingUDP);
                }
            }
            else
            {
                if (timeSinceLastMsgUDP >= this.UDPPingTimeout && !SceneManager.InLoadingScene)
                {
                    this.TearDownConnection();
                    this.ShowReconnectDialog("Connection to the UDP server timed out.");
                }
            }
        }

        private void SetNetworkPingError(NetworkPingStatus s)
        {
            // ORs the bit in and raises NetworkPingStatusChanged only when the bit was not already
            // set, so repeated calls each frame fire once.
            if (this.NetworkPingStatus != (this.NetworkPingStatus | s))
            {
                this.NetworkPingStatus = this.NetworkPingStatus | s;
                this.NetworkPingStatusChanged?.Invoke(this, this.NetworkPingStatus);
            }
        }

        private void ClearNetworkPingError(NetworkPingStatus s)
        {
            // ANDs the status with Error ^ s, so bits of s that lie inside Error are cleared. The
            // event fires only when that actually changes the value.
            NetworkPingStatus mask = NetworkPingStatus.Error ^ s;
            if (this.NetworkPingStatus != (this.NetworkPingStatus & mask))
            {
                this.NetworkPingStatus = this.NetworkPingStatus & mask;
                this.NetworkPingStatusChanged?.Invoke(this, this.NetworkPingStatus);
            }
        }
        
        public void ProcessMessages()
        {
            if (this.transport != null && this.dispatch != null)
            {
                // Any TCP message, not only a ping reply, counts as proof of life and clears
                // MissingTCP.
                if (this.RouteFrom(this.transport.ReceiveAll(), this.dispatch) > 0)
                {
                    this.lastTCPMsgReceived = Time.realtimeSinceStartup;
                    this.ClearNetworkPingError(NetworkPingStatus.MissingTCP);
                }
            }

            if (this.udpTransport != null && this.udpDispatch != null)
            {
                // The UDP side is tracked separately, so one link can be flagged missing while the
                // other is healthy.
                if (this.RouteFrom(this.udpTransport.ReceiveAll(), this.udpDispatch) > 0)
                {
                    this.lastUDPMsgReceived = Time.realtimeSinceStartup;
                    this.ClearNetworkPingError(NetworkPingStatus.MissingUDP);
                }
            }
        }

        /// <summary>
        /// Passes every message to the dispatcher in arrival order and returns how many there were.
        /// Zero means the link stayed silent this frame.
        /// </summary>
        private int RouteFrom(System.Collections.Generic.IEnumerable<Message> source, MessageDispatch dispatch)
        {
            var count = 0;
            foreach (var message in source)
            {
                if (this.LogFilter >= LogLevel.DEBUG)
                {
                    Debug.Log($"SessionClient: Received message '{message.Type}'");
                }
                dispatch.Receive(message);
                count++;
            }
            return count;
        }

        public void Connect(string host, ushort port, string serverKey, string signalingChannelHash)
        {
            // An already connected transport is left untouched and only an error is logged.
            if (this.transport != null && this.transport.IsConnected)
            {
                Debug.LogError("SessionClient: Already connected");
                return;
            }
            
            // The parameters are stored for a later tunnel retry from OnTransportError. serverKey
            // and signalingChannelHash are not otherwise used on this direct path.
            IsProxyConnection = false;
            currentServerKey = serverKey;
            currentSessionHost = host;
            currentSessionPort = port;
            currentSignalingChannelHash = signalingChannelHash;
            this.NetworkPingStatus = NetworkPingStatus.Ok;
            this.dispatch = new MessageDispatch();
            this.transport = new StreamTransport();
            this.udpDispatch = new MessageDispatch();
            

            string key = 
                    Resources.Load<TextAsset>(MQ_KEY)
                    .ToString();

            // Handlers are attached before Connect so the transport's Connected or Error events
            // reach OnConnected and OnTransportError.
            this.transport.Error += this.OnTransportError;
            this.transport.Connected += this.OnConnected;
            this.transport.Disconnected += this.OnDisconnected;
            this.SetupLogging();

            // The UDP transport is built from the stream transport; its endpoint is set later in
            // OnConnected.
            this.udpTransport = new UdpTransport(this.transport);
            this.udpTransport.Error += this.OnUdpTransportError;
            this.SetupUdpLogging();

            this.transport.Connect(host, port, string.Empty, key);
        }

        public void ConnectWithTunneling(string host, ushort port, string serverKey, string signalingChannelHash)
        {
            // Marked as a proxy connection before the check below. If tunneling is not forced,
            // Connect runs instead and sets it back to false.
            IsProxyConnection = true;
            //Note: We want to store these params because we may need to retry connecting with them
            currentSessionHost = host;
            currentSessionPort = port;
            currentServerKey = serverKey;
            currentSignalingChannelHash = signalingChannelHash;

            if (!ConfigManager.Config.ForceTunneling)
            {
                Connect(currentSessionHost, currentSessionPort, serverKey, currentSignalingChannelHash);
                return;
            }
            
            if (this.transport != null && this.transport.IsConnected)
            {
                Debug.LogError("SessionClient: Already connected");
                return;
            }
            
            this.NetworkPingStatus = NetworkPingStatus.Ok;
            this.dispatch = new MessageDispatch();
            Debug.Log("### Creating WebRTC connection wrapper...");
            // Uses the RTC pipe's ordered and unordered input streams as receive sources, and this
            // class's wrappers for sending on the three channels.
            connection = new WebRTCSessionConnection(serverKey, UnityEngine.Application.streamingAssetsPath, SendControlMessage, SendOrderedData, SendUnorderedData, RTCPipeManager.Instance.orderedInputStream, RTCPipeManager.Instance.unorderedInputStream);
            // TCP and UDP then run over the wrapper's custom streams instead of sockets. The UDP
            // transport gets port 0 with the custom stream.
            this.transport = new StreamTransport(WebRTCSessionConnection.customTcpStream);
            this.udpDispatch = new MessageDispatch();


            string key = 
                    Resources.Load<TextAsset>(MQ_KEY)
                    .ToString();

            this.transport.Error += this.OnTransportError;
            this.transport.Connected += this.OnConnected;
            this.transport.Disconnected += this.OnDisconnected;
            this.SetupLogging();

            this.udpTransport = new UdpTransport(this.transport, 0, WebRTCSessionConnection.customUdpStream);
            this.udpTransport.Error += this.OnUdpTransportError;
            this.SetupUdpLogging();

            // The TCP connect does not start here. This control message, serverKey and hash joined
            // by "-", starts the tunnel, and the next incoming control message triggers OnControl,
            // which calls transport.Connect.
            string param = serverKey + "-" + signalingChannelHash;
            Debug.Log("#### Starting WebRTC tunnel with channel name: " + param);
            byte[] data = System.Text.Encoding.ASCII.GetBytes(param);
            SendControlMessage(data, data.Length);
        }

        public void Disconnect()
        {
            // Does nothing but log when no transport is connected. After a teardown, the transport
            // is null and this branch is taken.
            if (!(this.transport?.IsConnected ?? false))
            {
                Debug.LogError("SessionClient::Disconnect: No active connection!");
                return;
            }

            Debug.Log("SessionClient::Disconnect: Disconnecting...");
            // Cleared before the remove request so that a send failure in SendReliable finds
            // IsReady false and does not tear down or queue a reconnect dialog.
            this.IsReady = false;

            // The remove request is sent while the transport is still open, and before
            // SessionDisconnect handlers run and the transports are disposed.
            this.SendReliable(Protocol.Message.Client.RemoveRequest, new ClientIdentity
            {
                ClientId = this.ClientId
            });
            this.SessionDisconnect?.Invoke();

            Debug.Log("SessionClient::Disconnect: Cleaning state");
            this.transport.Dispose();
            this.transport = null;
            this.udpTransport?.Dispose();
            this.udpTransport = null;
            this.dispatch = null;
            this.udpDispatch = null;
            
            // Under forced tunneling, the WebRTC wrapper is cleaned up and DISCONNECT is sent on
            // the control channel.
            if (ConfigManager.Config.ForceTunneling)
            {
                connection.Cleanup();
                //We want to make sure the proxy server gets killed when this Port closes!
                byte[] data = System.Text.Encoding.ASCII.GetBytes("DISCONNECT");
                SendControlMessage(data, data.Length);
            }
        }

        public void TearDownConnection()
        {    
            // Runs at most once per ready session. Because IsReady is cleared inside the lock,
            // later calls from other error paths return at once. Unlike Disconnect, it sends no
            // remove request to the server.
            lock(lockTearDown)
            {
        	    if (!this.IsReady)
                    return;

                Debug.LogWarning("SessionClient::TearDownConnection");
                this.IsReady = false;
                this.SessionDisconnect?.Invoke();
                this.transport?.Dispose();
                this.transport = null;
                this.udpTransport?.Dispose();
                this.udpTransport = null;
                this.dispatch = null;
                this.udpDispatch = null;
                
                if (ConfigManager.Config.ForceTunneling)
                {
                    connection.Cleanup();
                    //We want to make sure the proxy server gets killed when this Port closes!
                    byte[] data = System.Text.Encoding.ASCII.GetBytes("DISCONNECT");
                    SendControlMessage(data, data.Length);
                }
            }
        }
        #region ReliableTcp

        /// <summary>
        /// Wraps the typed callback so the dispatcher's raw message is unwrapped to T. The wrapper
        /// is stored under the message hash and callback pair so RemoveListenerReliable can find
        /// it. Before the first connect, dispatch is null and only an error is logged.
        /// </summary>
        public void ListenReliable<T>(MessageName<T> messageName, Action<T> callback)
            where T : Google.Protobuf.IMessage<T>, new()
        {
            if (this.dispatch != null)
            {
                this.dispatch.Listen(messageName.Hash, reliableListeners[(messageName.Hash, callback)] = (message) => {
                    callback(message.Unwrap<T>());
                });
                Debug.Log($"SessionClient::ListenReliable: Add listener for '{messageName}'");
            }
            else
            {
                Debug.LogError($"SessionClient::ListenReliable: Failed to add listener for '{messageName}', dispatch == NULL!");
            }
        }

        public void RemoveListenerReliable<T>(MessageName<T> messageName, Action<T> callback)
            where T : Google.Protobuf.IMessage<T>, new()
        {
            // The pair must be the same message name and the same delegate that was passed to
            // ListenReliable. If no wrapper was stored, nothing happens.
            if (reliableListeners.Remove((messageName.Hash, callback), out var listener))
            {
                this.dispatch?.Unlisten(messageName.Hash, listener);
            }
        }

        #endregion

        #region UnreliableUdp

        /// <summary>
        /// Listeners are registered on the UDP dispatcher as raw callbacks; no unwrapping to T is
        /// done here. Like the reliable listeners, they are lost when a new connect recreates
        /// udpDispatch.
        /// </summary>
        public void ListenUnreliable<T>(MessageName<T> messageName, MessageDispatch.ListenerCallback listener)
            where T : Google.Protobuf.IMessage<T>
        {
            if (this.udpDispatch != null)
            {
                this.udpDispatch.Listen(messageName.Hash, listener);
                Debug.Log($"SessionClient::ListenUnreliable: Add unreliable listener for '{messageName}'");
            }
            else
            {
                Debug.LogError($"SessionClient:ListenUnreliable: Failed to add unreliable listener for '{messageName}', udpDispatch == NULL!");
            }
        }
        #endregion

        private void SendReliable(Message message)
        {
            // Messages sent while disconnected are dropped with a warning, not queued.
            if (!IsConnected || this.transport == null)
            {
                Debug.LogWarning($"SessionClient::SendReliable: Not connected. Message not sent '{message.Type}'.");
                return;
            }

            try
            {
                this.transport.Send(message);

                if (this.LogFilter >= LogLevel.DEBUG)
                    Debug.Log($"SessionClient::SendReliable: Sent message '{message.Type}'");
            }
            catch (Exception e)
            {
                // A send exception while ready ends the session and queues the reconnect dialog.
                // When not ready, it is only logged.
                lock(lockObject){
                    Debug.LogWarning($"SessionClient::SendReliable: Message '{message.Type}' could not be sent: {e}");
                    if (IsReady)
                    {
                        TearDownConnection();
                        ShowReconnectDialog("Unable to contact the server, connection was broken.");
                    }
                }
            }
        }

        private void SendUnreliable(Message message)
        {
            if (!IsConnected || this.udpTransport == null)
            {
                Debug.LogWarning($"SessionClient::SendUnreliable: Not connected. Message not sent '{message.Type}'.");
                return;
            }

            try
            {
                this.udpTransport.Send(message);

                if (this.LogFilter >= LogLevel.DEBUG)
                    Debug.Log($"SessionClient::SendUnreliable: Sent unreliable message '{message.Type}'");
            }
            catch (Exception e)
            {
                // Handled the same way as a reliable send failure, with its own dialog text.
                lock(lockObject){
                    Debug.LogWarning($"SessionClient: Unreliable message '{message.Type}' could not be sent: {e}");
                    if (IsReady)
                    {
                        this.TearDownConnection();
                        this.ShowReconnectDialog("Unable to contact the server, connection was lost.");
                    }
                }
            }
        }

        public void SendReliable(MessageName<Google.Protobuf.WellKnownTypes.Empty> messageName)
        {
            this.SendReliable(Message.Empty(messageName.Name));
        }

        public void SendReliable<T>(MessageName<T> messageName, T message)
            where T : Google.Protobuf.IMessage<T>
        {
            this.SendReliable(Message.FromObject<T>(messageName, message));
        }

        public void SendUnreliable<T>(MessageName<T> messageName, T message)
            where T : Google.Protobuf.IMessage<T>
        {
            this.SendUnreliable(Message.FromObject<T>(messageName, message));
        }

        /// <summary>
        /// Runs as a coroutine. ClientId is set first, and IsReady waits until the next frame.
        /// Persistent handlers run before one-shot handlers. Clearing ready afterwards means the
        /// listeners added by the one-shot handlers are not added twice when the next connection
        /// raises ready again.
        /// </summary>
        private IEnumerator SetClientId(uint clientId)
        {
            Debug.Log($"SessionClient::SetClientId: New clientId {clientId}");
            this.ClientId = clientId;
            yield return null;
            this.IsReady = true;

            this.persistentReady?.Invoke();
            this.ready?.Invoke();
            this.ready = null;
        }

        private void IntroduceSelf()
        {
            // The current desktop mode and the authenticated user's email go with the hash. The
            // server's reply is matched in AddResponse.
            var clientMode = SessionClient.ConvertDesktopMode(DesktopPlatform.CurrentMode);

            Debug.Log($"SessionClient::IntroduceSelf: Introducing with hash {this.hash}, mode {clientMode}.");
            this.SendReliable(Protocol.Message.Client.AddRequest, new ClientAddRequest
            {
                Hash = this.hash,
                UserId = AuthenticationTools.Instance.authenticatedUser.Email,
                Mode = clientMode
            });
        }

        public void OnReady(Action callback, bool persist = false)
        {
            // When already ready, the callback runs immediately, and with persist it is also kept
            // for later ready events. Otherwise it waits: persist adds it only to persistentReady,
            // which runs on every ready, and without persist it runs once on the next ready.
            if (this.IsReady)
            {
                if (persist)
                {
                    this.persistentReady += callback;
                }

                callback?.Invoke();
            }
            else
            {
                if (persist)
                {
                    this.persistentReady += callback;
                }
                else
                {
                    this.ready += callback;
                }
            }
        }
    }
}
