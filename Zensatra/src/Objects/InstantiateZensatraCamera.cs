/*
 * Spawns the camera prefab once and parents it under the VRTools instance, then hides a
 * "DesktopUI(Clone)" object if one exists; calls make nothing new while the instance still exists.
 */
using UnityEngine;
using Zensatra.Managers;
using Zensatra.Tools;
using Zensatra.Avatars;
using Zensatra.Protocol.Proto;

namespace Zensatra.Objects
{
    public class InstantiateZensatraCamera : MonoBehaviour {
        public GameObject Prefab;

        private GameObject instantiated = null;

        void Awake() {
        }

        public void DoInstantiate() {
            if (instantiated) return;
            instantiated = Instantiate(Prefab);
            instantiated.transform.parent = VRTools.Instance.transform;
            GameObject.Find("DesktopUI(Clone)")?.SetActive(false);
        }

    }

}
