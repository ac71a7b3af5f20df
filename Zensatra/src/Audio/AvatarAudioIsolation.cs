/*
 * Mutes or unmutes remote avatars' voice sources according to isolator colliders on physics layer
 * 22. After a non-UI scene loads, two coroutines run every half second. One records whether this
 * object sits inside an isolator and which one. The other walks RemoteClients and applies the rule
 * to each built avatar. Inside an isolator, only remote sources in that same isolator stay
 * audible. Outside one, remote sources inside any isolator are muted and the rest are audible.
 * Loading a UI scene stops both coroutines.
 */
using System.Collections;
using Zensatra.Avatars;
using Zensatra.Managers;
using UnityEngine;
using Avatar = Zensatra.Avatars.Avatar;

namespace Zensatra.Audio
{
    public class AvatarAudioIsolation : MonoBehaviour
    {
        /// <summary>
        /// This bit mask selects layer 22 alone, so both overlap checks see only isolator
        /// colliders.
        /// </summary>
        private const int IsolatorLayerMask = 1 << 22;

        public bool isIsolated;
        private GameObject currentIsolator;

        private Coroutine isolationCoroutine;
        private Coroutine remoteClientsCoroutine;

        private void OnEnable()
        {
            SceneManager.SceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            SceneManager.SceneLoaded -= OnSceneLoaded;
        }

        private void OnSceneLoaded(bool isUiScene)
        {
            if (isUiScene)
            {
                if (isolationCoroutine != null)
                {
                    StopCoroutine(isolationCoroutine);
                }

                if (remoteClientsCoroutine != null)
                {
                    StopCoroutine(remoteClientsCoroutine);
                }
            }
            else
            {
                // The coroutines are started only for non-UI scenes, so isolation is evaluated
                // only there.
                isolationCoroutine = StartCoroutine(HandleClientIsolation());
                remoteClientsCoroutine = StartCoroutine(FindRemoteClients());
            }
        }

        private IEnumerator HandleClientIsolation()
        {
            while (true)
            {
                yield return new WaitForSeconds(0.5f);

                // A sphere of radius 0.1 around this object. When several isolators overlap, the
                // last collider returned is taken as the current isolator.
                var localIsolators = Physics.OverlapSphere(transform.position, 0.1f, IsolatorLayerMask);
                if (localIsolators.Length >= 1)
                {
                    isIsolated = true;
                    currentIsolator = localIsolators[localIsolators.Length - 1].gameObject;
                } else {
                    isIsolated = false;
                    currentIsolator = null;
                }
            }
        }

        private IEnumerator FindRemoteClients()
        {
            while (true)
            {
                yield return new WaitForSeconds(0.5f);

                if (RemoteClients.Instance.Clients.Count > 0)
                {
                    foreach(var remoteClient in RemoteClients.Instance.Clients)
                    {
                        // Clients holds null for ids whose avatar has not been built yet, and
                        // those entries are skipped.
                        if (remoteClient.Value != null)
                        {
                            HandleRemoteIsolation(remoteClient.Key, remoteClient.Value);
                        }
                    }
                }
            }
        }

        private void HandleRemoteIsolation(uint ClientId, Avatar avatar)
        {
            var remoteAudioSource = avatar.GetComponentInChildren<QueuedAudioSource>();
            // Here "same isolator state" only means the remote source is inside some isolator. The
            // loop below keeps the last overlapping one.
            var sameIsolatorState = true;

            if (remoteAudioSource)
            {
                var remoteAudioSourceIsolator = Physics.OverlapSphere(remoteAudioSource.transform.position, 0.1f, IsolatorLayerMask);

                GameObject remoteIsolatorGameObject = null;
                if (remoteAudioSourceIsolator.Length >= 1)
                {
                    foreach (var isolator in remoteAudioSourceIsolator)
                    {
                        remoteIsolatorGameObject = isolator.gameObject;
                        sameIsolatorState = true;
                    }
                } else {
                    remoteIsolatorGameObject = null;
                    sameIsolatorState = false;
                }

                // Example: local listener in isolator A and remote in A gives unmuted; remote in B
                // or in no isolator gives muted.
                if (isIsolated)
                {
                    if (!sameIsolatorState)
                    {
                        remoteAudioSource.SetMute(true);
                    }

                    if (sameIsolatorState)
                    {
                        if (currentIsolator && remoteIsolatorGameObject == currentIsolator)
                        {
                            remoteAudioSource.SetMute(false);
                        } else if (currentIsolator && remoteIsolatorGameObject != currentIsolator) {
                            remoteAudioSource.SetMute(true);
                        }
                    }
                } else { // Local Avatar Is not isolated
                    // Outside any isolator, the local listener hears only remote sources that are
                    // also outside one.
                    if (!sameIsolatorState)
                    {
                        remoteAudioSource.SetMute(false);
                    }

                    if (sameIsolatorState)
                    {
                        remoteAudioSource.SetMute(true);
                    }
                }
            } else {
                Debug.LogError("AvatarAudioIsolation::HandleRemoteIsolation:: Remote avatar QueuedAudioSource was not found.");
            }
        }
    }
}
