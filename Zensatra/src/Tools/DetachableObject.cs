/*
 * Lets an object leave its parent and later return to a stored parent, at the local position and
 * rotation it had when it woke.
 */
using UnityEngine;

namespace Zensatra.Tools
{
	[RequireComponent(typeof(GrabbableObject))]
	public class DetachableObject : MonoBehaviour
	{
		private Transform parent;
		private Vector3 orgPos;
		private Quaternion orgRotation; 
		
		private void Awake() {
			orgPos = gameObject.transform.localPosition;
			orgRotation = gameObject.transform.localRotation;
		}
		
		public void SetParent(Transform parent) {
			this.parent = parent;
		}
		
		public void DetachFromParent() {
			gameObject.transform.SetParent(null);
		}
		
		/// <summary>
		/// SetParent must have been called first, because the stored parent is dereferenced here.
		/// </summary>
		public void AttachToParent() {
			gameObject.transform.SetParent(parent.transform);
			gameObject.transform.localPosition = orgPos;
			gameObject.transform.localRotation = orgRotation;
		}
		
	}
}
