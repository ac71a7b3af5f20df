/*
 * Keeps tools spawned from prefabs at fixed spawn points and reports their state. Each entry in
 * spawnedTools is keyed by prefab name and records the instance and whether it still sits at its
 * spawn point. ResetTool creates or moves the instance there, a hand taking it (reported through
 * the VRTools tool-changed events) marks it detached, and Update pins attached tools to their
 * spawn transforms and reacts to instances destroyed elsewhere. Each state change is reported
 * through OnToolChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Tools
{
    public class ToolSpawner : MonoBehaviour
    {
        [Tooltip("List of available tools")]
        [SerializeField] private List<ToolSpawnInfo> toolSpawnInfos = new List<ToolSpawnInfo>();

        [Serializable]
        class ToolSpawnInfo
        {
            public GameObject toolPrefab;
            public Transform transform;
        }

        class SpawnedToolState
        {
            public GameObject gameObject;
            public bool attached;
        }

        /// <summary>
        /// Keyed by prefab name, the same name used to find the prefab and spawn transform in
        /// toolSpawnInfos.
        /// </summary>
        private Dictionary<string, SpawnedToolState> spawnedTools = new Dictionary<string, SpawnedToolState>();

        /// <summary>
        /// Arguments are the tool name, whether an instance exists, and whether it is at its spawn
        /// point.
        /// </summary>
        public event Action<string, bool, bool> OnToolChanged;

        private void Awake()
        {
            // Only logs; with an empty list no name is found later, so ResetTool refuses every
            // tool.
            if (toolSpawnInfos == null || toolSpawnInfos.Count < 1)
            {
                Debug.LogError("Tool prefabs are missing");
            }

            // The hand flag is passed on, but the handler does not use it.
            VRTools.LeftToolChanged += (controllerGO, vrTool) => OnInHandToolChanged(false, controllerGO, vrTool);
            VRTools.RightToolChanged += (controllerGO, vrTool) => OnInHandToolChanged(true, controllerGO, vrTool);
        }

        public void DespawnTool(string name)
        {
            if (!spawnedTools.TryGetValue(name, out var state))
            {
                return;
            }
            if (state.gameObject)
            {
                Destroy(state.gameObject);
                // Set to null so SendToolStatus below reports the tool as not spawned; attached
                // keeps its previous value.
                state.gameObject = null;
            }

            spawnedTools.Remove(name);
            SendToolStatus(name, state);
        }

        public void ResetTool(string name)
        {
            // Only names that match a configured prefab can be spawned.
            var prefab = FindPrefab(name);
            if (prefab == null)
            {
                Debug.LogError("Cannot spawn tool with name " + name + " because the prefab was not found.");
                return;
            }

            var state = FindState(name);
            if (state == null)
            {
                state = new SpawnedToolState { gameObject = null, attached = false };
                spawnedTools.Add(name, state);
            }

            // An existing instance is reused and just moved back, so resetting a tool that is in a
            // hand returns it to its spawn point.
            if (state.gameObject == null)
            {
                state.gameObject = Instantiate(prefab);
                if (state.gameObject == null)
                {
                    Debug.LogError("Spawning tool failed! Name: " + name);
                    spawnedTools.Remove(name);
                    return;
                }
            }

            GetSpawnTargetTransform(name, out Vector3 pos, out Quaternion rot);
            state.gameObject.transform.SetPositionAndRotation(pos, rot);
            // Marked attached so Update keeps it pinned to the spawn transform until a hand takes
            // it.
            state.attached = true;
            SendToolStatus(name, state);
        }

        public bool IsAttached(string name)
        {
            var state = FindState(name);
            return state != null && state.attached;
        }

        public bool IsToolSpawned(string name)
        {
            var state = FindState(name);
            return state != null && state.gameObject != null;
        }

        public T GetToolComponent<T>(string name)
        {
            var state = FindState(name);
            if (state == null)
            {
                return default(T);
            }

            // A destroyed instance yields default, the same result as an unknown name.
            return state.gameObject != null ? state.gameObject.GetComponent<T>() : default(T);
        }

        private void OnInHandToolChanged(bool rightHand, GameObject controllerGO, VRTool vrTool)
        {
            if (vrTool)
            {
                // change states of previous tool attached to hand
                // this is called every time because sometimes "instance" of changed event calls gets  for example right hand event and it contains left hand info.
                foreach (var it in spawnedTools)
                {
                    // Only an attached entry is changed and reported, so repeated events for the
                    // same tool send one update.
                    if (it.Value.gameObject == vrTool.gameObject && it.Value.attached)
                    {
                        it.Value.attached = false;
                        SendToolStatus(it.Key, it.Value);
                    }
                }
            }
        }

        void Update()
        {
            // Changes are collected first because ResetTool and DespawnTool modify spawnedTools,
            // which cannot change while it is being enumerated.
            List<string> resetList = new List<string>();
            List<string> despawnList = new List<string>();

            // Iterate all spawned tools
            foreach (var it in spawnedTools)
            {
                // Unity's null check also catches instances destroyed by other code.
                if (it.Value.gameObject == null)
                {
                    // already despawned
                    if (it.Value.attached)
                    {
                        // An attached tool that was destroyed is spawned again at its spawn point
                        // on this frame's reset pass; a detached one is removed from tracking and
                        // reported as gone.
                        resetList.Add(it.Key);
                    }
                    else
                    {
                        despawnList.Add(it.Key);
                    }
                }
                else
                {
                    if (it.Value.attached)
                    {
                        // sense if tool mesh has moved and send new transformation
                        // eg. on tool activation tool mesh has offset when attached to controller
                        GetSpawnTargetTransform(it.Key, out Vector3 pos, out Quaternion rot);
                        it.Value.gameObject.transform.SetPositionAndRotation(pos, rot);
                    }
                }
            }

            // Process delayed state changes
            foreach (var it in resetList)
            {
                ResetTool(it);
            }

            foreach (var it in despawnList)
            {
                DespawnTool(it);
            }
        }

        private SpawnedToolState FindState(string name)
        {
            SpawnedToolState state = null;
            if (!spawnedTools.TryGetValue(name, out state))
            {
                return null;
            }

            return state;
        }

        private GameObject FindPrefab(string name)
        {
            if (toolSpawnInfos == null)
            {
                return null;
            }
            // The first entry whose prefab name matches wins; entries without a prefab are skipped
            // by the null-conditional.
            ToolSpawnInfo info = toolSpawnInfos.Find(a => a.toolPrefab?.name == name);
            if (info != null)
            {
                return info.toolPrefab;
            }

            return null;
        }

        private void SendToolStatus(string name, SpawnedToolState state)
        {
            OnToolChanged?.Invoke(name, state.gameObject != null, state.attached);
        }

        private void GetSpawnTargetTransform(string name, out Vector3 pos, out Quaternion rot)
        {
            ToolSpawnInfo info = toolSpawnInfos.Find(a => a.toolPrefab?.name == name);
            if (info == null || info.transform == null)
            {
                // Falls back to the spawner's own pose so the tool is still placed.
                Debug.LogError("Tool spawn configuration is invalid for tool " + name + ". Using tablet's position instead.");
                pos = transform.position;
                rot = transform.rotation;
                return;
            }

            pos = info.transform.position;
            rot = info.transform.rotation;
        }
    }
}
