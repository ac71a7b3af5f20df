/*
 * Wraps one native speech graphics player handle. The constructor creates the player from a config
 * pointer, then reads its animation node array, keeping a raw pointer to the node structs and a
 * managed copy of each node name. GetAnimationNode hands back a node and its name by index, and
 * the finalizer destroys the native player.
 */
namespace Zensatra.Systems.SpeechGraphics {
	using System;
	using System.Runtime.InteropServices;
	using global::SpeechGraphics;
	using UnityEngine;

	public unsafe class SGPlayer {
		public IntPtr PlayerHandle { get { return playerHandle; } }

		IntPtr playerHandle = IntPtr.Zero;

		/// <summary>
		/// Valid node indices run from 0 to AnimNodesCount - 1.
		/// </summary>
		uint animNodesCount;
		public uint AnimNodesCount { get { return animNodesCount; } }
		
		SG.SG_AnimationNode* animNodes;
		public SG.SG_AnimationNode* AnimNodes { get { return animNodes; } }
		
		IntPtr animNodesManagedPtr;
		public IntPtr AnimNodesManagedPtr { get { return animNodesManagedPtr; } }

        string[] animNodeNames;


        /// <summary>
        /// Pointer indexing is not bounds checked, so index must lie in that range.
        /// </summary>
        public void GetAnimationNode(int index, out SG.SG_AnimationNode node, out string nodeName) {
            node = animNodes[index];
            nodeName = animNodeNames[index];
        }

		unsafe void GetAnimationNodes() {
			SG_COM.SG_COM_GetAnimationNodes(playerHandle, out animNodesManagedPtr, out animNodesCount);
			// Reads the returned address as an array of AnimNodesCount node structs.
			animNodes = (SG.SG_AnimationNode*)(animNodesManagedPtr.ToPointer());

            animNodeNames = new string[animNodesCount];
            for(int i = 0; i < animNodesCount; i++)
            {
                SG.SG_AnimationNode tNode = animNodes[i];
                // Each name is marshalled once here, so later lookups reuse the cached string.
                string tName = Marshal.PtrToStringAnsi(tNode.name);
                animNodeNames[i] = tName;
            }
        }

		public SGPlayer(IntPtr playerConfigPtr) {
			SG_COM.SG_COM_CreatePlayer (playerConfigPtr, out playerHandle);
			GetAnimationNodes();
		}

		/// <summary>
		/// Runs when the garbage collector finalizes the object; zeroing the handle keeps a second
		/// pass from destroying it again.
		/// </summary>
		~SGPlayer() {
			if (playerHandle != IntPtr.Zero) {
				SG_COM.SG_COM_DestroyPlayer (playerHandle);
				playerHandle = IntPtr.Zero;
			}
		}

		public void LogException(SG_COM.SG_COM_Error ec) {
			if (ec == SG_COM.SG_COM_Error.SG_COM_ERROR_EXCEPTION) {
				IntPtr excPtr = SG_COM.SG_COM_GetExceptionText ();
				if (excPtr != IntPtr.Zero) {
					Debug.Log ("[SGCOM] : " + Marshal.PtrToStringAnsi (excPtr));
				} else {
					Debug.Log ("[SGCOM] : Failed to get exception text.");
				}
			}
		}
	}
}
