/*
 * Writes the local pose of an XR node to this transform every frame. For HardwareTracker, Index
 * picks the zero-based match among trackers in the node-state list.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;
using System.Collections.Generic;
using Zensatra.Managers;

namespace Zensatra.Input
{
    public class XRTransform : MonoBehaviour
    {
        [FormerlySerializedAs("node")]
        public XRNode Node;

        public int Index = 0;

        List<XRNodeState> nodeStates;

        private void Update()
        {
            if(Node == XRNode.HardwareTracker)
            {
                // The list is created once and refilled every frame.
                if(nodeStates == null) nodeStates = new List<XRNodeState>();
                InputTracking.GetNodeStates(nodeStates);
                int counter = 0;
                foreach (XRNodeState state in nodeStates)
                {
                    if (state.nodeType == Node)
                    {
                        if (counter == Index)
                        {
                            if (state.TryGetPosition(out Vector3 pos) && state.TryGetRotation(out Quaternion rot))
                            {
                                transform.localPosition = pos;
                                transform.localRotation = rot;
                            }

                            // Returns even when the pose reads fail, so the previous pose is kept
                            // instead of falling through.
                            return;
                        }

                        counter++;
                    }
                }
            }

            // Also reached when fewer than Index+1 hardware trackers are present; InputTracking is
            // then queried for the node directly.
            transform.localPosition = InputTracking.GetLocalPosition(Node);
            transform.localRotation = InputTracking.GetLocalRotation(Node);
        }
    }
}
