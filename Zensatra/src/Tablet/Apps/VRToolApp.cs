/*
 * Tablet app that, in VR mode, finds or spawns one tool per tool type in a static list shared by
 * every app instance, places it at the pivot while it is attached, and listens for its activation.
 * The static attached flag records whether the tool still sits on the tablet. Activation clears
 * the flag, and disabling the app destroys the tool only while it is attached.
 */
using System;
using UnityEngine;
using Zensatra.Tools;
using System.Collections.Generic;
using System.Linq;

namespace Zensatra.Tablet.Apps
{
	public class VRToolApp : TabletAppBase
	{
		public GrabbableVRToolBase Tool { get; private set; }

		[Tooltip("The tool is instantiated under this pivot. Note that you have to account for the World Space distance.")]
		[SerializeField] private Transform toolPivot;
		[Tooltip("VR tool prefab.")]
		[SerializeField] private GrabbableVRToolBase toolPrefab;

		private VRTool leftTool => VRTools.Instance.LeftTool;
		private VRTool rightTool => VRTools.Instance.RightTool;

		public event Action ToolSpawned;

		private static bool attached = false;
		private static List<GrabbableVRToolBase> tools = new List<GrabbableVRToolBase>();

		private GrabbableVRToolBase subscribedTool;

		private void Start()
		{
			if (mode != TabletMode.VR) return;

			InitTool();

			if (leftTool != Tool && rightTool != Tool)
			{
				Tool.transform.position = toolPivot.transform.position;
				Tool.transform.rotation = toolPivot.transform.rotation;
				attached = true;
			}
			else
			{
				attached = false;
			}

			Tool.Activated += OnToolActivated;
			subscribedTool = Tool;
		}

		private void OnDisable()
		{
			if (Tool != null) // don't need to unsubscribe from event while OnDestroy()
			{
				Tool.Activated -= OnToolActivated;
				subscribedTool = null;
				if (attached)
					Destroy(Tool.gameObject);
			}
		}

		private void Update()
		{
			if (mode != TabletMode.VR) return;

			InitTool();

			// Subscribes again when InitTool returned a different tool, for example after the
			// previous one was destroyed and a new one spawned.
			if (Tool != subscribedTool)
			{
				Tool.Activated += OnToolActivated;
				subscribedTool = Tool;
			}
		}

		private void InitTool()
		{
			// Tools are matched by Type, so apps whose prefabs share a type share one instance;
			// destroyed entries are pruned after the lookup.
			Tool = tools.FirstOrDefault(t => t.Type == toolPrefab.Type);
			if (!Tool)
			{
				Tool = Instantiate(toolPrefab, toolPivot.position, toolPivot.rotation);
				tools.Add(Tool);
				attached = true;
				ToolSpawned?.Invoke();
			}

			tools.RemoveAll(r => r == null);
		}

		private void OnToolActivated() => attached = false;
	}
}
