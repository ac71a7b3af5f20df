/*
 * Drives scene loading for the session. Once the client is ready it asks for the scene; a response
 * addressed to this client leads to downloading the scene bundle with retries, loading it, and
 * raising BeforeSceneLoaded and AfterSceneLoaded around the load. A watchdog leaves the room if no
 * response arrives within ten seconds. Scene change messages are acted on only after a load has
 * finished.
 */
using System;
using System.Collections;
using Zensatra.JalnoRel.Components;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.UI;
using UnityEngine;
using Space = Zensatra.JalnoRel.Components.Space;

namespace Zensatra.Network.Handlers
{
    /*
     * LocalScene
     *
     * Listens for scene change packets from the network, and loads the specified scene.
     */
    public class LocalScene : MonoBehaviour
    {
        /// <summary>
        /// Static and raised around every load; DynamicObjectInstatiator resets its registry on the
        /// first and requests the object list on the second.
        /// </summary>
        public static event Action BeforeSceneLoaded;
        public static event Action AfterSceneLoaded;
        /// <summary>
        /// False from Initialize until ChangeScene completes; SceneChange ignores messages while it
        /// is false.
        /// </summary>
        public static bool InScene { get; private set; }

        /// <summary>
        /// Extra attempts after the first; with 1, the download runs at most twice.
        /// </summary>
        [SerializeField, Tooltip("How many times scene download is retried")]
        private int sceneDownloadRetryLimit = 1;

        private bool receivedSceneResponse;

        private void Start()
        {
            SessionClient.Instance.OnReady(Initialize, true);
        }

        private void Initialize()
        {
            // Reset on each Initialize, and the response flag is cleared before the watchdog
            // starts.
            InScene = false;
            SessionClient.Instance.ListenReliable<SceneResponse>(Message.Scene.Response, SceneResponse);
            SessionClient.Instance.ListenReliable<SceneChange>(Message.Scene.Change, SceneChange);
            SessionClient.Instance.SendReliable(Message.Scene.Request,
                new ClientIdentity() { ClientId = SessionClient.Instance.ClientId });
            receivedSceneResponse = false;
            StartCoroutine(AwaitSceneResponseEnumerator());
        }

        private void SceneChange(SceneChange change)
        {
            // Until a scene has loaded, changes are dropped rather than queued.
            if(!InScene) return;
            Space.RequestJoinSpace(change.ServerKey);
        }

        private void SceneResponse(SceneResponse response)
        {
            // Set for any response, even one for another client, which is enough to stop the
            // watchdog.
            receivedSceneResponse = true;
            if(response?.ClientId == SessionClient.Instance.ClientId)
            {
                if(string.IsNullOrEmpty(response.Name) || string.IsNullOrEmpty(response.Url))
                {
                    // Scene data is malformed or missing
                    UIDialogManager.ShowErrorDialog(
                        "Sorry, it's our fault!\nConfiguration Error.",
                        "Scene configuration is malformed.\n" +
                        "Please contact Zensatra support to enable us to resolve the matter.",
                        "Contact support",
                        ()=>
                        {
                            // The contact action only logs; the other callback leaves the room.
                            Debug.Log("Contacting Support");
                        },
                        ()=>
                        {
                            RoomManager.ExitRoom();
                        },
                        "Ok"
                        );
                }

                ChangeSceneInternal(response.Name, response.Url);
            }
        }

        private IEnumerator AwaitSceneResponseEnumerator()
        {
            // Waits ten seconds of scaled game time, then checks only the flag; a response
            // received in the meantime leaves the room untouched.
            yield return new WaitForSeconds(10);
            if (!receivedSceneResponse)
            {
                RoomManager.ExitRoom();
                UIDialogManager.ShowErrorDialog("Your virtual space is not responding.\nNetwork Error", 
                    "There was no response from the server, so we failed to fetch the Space data. " +
                    "This might happen if the connection is not good, so please try again. " +
                    "If that does not resolve the problem, check your connection. " +
                    "If that does not help either, contact your Team administrator."
                    , "Ok", ()=>{ });
            }
        }

        private void ChangeSceneInternal(string name, string url)
        {
            StartCoroutine(ChangeSceneInternalEnumerator(name, url));
        }

        private IEnumerator ChangeSceneInternalEnumerator(string sceneName, string sceneUrl)
        {
            var retryCount = 0;
            string error = null;
            // Trace with limit 1: attempt 0 fails, logs counter 0 and moves to 1; since 1 <= 1,
            // attempt 1 runs. If it fails too, the counter becomes 2 and the loop ends with error
            // still set.
            do
            {
                yield return SceneManager.DownloadBundle(sceneUrl, retryCount, ()=>
                {
                    // Success clears any error left by an earlier failed attempt, so the check
                    // below sees the latest outcome.
                    error = null;
                },(e)=>
                {
                    error = e;
                }, true);

                if(string.IsNullOrEmpty(error)) break;
                Debug.LogError($"{nameof(LocalScene)}::{nameof(ChangeSceneInternalEnumerator)}: Failed to download bundle, reason {error}. Retry counter {retryCount++}");
            } while(retryCount <= sceneDownloadRetryLimit);

            if(string.IsNullOrEmpty(error))
            {
                StartCoroutine(ChangeScene(sceneName, sceneUrl));
            } else
            {
                // After the last failed attempt the room is left and the error text is shown; no
                // scene event fires.
                RoomManager.ExitRoom();
                UIDialogManager.ShowErrorDialog("Error loading a space", error, "Ok", ()=>{}, null, "", 0);
            }
        }

        private IEnumerator ChangeScene(string sceneName, string sceneUrl)
        {
            yield return SceneManager.LoadBundleIntoMemory(sceneUrl, sceneName);
            // Raised after the bundle is in memory but before the scene loads, so listeners reset
            // before new objects can register.
            BeforeSceneLoaded?.Invoke();
            yield return SceneManager.LoadScene(sceneName);
            AfterSceneLoaded?.Invoke();
            // Set last, so SceneChange only acts once the AfterSceneLoaded handlers have run.
            InScene = true;
        }
    }
}
