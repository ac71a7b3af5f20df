/*
 * Turns a BoxCollider on this object into stored Bounds, removing the collider, and holds the
 * Manipulator assigned to this volume.
 */
using Zensatra.Tools;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

namespace Zensatra.Tools
{
	public class GrabVolume : MonoBehaviour
	{
		public Manipulator Manipulator => manipulator;
		public Bounds Bounds { get; set; }
		
		Manipulator manipulator;
		
		void Awake()
		{
			var boxCollider = gameObject.GetComponent<BoxCollider>();
			// The bounds are in the collider's local space.
			Bounds = new(boxCollider.center, boxCollider.size);
			Destroy(boxCollider);
		}

		public void SetManipulator(Manipulator manipulator) {
			this.manipulator = manipulator;
		}
	}
}
