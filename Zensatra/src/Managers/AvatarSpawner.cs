/*
 * Places the local player in each newly activated scene that is not a UI scene, or that is the
 * home scene. SpawnAvatar resets input, polls every 100 ms until the active scene is loaded, and
 * sorts Respawn-tagged objects into mesh areas and plain points. It then raises readyToSpawn, so
 * the next LateUpdate runs Spawn. Spawn samples random points on the areas, rejects points crowded
 * by remote avatar heads and applies any AvatarSpawnOrientation. It moves the player through
 * InputManager, signals the session client when connected, and clears the flag, so each request
 * spawns once.
 */
using Zensatra.Avatars;
using Zensatra.Input;
using Zensatra.Network;
using Zensatra.Network.Avatars;
using Zensatra.Utils;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zensatra.Managers
{
    [InstantiateOnStart]
    public class AvatarSpawner : ZensatraManager<AvatarSpawner>
    {
        private List<MeshFilter> spawnAreas = new List<MeshFilter>();
        private List<Transform> spawnPoints = new List<Transform>();
        private LocalAvatar localAvatar;
        private static float personalSpace = 0.5f;
        private static float minHeightOffset = 2f;

        protected override void Awake()
        {
            base.Awake();
            DontDestroyOnLoad(gameObject);
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnActiveSceneChange;
            // The local avatar is taken once from the session client's object; it is used only in
            // Spawn's OnReady call.
            localAvatar = SessionClient.Instance.GetComponent<LocalAvatar>();
        }

        private void OnDestroy()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnActiveSceneChange;
        }

        private void OnActiveSceneChange(Scene sourceScene, Scene targetScene)
        {
            if (!SceneManager.IsUiScene || SceneManager.InHomeScene)
            {
                SpawnAvatar();
            }
        }

        private async void SpawnAvatar()
        {
            InputManager.Instance.Reset();
            // Polls in 100 ms steps. Because the method is async void, callers continue at once,
            // and readyToSpawn is the only signal that scanning has finished.
            while (!UnityEngine.SceneManagement.SceneManager.GetActiveScene().isLoaded)
            {
                await Task.Delay(100);
            }
            FindSpawnObjects();
            readyToSpawn = true;
        }

        private bool readyToSpawn = false;

        private void LateUpdate()
        {
            if (readyToSpawn)
            {
                Spawn();
            }
        }

        private void FindSpawnObjects()
        {
            // The lists are rebuilt for each scene, so nothing from the previous scene is kept. A
            // Respawn object with a MeshFilter counts as an area, and any other as a point.
            spawnPoints.Clear();
            spawnAreas.Clear();
            GameObject[] respawns = GameObject.FindGameObjectsWithTag("Respawn");

            foreach (GameObject respawn in respawns)
            {
                MeshFilter filter = respawn.GetComponent<MeshFilter>();
                if (filter != null)
                {
                    spawnAreas.Add(filter);
                }
                else
                {
                    spawnPoints.Add(respawn.transform);
                }
            }

            Debug.Log($"Found {spawnPoints.Count} spawn points and {spawnAreas.Count} spawn areas in scene");
        }

        private void Spawn()
        {
            // With no areas, the player keeps its current position, but the session client is
            // still signalled below.
            if (spawnAreas.Count == 0)
            {
                Debug.Log($"No spawn areas defined, staying at origin...");
            }
            else
            {
                bool spawnObjectFound = false;
                int sanityCounter;
                Vector3 spawnPosition = Vector3.zero;
                // Makes up to 100 random draws, and areas may repeat. If every draw is occupied,
                // the last sampled position is used anyway. If no entry yields a MeshFilter,
                // spawnPosition stays at the origin.
                for (sanityCounter = 0; !spawnObjectFound && sanityCounter < 100; sanityCounter++)
                {
                    int objectNumber = Random.Range(0, spawnAreas.Count);

                    var spawn = spawnAreas[objectNumber]?.GetComponent<MeshFilter>();
                    if (spawn != null)
                    {
                        spawnPosition = spawn.GetRandomPointOnSurface();
                        if (IsSpawnPositionFree(spawnPosition))
                        {
                            AvatarSpawnOrientation orientation = spawn.GetComponent<AvatarSpawnOrientation>();
                            if (orientation)
                            {
                                var targetPos = orientation.targetTransform? orientation.targetTransform.position : spawn.transform.position;
                                // Facing direction, flattened to the horizontal: toward the target
                                // (or the area itself) when orientTowardsPosition is set,
                                // otherwise along the target's or the area's forward axis.
                                var flatForward = Vector3.ProjectOnPlane(orientation.orientTowardsPosition
                                    ? (targetPos - spawnPosition).normalized
                                    : orientation.targetTransform ? orientation.targetTransform.forward: spawn.transform.forward, Vector3.up);
                                var lookQ = Quaternion.LookRotation(flatForward, Vector3.up);
                                InputManager.Instance?.SetRotation(lookQ.eulerAngles);

                                var userHead = InputManager.Instance?.Input.Head;
                                // Cancels the user's current head yaw: the signed angle from
                                // flatForward to the head is negated. For example, a head turned
                                // 20° about +Y from flatForward gives Rotate(-20).
                                if (userHead)
                                {
                                    var flatHead = Vector3.ProjectOnPlane(userHead.forward, Vector3.up);
                                    var angleDiff = Vector3.SignedAngle(flatForward, flatHead, Vector3.up);
                                    InputManager.Instance?.Rotate(-angleDiff);
                                }
                            }

                            spawnObjectFound = true;
                            Debug.Log(
                                $"Spawned in spawn area #{objectNumber} ({spawnAreas[objectNumber].name}) at {spawnPosition}");
                        }
                        else
                        {
                            Debug.Log($"Spawn location occupied, finding another one...");
                        }
                    }
                }

                if (sanityCounter >= 100)
                {
                    Debug.Log($"Couldn't find free spawn point in 100 iterations, using occupied location...");
                }

                InputManager.Instance.SetPosition(spawnPosition);
            }

            // Runs whether or not an area was found, but only while connected.
            if (SessionClient.Instance.IsConnected)
            {
                SessionClient.Instance.OnReady(localAvatar.EnableGetModelMessages, false);
            }

            readyToSpawn = false;
        }

        private bool IsSpawnPositionFree(Vector3 point)
        {
            bool spawnPositionFree = true;

            // A point is occupied if any remote head is within personalSpace (0.5) horizontally
            // and less than minHeightOffset (2) vertically. For example, a head at (0.3, 1.7, 0)
            // blocks the point (0, 0, 0). Remotes without a head are ignored, and with no remotes
            // every point is free.
            foreach (Avatars.Avatar a in Avatars.Avatars.Remotes)
            {
                Vector3 point2d = point;
                point2d.y = 0;
                var avatarHead = a?.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.Head)?.transform;
                if (avatarHead != null)
                {
                    var headPos = avatarHead.position;
                    var headPos2d = headPos;
                    headPos2d.y = 0;
                    if ((point2d - headPos2d).magnitude < personalSpace && Mathf.Abs(point.y-headPos.y) < minHeightOffset)
                    {
                        spawnPositionFree = false;
                    }
                }
            }

            return spawnPositionFree;
        }

        /// <summary>
        /// Moves the avatar back to a new starting position
        /// </summary>
        public void ResetPosition()
        {
            // Reruns the whole sequence, including the input reset, the scene wait and the rescan;
            // the move itself happens in a later LateUpdate.
            SpawnAvatar();
        }
    }
}
