/*
 * Enters, rejoins and leaves networked rooms, and looks up a room by its server key. Entering and
 * leaving run as coroutines on the shared manager instance: they reset both controller tools, wait
 * a frame, disconnect any connected SessionClient and switch scenes. Entering sets Current first,
 * then polls the start-session endpoint in a loop; OnSessionStatus controls the loop's exit, delay
 * and retry count through shared static fields and writes the connection details into Current.
 * Only a final HTTP 200 leads to a connect. Failures clear Current, stop polling and set a flag
 * that Update turns into ExitRoom on the next frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zensatra.Auth;
using Zensatra.Avatars;
using Zensatra.JalnoRel.UI;
using Zensatra.Network;
using Zensatra.Platforms;
using Zensatra.Protocol.Message;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Tools;
using Zensatra.UI;
using Newtonsoft.Json;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Managers
{
    /// <summary>
    /// The static entry points start their coroutines on the singleton instance, so that instance
    /// must exist before any of them is called.
    /// </summary>
    [InstantiateOnStart]
    public class RoomManager : ZensatraManager<RoomManager>
    {
        [Serializable]
        public class Team
        {
            public string teamId;
        }
        
        /// <summary>
        /// The entry coroutine keeps this exact object as Current, and OnSessionStatus overwrites
        /// its ip, port and token fields in place, so the caller's Room instance changes during
        /// entry.
        /// </summary>
        [Serializable]
        public class Room
        {
            public string name;
            public string ip;
            public ushort port;
            public string sceneName;
            public string sceneUrl;
            public string serverKey;
            public string thumbnailUrl;
            public string dailyMeetingToken;
            public string webrtcSignalingToken;
            public string mediaProxyChannelName;
            public Team team;

            public override string ToString()
            {
                // Leaves out the meeting token, the signaling token and the team.
                return $"name: {name}, ip: {ip}, port: {port}, " +
                       $"sceneName: {sceneName}, sceneUrl: {sceneUrl}, serverKey: {serverKey}, thumbnail: {thumbnailUrl},"+
                       $"mediaProxyChannelName: {mediaProxyChannelName}";
            }
        }

        /// <summary>
        /// Request body for the start-session call; it pairs the room's serverKey with the
        /// configured base URL.
        /// </summary>
        [Serializable]
        public class SessionDataRequest
        {
            public string serverKey;
            public string serviceUrl;
        }

        /// <summary>
        /// Parsed from a 200 start-session reply; only the URL, port, meeting token, signaling
        /// token and media proxy channel are copied into Current.
        /// </summary>
        [Serializable]
        public class SessionData
        {
            public ushort sessionServicesPort;
            public string sessionId;
            public string sessionServicesUrl;
            public string streamingServerUrl;
            public string dailyMeetingToken;
            public string webrtcSignalingToken;
            public string mediaProxyChannelName;
        }
        
        [Serializable]
        public class Error
        {
            // Error codes we're interested in:
            // 1 - This session host cannot start session because it is out of capacity, try waiting
            // 3 - Session services URL has been configured wrong, try waiting
            // 4 - This session cannot be created because session host has exceeded the organization's maximum concurrent session count limit
            // 5 - Generic server error
            
            public string errorCode;
            public string errorDescription;
            public string errorDetails;
        }

        /// <summary>
        /// Loop condition for the polling loop in EnterRoomEnumerator; only a 200 reply with data
        /// or OnSessionStatusError set it to false, so other replies keep the loop running.
        /// </summary>
        private static bool keepPolling = true;
        /// <summary>
        /// Counts retries for error codes "1", "3" and "6" together against maxRetries; it is reset
        /// at the start of every entry and by OnSessionStatusError.
        /// </summary>
        private static int retryIteration;
        private static Room _Current;
        /// <summary>
        /// Example: if the server keeps answering code 1, the delays are 2, 3, 4, 5 and then 5
        /// seconds sixteen more times, about 94 seconds of waiting, before the twenty-first such
        /// reply raises the error dialog.
        /// </summary>
        private const int maxRetries = 20;
        /// <summary>
        /// Seconds to wait between polls; it starts at 1, grows by 1 on each retried error up to 5,
        /// and is set back to 1 by a 201 reply.
        /// </summary>
        private static float retryTime = 1;
        /// <summary>
        /// Last HTTP status from the start-session call; after polling stops, the client connects
        /// only if this is 200.
        /// </summary>
        private static int responseCode;

        /// <summary>
        /// The setter raises OnRoomChanged on every assignment, including null and the same room
        /// again.
        /// </summary>
        public static Room Current
        {
            get { return _Current; }
            private set
            {
                _Current = value;
                OnRoomChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// EnterRoomEnumerator raises this after Current is already set, so OnRoomChanged
        /// subscribers see the new room before BeforeRoomChange subscribers do.
        /// </summary>
        public static event Action<Room> BeforeRoomChange;
        public static event Action<Room> OnRoomChanged;

        /// <summary>
        /// Re-runs the whole entry with the same Current object and bypasses the same-server-key
        /// check in EnterRoom. It returns null when there is no room with a server key.
        /// </summary>
        public static Coroutine RejoinRoom()
        {
            if (Current == null || string.IsNullOrEmpty(Current.serverKey))
            {
                Debug.Log("RoomManager::RejoinRoom: No room to rejoin!");
                return null;
            }
            
            return instance.StartCoroutine(EnterRoomEnumerator(Current));
        }
        
        /// <summary>
        /// Current is set at the very start of entry, so a second call with the same key while
        /// entry is running is rejected. Both sides being null also count as equal, so
        /// EnterRoom(null) with no current room does nothing.
        /// </summary>
        public static Coroutine EnterRoom(Room room)
        {
            if (Current?.serverKey == room?.serverKey)
            {
                Debug.Log($"RoomManager: Already in or entering room {room?.name}!");
                return null;
            }

            return instance.StartCoroutine(EnterRoomEnumerator(room));
        }
        
        /// <summary>
        /// Same as EnterRoom, but first tells the other session members to change scene as well.
        /// </summary>
        public static Coroutine EnterRoomAll(Room room)
        {
            if (Current?.serverKey == room?.serverKey)
            {
                Debug.Log($"RoomManager: Already in or entering room {room?.name}!");
                return null;
            }

            
            // This is sent over the still-open session before the entry coroutine disconnects it
            // one frame later.
            SessionClient.Instance.SendReliable(Message.Scene.Change, new SceneChange()
            {
                Ip = room.ip,
                Port = room.port,
                ServerKey = room.serverKey,
            });

            return instance.StartCoroutine(EnterRoomEnumerator(room));
        }

        /// <summary>
        /// There is no guard, so this also runs when no room is current.
        /// </summary>
        public static Coroutine ExitRoom()
        {
            return instance.StartCoroutine(ExitRoomEnumerator());
        }
        
        public static Coroutine GetRoomByServerKey(string serverKey, Action<Room> onSuccess, Action<string> onError)
        {
            return instance.StartCoroutine(GetRoomByServerKeyEnumerator(serverKey, onSuccess, onError));
        }

        /// <summary>
        /// This only sets a flag and touches no Unity objects, so code off the main thread can call
        /// it; Update starts the exit on the next frame.
        /// </summary>
        public static void ThreadSafeExitRoom()
        {
            threadSafeExitRoom = true;
        }
        
        public static void ThreadSafeRejoin()
        {
            threadSafeRejoin = true;
        }

        /// <summary>
        /// Public flags that Update checks every frame; each is cleared after its action has been
        /// started.
        /// </summary>
        public static bool threadSafeExitRoom;
        public static bool threadSafeRejoin;

        /// <summary>
        /// Steps run in this order: set the room, notify, reset tools, wait one frame, disconnect,
        /// load the loading scene, poll the session service, then connect.
        /// </summary>
        private static IEnumerator EnterRoomEnumerator(Room room)
        {
            // Current must be set before polling, because OnSessionStatus writes the session
            // details into Current.
            Current = room;
            BeforeRoomChange?.Invoke(room);

            VRTools.SetDefaultTool(VRTools.LEFT_CONTROLLER_ID);
            VRTools.SetDefaultTool(VRTools.RIGHT_CONTROLLER_ID);

            // Waits one frame before disconnecting, so other objects can finish their logic for
            // the current frame.
            yield return new WaitForEndOfFrame();

            if (SessionClient.Instance == null)
            {
                Debug.LogWarning("RoomManager::EnterRoomEnumerator: No SessionClient instance found!");
            }
            else if (SessionClient.Instance.IsConnected)
            {
                SessionClient.Instance.Disconnect();
            }

            yield return Managers.SceneManager.LoadLoadingScene();
            
            var sessionData = new SessionDataRequest()
            {
                serverKey = room.serverKey,
                serviceUrl = ConfigManager.Config.ZensatraBaseUrl,
            };
            
            // Clears shared state left by an earlier entry; a successful entry or an error leaves
            // retryTime at 0, which would otherwise remove the delay between polls.
            responseCode = 0;
            retryTime = 1;
            retryIteration = 0;
            keepPolling = true;
            while (keepPolling)
            {
                // Each request finishes and calls OnSessionStatus before keepPolling is read
                // again, so the callback alone decides whether the loop goes on.
                yield return Instance.StartCoroutine(AuthenticationTools.Instance.UnprocessedAuthenticatedRequest<SessionDataRequest>(ConfigManager.Config.StartSession, sessionData, Instance.OnSessionStatus));
                if (keepPolling)
                {
                    // The delay is skipped once the callback has stopped polling, so a success or
                    // an error moves on at once.
                    yield return new WaitForSeconds(retryTime);
                }
            }

            // room is the object OnSessionStatus updated through Current, so the connect uses the
            // session-services URL and port from the 200 reply.
            if (responseCode == 200)
            {
                if (ConfigManager.Config.ForceTunneling)
                {
                    SessionClient.Instance.ConnectWithTunneling(room.ip, room.port, room.serverKey, room.webrtcSignalingToken);
                }
                else
                {
                    SessionClient.Instance.Connect(room.ip, room.port, room.serverKey, room.webrtcSignalingToken);
                }
            }
        }

        /// <summary>
        /// Runs the actions that the thread-safe flags requested, here on the main thread.
        /// </summary>
        private void Update()
        {
            if (threadSafeRejoin)
            {
                // Reload room
                RoomManager.RejoinRoom();
                threadSafeRejoin = false;
            }

            if (threadSafeExitRoom)
            {
                RoomManager.ExitRoom();
                threadSafeExitRoom = false;
            }
        }

        /// <summary>
        /// Maps each start-session reply onto the polling state (keepPolling, retryTime,
        /// retryIteration) and, on success, onto Current; on a failure it hands off to
        /// OnSessionStatusError.
        /// </summary>
        private void OnSessionStatus(string json, int httpCode)
        {
            responseCode = httpCode;
            
            switch (httpCode) {
                case 200:
                    // Session already validated and ready to join
                    var sessionResponse = JsonUtility.FromJson<SessionData>(json);
                    if (sessionResponse != null)
                    {
                        // The session-services URL replaces the room's ip, so the later connect
                        // targets the session host rather than the address from the room listing.
                        Current.ip = sessionResponse.sessionServicesUrl;
                        Current.port = sessionResponse.sessionServicesPort;
                        Current.dailyMeetingToken = sessionResponse.dailyMeetingToken;
                        Current.webrtcSignalingToken = sessionResponse.webrtcSignalingToken;
                        Current.mediaProxyChannelName = sessionResponse.mediaProxyChannelName;
                        Debug.Log($"mediaProxyChannelName: {sessionResponse.mediaProxyChannelName}");

                        keepPolling = false;
                        // retryTime is cleared along with keepPolling; the next entry resets it to
                        // 1 before it is used again.
                        retryTime = 0;
                    }
                    else
                    {
                        OnSessionStatusError("Our sincerest apologies!\nInvalid session data...", "We have to be honest, we don't know what went wrong this time.\nTry to connect again and if that doesn't resolve the problem, please contact Zensatra support.", "Ok", $"Received null JSON with http code {httpCode}.");
                    }                                     
                    break;
                // Resetting to 1 second also restarts any backoff built up by earlier retried
                // errors, while retryIteration keeps its count.
                case 201:
                    // Session is still validating and not yet ready to join
                    // Do nothing and try again later
                    keepPolling = true;
                    retryTime = 1;
                    break;
                // These four statuses carry an Error JSON body, and its errorCode string decides
                // whether to retry or give up.
                case 400:
                case 406:
                case 409:
                case 416:
                    // Error json expected
                    // 400 - Bad request
                    // 406 - Could not figure out what to do for this request
                    // 409 - Client resource conflict, context not known to server
                    // 416 - Requested range not satisfiable
                    var errorDetails = JsonUtility.FromJson<Error>(json);
                    if (errorDetails != null)
                    {
                        switch(errorDetails.errorCode)
                        {
                            // Retried with growing delay. Example: starting from retryTime 1, four
                            // code 1 replies in a row give waits of 2, 3, 4 and 5 seconds, and
                            // after that the wait stays at 5.
                            case "1":
                                // Retry
                                if (retryIteration < maxRetries)
                                {
                                    keepPolling = true;
                                    retryIteration++;
                                    retryTime = Mathf.Min(retryTime + 1, 5);
                                }
                                else 
                                {
                                    OnSessionStatusError("Our sincerest apologies!", "We have to be honest, we don't know what went wrong this time.\nTry to connect again and if that doesn't resolve the problem, please contact Zensatra support.", "Ok", $"Exceeded retry with http code {httpCode} and JSON Error code of {errorDetails.errorCode}");
                                }
                                break;
                            // This code and codes 4 and 5 are never retried; they end entry at
                            // once with a dialog.
                            case "2":
                                OnSessionStatusError("Oops, a blast from the past! ", "This space instance seems to be in a legacy format and no longer compatible with current session management. Please ask your Team administrator to remove it and re-create a new space instance manually.", "Ok", $"Exceeded retry with http code {httpCode} and JSON Error code of {errorDetails.errorCode}"); 
                                break;
                            // Shares retryIteration with codes 1 and 6, so mixed retryable codes
                            // together use up the same limit of maxRetries.
                            case "3":
                                // Retry
                                Debug.LogWarning($"RoomManager::OnSessionStatus: Encountered misconfigured session host, retrying!");
                                if (retryIteration < maxRetries)
                                {
                                    keepPolling = true;
                                    retryIteration++;
                                    retryTime = Mathf.Min(retryTime + 1, 5);
                                }
                                else
                                {
                                    OnSessionStatusError("Misconfigured session host. Our bad, sorry!", "Please let us know about this and we will start resolving the problem.", "Ok", $"Exceeded retry with http code {httpCode} and JSON Error code of {errorDetails.errorCode}"); 
                                }
                                break;
                            case "4":
                                OnSessionStatusError("Your host capacity is exceeded.", "You seem to have plenty of friends! The current maximum number of running sessions for your organization license may be exceeded.\n\nPlease contact your Team admin and request an upgraded license with more session service capacity.", "Ok", $"Exceeded retry with http code {httpCode} and JSON Error code of {errorDetails.errorCode}"); 
                                break;
                            case "5":
                                OnSessionStatusError("Unknown error.\nThis is a mystery to us as well.", "This error may be related to a temporary connection failure.\nPlease try again. If the problem persists, contact Zensatra support.", "Ok", $"Exceeded retry with http code {httpCode} and JSON Error code of {errorDetails.errorCode}");
                                break;
                            // Retried like code 1, and the server's description and details are
                            // also logged on each retry.
                            case "6":
                                // Retry
                                if (retryIteration < maxRetries)
                                {
                                    keepPolling = true;
                                    retryIteration++;
                                    retryTime = Mathf.Min(retryTime + 1, 5);
                                    Debug.Log($"RoomManager::OnSessionStatus: Received code {errorDetails.errorCode}, {errorDetails.errorDescription}\n\n{errorDetails.errorDetails}");
                                }
                                else
                                {
                                    OnSessionStatusError("Our sincerest apologies!\nConnection count exceeded.", "We have to be honest, we don't know what went wrong this time.\nTry to connect again and if that doesn't resolve the problem, please contact Zensatra support.", "Ok", $"Exceeded retry with http code {httpCode} and JSON Error code of {errorDetails.errorCode}");
                                }
                                break;
                            // Any errorCode not listed ends entry, including a missing errorCode.
                            default:
                                // Unknown error, exit
                                OnSessionStatusError("Our sincerest apologies!\nUnknown error encountered.", "We have to be honest, we don't know what went wrong this time.\nTry to connect again and if that doesn't resolve the problem, please contact Zensatra support.", "Ok", $"Exceeded retry with http code {httpCode} and JSON Error code of {errorDetails.errorCode}");
                                break;
                        }
                    }
                    else
                    {
                        OnSessionStatusError("Invalid data error.\nPlease, contact our support", "This is baffling, an error code without data or description.\nOur sincerest apologies. Please contact Zensatra support.", "Ok", $"Received null JSON with http code {httpCode}.");
                    }
                    break;
                // Every status other than 200, 201 and the four error statuses ends entry; the
                // body is not parsed.
                default:                    
                    // Unknown error, exit
                    OnSessionStatusError("Our sincerest apologies!\nUnknown error.", "We have to be honest, we don't know what went wrong this time.\nTry to connect again and if that doesn't resolve the problem, please contact Zensatra support.", "Ok", $"Received unknown http code {httpCode}.");
                    break;
            }
        }
        
        /// <summary>
        /// Clearing Current raises OnRoomChanged with null, and clearing keepPolling ends the loop
        /// in EnterRoomEnumerator. The exit is requested through the flag, so Update starts it on
        /// the next frame rather than inside this callback.
        /// </summary>
        private void OnSessionStatusError(string header, string breadText, string button, string logMessage)
        {
            Debug.LogError($"RoomManager::OnSessionStatusError: {logMessage}");            
            Current = null;
            RoomManager.keepPolling = false;
            RoomManager.retryIteration = 0;
            RoomManager.retryTime = 0;
            RoomManager.ThreadSafeExitRoom();
            UIDialogManager.ShowErrorDialog(header, breadText, button);
        }

        /// <summary>
        /// Leaves the current room: resets tools, disconnects, loads the home scene, fixes up input
        /// rotation, and then unloads the previous scene bundle.
        /// </summary>
        private static IEnumerator ExitRoomEnumerator()
        {
            VRTools.SetDefaultTool(VRTools.LEFT_CONTROLLER_ID);
            VRTools.SetDefaultTool(VRTools.RIGHT_CONTROLLER_ID);

            // Wait for the end of frame before fully loading exiting/entering room
            // This gives other objects one frame to finish any remaining
            // logic
            yield return new WaitForEndOfFrame();

            if (SessionClient.Instance == null)
            {
                Debug.LogWarning("RoomManager::ExitRoomEnumerator: No SessionClient instance found!");
            }
            else if (SessionClient.Instance.IsConnected)
            {
                SessionClient.Instance.Disconnect();
            }
            // The bundle URL is read before Current is cleared, because it is needed after the
            // home scene has loaded.
            var currentBundle = Current?.sceneUrl;

            Current = null;

            yield return Managers.SceneManager.LoadHomeScene();
            
            // In VR mode the toolbar is shown again when the home scene is reached.
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR)
            {
                Toolbar.Show();
            }
            
            // In keyboard-and-mouse mode the input rotation is zeroed first; the head-based
            // correction below is then applied on top of it.
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                InputManager.Instance?.SetRotation(Vector3.zero);
            }
            
            // Scene might have had a different initial rotation
            // Find the local avatar's head and offset input manager
            // by angle on y-axis between input manager and head
            var head = Avatars.Avatars.TryGetLocalBodyPart(Zensatra.Protocol.Proto.Avatar.BodyPart.Head);
            if (head)
            {
                // Projecting the forward vector onto the horizontal plane removes head pitch, so
                // only the yaw is measured.
                var headYAxis = Vector3.ProjectOnPlane(head.transform.forward, Vector3.up);
                // Example: a head turned 30 degrees to the right of world forward gives +30, and
                // the input manager is then rotated by -30.
                var angle = Vector3.SignedAngle(Vector3.forward, headYAxis, Vector3.up);
                InputManager.Instance?.Rotate(-angle);
            }

            InputManager.Instance?.Reset();
            
            // The previous bundle is unloaded only after the home scene has finished loading.
            SceneManager.UnloadBundleByURL(currentBundle);
        }

        #region GraphQL
        /// <summary>
        /// Types for the GraphQL lookup; the response is read with Json.NET, so data and errors map
        /// by field name.
        /// </summary>
        [Serializable]
        private struct SpaceByServerKeyError
        {
            public string message;
        }
        
        [Serializable]
        private struct SpaceByServerKeyData
        {
            public Room spaceByServerKey;
        }
        
        [Serializable]
        private struct SpaceByServerKeyParameters
        {
            public string serverKey;
        }
        
        [Serializable]
        private struct SpaceByServerKeyRequest
        {
            public string operationName;
            public string query;
            public SpaceByServerKeyParameters variables;
        }
        
        [Serializable]
        private struct SpaceByServerKeyResponse
        {
            public SpaceByServerKeyData data;
            public SpaceByServerKeyError[] errors;
        }
        
        /// <summary>
        /// Posts one GraphQL query and reports exactly one result through onSuccess or onError, or
        /// nothing if the chosen callback is null.
        /// </summary>
        private static IEnumerator GetRoomByServerKeyEnumerator(string serverKey, Action<Room> onSuccess, Action<string> onError)
        {
            // The query declares an optional $teamId that the variables never supply. It does not
            // ask for tokens or channel names, so those stay null until entry fills them.
            var request = new SpaceByServerKeyRequest
            {
                operationName = "SpaceByServerKey",
                query = "query SpaceByServerKey($teamId: ID, $serverKey: String!) { spaceByServerKey(teamId: $teamId, serverKey: $serverKey) { name, ip,port, sceneName, sceneUrl, serverKey, thumbnailUrl, team { teamId } } }",
                variables = new SpaceByServerKeyParameters
                {
                    serverKey = serverKey
                }
            };
            
            
            yield return Instance.StartCoroutine(AuthenticationTools.Instance.UnprocessedAuthenticatedRequest(
                ConfigManager.Config.GraphQL,
                request,
                (json, httpCode) =>
                {
                    if (httpCode != 200)
                    {
                        onError?.Invoke($"Fetching space by server key failed with code {httpCode}");
                        return;
                    }
                    var response = JsonConvert.DeserializeObject<SpaceByServerKeyResponse>(json);
                    // Only the first GraphQL error message is passed on, and these errors win over
                    // any data in the same reply.
                    if (response.errors != null && response.errors.Length > 0)
                    {
                        onError?.Invoke(response.errors[0].message);
                        return;
                    }
                    // A 200 reply with no errors can still carry no space, for example when the
                    // key matches nothing the caller can reach.
                    if (response.data.spaceByServerKey == null)
                    {
                        onError?.Invoke($"Accessible space not found with server key {serverKey}");
                        return;
                    }
                    onSuccess?.Invoke(response.data.spaceByServerKey);
                }
            ));
        }
        #endregion
    }
}
