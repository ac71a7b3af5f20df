/*
 * Keeps VR tools spawned from tablet prefabs in sync with tool messages, tracking each one by name
 * in spawnedTools. A "Change tool" message with state 1 spawns a tool or returns it to its
 * attachment point. State 2 removes the tool if it is attached and otherwise marks its app closed.
 * LateUpdate snaps attached tools to their attachment points each frame, respawns destroyed tools
 * whose app is still open and drops closed ones. Picking a tool up through VRTools marks it
 * detached, and changes are broadcast on the status topic with the tool's color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensatra.JalnoRel.UI;
using Zensatra.Interfaces;
using Zensatra.Tools;
using Zensatra.Utils;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Zensatra.JalnoRel.Components
{
    public class Tool : MonoBehaviour
    {
        /// <summary>
        /// JSON shape for the spawn position message; value is applied as the attachment point's
        /// local position.
        /// </summary>
        public struct ToolPosition
        {
            public string name;
            public Vector3 value;
        }
        
        /// <summary>
        /// Bookkeeping for one spawned tool; both flags start true, so a new entry counts as open
        /// and attached until told otherwise.
        /// </summary>
        private class SpawnedTool
        {
            public VRTool Tool;
            public Transform AttachmentPoint;
            public bool IsAppOpen = true;
            public bool IsAttached = true;
        }


        /// <summary>
        /// Status payload broadcast on change; args carries the color for tools that have one and
        /// is null for removed tools.
        /// </summary>
        [Serializable]
        struct ToolStatusData<T>
        {
            public string name;
            public bool active;
            public bool attached;
            public T args;
        }

        /// <summary>
        /// Incoming payload for tool and color messages; state selects the action in ChangeTool,
        /// and args.value holds the color string in UpdateToolColor.
        /// </summary>
        struct ChangeToolData<T>
        {
            public string name;
            public int state;
            public T args;
        }

        // new tool topic
        const string ChangeToolTopic = "Change tool";
        const string ToolColorTopic = "Change tool color";

        const string SpawnPositionTopic = "Set spawn position";

        const string ToolStatusChangeTopic = "Tool status changed";

        /// <summary>
        /// Contains runtime spawned tools with full object but we must 
        /// destroy that object when app is closed. So we keep only relevant information.
        /// No need to use tool names because the prefar name is the same as the tool name.
        /// </summary>
        private Dictionary<string, SpawnedTool> spawnedTools = new Dictionary<string, SpawnedTool>();

        /// <summary>
        /// Maps each tablet prefab to its spawn transform; it is built lazily on the first spawn
        /// and never rebuilt afterward.
        /// </summary>
        private Dictionary<VRTool, Transform> spawnableTools;

        void OnEnable()
        {
            VRTools.LeftToolChanged += OnVRToolsLeftToolChanged;
            VRTools.RightToolChanged += OnVRToolsRightToolChanged;
            Messaging.AddListener(ChangeToolTopic, ChangeTool);
            Messaging.AddListener(ToolColorTopic, UpdateToolColor);
            Messaging.AddListener(SpawnPositionTopic, SetSpawnPosition);
        }
        
        void OnDisable()
        {
            VRTools.LeftToolChanged -= OnVRToolsLeftToolChanged;
            VRTools.RightToolChanged -= OnVRToolsRightToolChanged;
            Messaging.RemoveListener(ChangeToolTopic, ChangeTool);
            Messaging.RemoveListener(ToolColorTopic, UpdateToolColor);
            Messaging.RemoveListener(SpawnPositionTopic, SetSpawnPosition);
        }

        // synchronize and make sure that spawned Tools are present: Useful for pen clean hotkey
        void LateUpdate()
        {
            if (spawnedTools == null)
                return;
            
            List<string> remove = null;
            // A destroyed tool reads as null through Unity's overloaded equality. SpawnTool finds
            // the existing entry and only replaces its Tool, so the dictionary is not modified
            // during this loop. Removals are collected and applied afterward, because removing
            // while enumerating throws.
            foreach (var id in spawnedTools)
            {
                if (id.Value.Tool == null)
                {
                    if (id.Value.IsAppOpen)
                    {
                        SpawnTool(id.Key);
                    }
                    else
                    {
                        if (remove == null)
                            remove = new List<string>();
                        remove.Add(id.Key);
                    }
                    
                    continue;
                }
                
                // Detached tools stay where the user left them; only open, attached tools follow
                // their attachment point.
                if (id.Value.IsAppOpen && id.Value.IsAttached)
                {
                    id.Value.Tool.transform.SetPositionAndRotation(id.Value.AttachmentPoint.position, id.Value.AttachmentPoint.rotation);
                }
            }

            remove?.ForEach(r => spawnedTools.Remove(r));
        }
        
        private void OnVRToolsLeftToolChanged(GameObject controller, VRTool tool)
        {
            OnToolChanged(controller, tool);
        }

        private void OnVRToolsRightToolChanged(GameObject controller, VRTool tool)
        {
            OnToolChanged(controller, tool);
        }
        
        /// <summary>
        /// Both controller events share this handler and ignore the controller. Taking a tracked
        /// tool in hand marks it detached, so LateUpdate stops snapping it.
        /// </summary>
        private void OnToolChanged(GameObject controller, VRTool tool)
        {
            if (tool)
            {
                if (spawnedTools?.ContainsKey(tool.Name) ?? false)
                {
                    spawnedTools[tool.Name].IsAttached = false;
                    ToolStatusChange(tool.Name);
                }
            }
        }

        void ChangeTool(string message)
        {
            var data = JsonUtility.FromJson<ChangeToolData<StringMessage>>(message);
            // Example: state 2 for a detached tool keeps it in the scene and marks its app closed;
            // once that object is destroyed, LateUpdate drops the entry instead of respawning it.
            switch (data.state)
            {
                case 1:
                    ResetTool(data.name);
                    break;
                case 2:
                    DespawnTool(data.name, true);
                    break;
                default:
                    Debug.LogWarning($"Tool::ChangeTool: Unknown state {data.state}");
                    break;
            }
        }


        void UpdateToolColor(string message)
        {
            var color = JsonUtility.FromJson<ChangeToolData<StringMessage>>(message);
            string name = color.name;
            string value = color.args.value;
            // The lookup runs first and short-circuits, so no parse is tried for an unknown name;
            // the color string must be an HTML color such as "#FF0000".
            if (spawnedTools.TryGetValue(name, out var tool)
                && ColorUtility.TryParseHtmlString(value, out var c))
            {
                var iColor = tool.Tool.GetComponent<IColor>();
                if (iColor != null)
                {
                    iColor.SetColor(c);
                    ToolStatusChange(name);
                }
                else
                {
                    Debug.LogError("Tool::UpdateToolColor: Unable to locate Color interface for tool " + name);
                }
            }
            else
            {
                // A failed lookup leaves tool null, which is what tells the two error cases apart.
                Debug.LogError("Tool::UpdateToolColor: " + (tool == null ? $"Unknown tool {name}" : $"Unable to parse color {value}"));
            }
        }

        void SpawnTool(string name)
        {
            // The cache holds only tablet tools with both a prefab and a spawn transform. Each
            // prefab may appear once, since Dictionary.Add throws on a repeated key.
            if (spawnableTools == null)
            {
                spawnableTools = new Dictionary<VRTool, Transform>();
                JalnoRel.UI.Tablet.GetTools().Where(t => t.prefab && t.spawn).ForEach(t =>
                {
                    spawnableTools.Add(t.prefab, t.spawn);
                });
            }

            // string.Equals here is an ordinal, case-sensitive match against each prefab's Name.
            VRTool prefab = spawnableTools.Keys.FirstOrDefault(t => t.Name.Equals(name));
            if (prefab == null)
            {
                Debug.LogError("Tool::SpawnTool: Prefab for tool " + name + " not found!");
                return;
            }
            if (spawnableTools.TryGetValue(prefab, out Transform spawn))
            {
                VRTool tool = Instantiate(prefab, spawn.position, spawn.rotation);
                // A respawn after the tool was destroyed reuses the entry and keeps its flags
                // apart from IsAttached; a tool with a color component also triggers a pen reset
                // request.
                if (spawnedTools.TryGetValue(name, out SpawnedTool existing))
                {
                    existing.Tool = tool;
                    existing.IsAttached = true;
                    if (tool.GetComponent<IColor>() != null) // reset pen color for unity to behave random
                    {
                        Messaging.Send(new Message<BooleanMessage> { topic = "Pen reset request", args = new BooleanMessage { value = true } });
                    }
                }
                else
                {
                    // The spawn transform itself becomes the attachment point, so SetSpawnPosition
                    // moves both the point the tool follows and the place where later respawns
                    // appear.
                    spawnedTools.Add(tool.Name, new SpawnedTool { Tool = tool, IsAttached = true, AttachmentPoint = spawn });
                }
            }
        }

        void DespawnTool(string name, bool isAttachedRequired = false)
        {
            if (spawnedTools.TryGetValue(name, out SpawnedTool tool))
            {
                // Without the attached requirement the tool is always removed. Removing the entry
                // before the broadcast makes ToolStatusChange report the tool as inactive.
                if (!isAttachedRequired || (isAttachedRequired && tool.IsAttached))
                {
                    spawnedTools.Remove(name);
                    Destroy(tool.Tool.gameObject);
                    ToolStatusChange(name);
                }
                else if (isAttachedRequired && !tool.IsAttached) // tool is open but removed => let unity clean up deletes
                {
                    tool.IsAppOpen = false;
                }
            }
            else
            {
                Debug.LogError("Tool::DespawnTool: Spawned tool not found spawnedTools listing!");
            }
        }

        void SetSpawnPosition(string message)
        {
            var position = JsonUtility.FromJson<ToolPosition>(message);
            if (spawnedTools.TryGetValue(position.name, out var tool))
            {
                // The local position is relative to the attachment point's parent; unknown names
                // are ignored without a log.
                tool.AttachmentPoint.localPosition = position.value;
            }
        }
        
        void ResetTool(string name)
        {
            // For a tracked tool, only tools with Id -1 are moved back and reattached here; others
            // just reopen, and LateUpdate snaps them if they are still attached.
            if (spawnedTools.TryGetValue(name, out var toolData))
            {
                if (toolData.Tool.Id == -1) // packed, always detached tools
                {
                    toolData.Tool.transform.SetPositionAndRotation(toolData.AttachmentPoint.position, toolData.AttachmentPoint.rotation);
                    toolData.IsAttached = true;
                }

                toolData.IsAppOpen = true;
            }
            else
            {
                // An untracked name spawns a fresh tool, which SpawnTool registers as open and
                // attached.
                SpawnTool(name);
            }

            ToolStatusChange(name);
        }
        
        /// <summary>
        /// Three outcomes: a tracked tool with a color component sends active, its attached flag
        /// and its color as "#RRGGBB" (pure red gives "#FF0000"); a tracked tool without one sends
        /// nothing; an untracked name sends inactive and detached with null args.
        /// </summary>
        void ToolStatusChange(string name)
        {
            if (spawnedTools.TryGetValue(name, out var tool))
            {
                var color = tool.Tool.GetComponent<IColor>();
                if (color != null)
                {
                    Messaging.Send(new Message<ToolStatusData<StringMessage>>
                    {
                        topic = ToolStatusChangeTopic,
                        args = new ToolStatusData<StringMessage>
                                            {
                                                name = name,
                                                active = true,
                                                attached = tool.IsAttached,
                                                args = new StringMessage { value = "#" + ColorUtility.ToHtmlStringRGB(color.GetColor()) },
                        }
                    });
                }
            }
            else
            {
                Messaging.Send(new Message<ToolStatusData<object>>
                {
                    topic = ToolStatusChangeTopic,
                    args = new ToolStatusData<object>
                    {
                        name = name,
                        active = false,
                        attached = false,
                        args = null
                    }
                });
            }
        }
    }
}
