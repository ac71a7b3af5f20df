namespace Zensatra.Systems.SpeechGraphics {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Avatars;
	using global::SpeechGraphics;
	using Unity.Collections;
	using UnityEngine;


	[RequireComponent(typeof(Zensatra.Avatars.Avatar))]
	public class SGAnimator : MonoBehaviour {
		/// <summary>
		/// Parallel to Infos: entry k of Transforms is the bone whose animation node and starting
		/// pose are held in entry k of Infos.
		/// </summary>
		public Transform[] Transforms { get; private set; }
		public NativeArray<BoneInfo> Infos { get; private set; }

		public SGPlayer Player { get; private set; }

		public struct BoneInfo {
			public int AnimNodeIndex;
			public Vector3 InitialPosition;
			public Quaternion InitialRotation;
		}

		private void OnDestroy() {
			if(Infos.IsCreated) {
				Infos.Dispose();
			}
		}

		private void InitializeAnimationTransforms() {
			Dictionary<String, Transform> transforms = new Dictionary<String, Transform>();
			// On a duplicate name the first transform found keeps the key, so a later bone with
			// the same name is never driven.
			GetComponentsInChildren<Transform>().ForEach(t => {
				//Add Transform to a dictionary which has the much faster lookup time then basic iterations compared to iterations using foreach.
				//Only difference being that adding multiple objects with the same will throw an error in dictionaries so for now we catch them and log a warning.
				try {
					transforms.Add(t.name, t);
				} catch {
					Debug.LogWarning("SGAnimator::InitializeAnimationTransforms: Transform with the name " + t.name + " has already been added! This is most likely an avatar asset and can be ignored...");
				}
			});
			uint nodesCount = Player.AnimNodesCount;
			List<Transform> nTransforms = new List<Transform>();
			List<BoneInfo> bInfos = new List<BoneInfo>();
			for(int i = 0; i < nodesCount; i++) {
				Player.GetAnimationNode(i, out SG.SG_AnimationNode node, out string jointName);

				// Node names may carry a '|' separated path; only the last segment is matched
				// against transform names, e.g. "a|b|jaw" gives "jaw".
				jointName = jointName.Split('|').LastOrDefault();

				// Only joint nodes with channels are mapped; eye, lid, head, neck and shape joints
				// are left to other systems. The checks are case sensitive.
				if(!string.IsNullOrEmpty(jointName) && node.type == SG.SG_AnimationNodeType.SG_JOINT && node.num_channels > 0 && !jointName.Contains("jntShape") && !jointName.Contains("eye") &&
					!jointName.Contains("Lid") && !jointName.Contains("head") && !jointName.Contains("neck")) {
					if(transforms.TryGetValue(jointName, out Transform t)) {
						nTransforms.Add(t);
						bInfos.Add(new BoneInfo { AnimNodeIndex = i, InitialPosition = t.localPosition, InitialRotation = t.localRotation });
					}
				}
			}
			Transforms = nTransforms.ToArray();
			// Persistent allocation outlives the frame and is released only in OnDestroy.
			Infos = new NativeArray<BoneInfo>(bInfos.ToArray(), Allocator.Persistent);
		}

		public void SetPlayer(SGPlayer player) {
			Player = player;
			// Mapping runs once; a later player reuses the first mapping, so it assumes the same
			// character's node layout.
			if(player != null && Transforms == null) {
				InitializeAnimationTransforms();
			}
		}
	}
}
