/*
 * Points an avatar's eyes at the nearest speaking avatar, or else straight ahead with random
 * jitter. Each frame UpdateTarget may pick a new speaker, then UpdateAvatarEyes passes the
 * target's position, or the jittered point, to the sibling AvatarEyesRotation. A coroutine started
 * in Start re-rolls the jitter every 0.5 to 2 seconds.
 */
using System.Collections;
using System.Linq;
using Zensatra.Audio;
using Zensatra.Avatars.Behaviours;
using Zensatra.Protocol.Proto;
using UnityEngine;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Avatars
{
    [RequireComponent(typeof(AvatarEyesRotation))]
    public class AvatarEyeMovement : MonoBehaviour
    {
        private AvatarEyesRotation eyes;
        private Vector3 saccadeOffset = Vector3.zero;
        public Transform AvatarRoot;

        // Used to prevent quick target switching when multiple peers are speaking
        private float timeSpentLooking;

        private Transform target;

        private void Awake()
        {
            eyes = GetComponent<AvatarEyesRotation>();
        }

        private void Start()
        {
            StartCoroutine(UpdateSaccadeOffset());
        }

        private void Update()
        {
            UpdateTarget();
            UpdateAvatarEyes();
        }

        private IEnumerator UpdateSaccadeOffset()
        {
            while (true)
            {
                yield return new WaitForSeconds(Random.Range(0.5f, 2.0f));
                saccadeOffset = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f), 0);
            }
        }

        private void UpdateTarget()
        {
            timeSpentLooking += Time.deltaTime;
            // A found target is held for at least one second. While none is found the timer is not
            // reset, so the search repeats every frame.
            if (timeSpentLooking > 1f)
            {
                target = GetClosestVisibleSpeaker();
                if (target != null)
                {
                    this.timeSpentLooking = 0f;
                }
            }
        }

        private void UpdateAvatarEyes()
        {
            if (this.target == null)
            {
                this.LookAtRandomDirection();
            }
            else
            {
                this.eyes.LookAt(target.position);
            }
        }

        private void LookAtRandomDirection()
        {
            // An offset component of 0.5 aims about 27° off forward, because it is added to the
            // unit forward vector before scaling.
            this.eyes.LookAt(this.transform.position + 5 * (this.transform.forward + saccadeOffset));
        }

        private Transform GetClosestVisibleSpeaker()
        {
            // Without a local avatar head nothing is returned, even if remote avatars are
            // speaking.
            var localHead = Avatars.Local?.TryGetBodyPart(Zensatra.Protocol.Proto.Avatar.BodyPart.Head)?.transform;
            if (localHead == null)
            {
                return null;
            }

            var localIsSpeaking = localHead && Zensatra.Audio.Microphone.Speaking;
            // Remote candidates exclude this avatar's own root, must have a speaking
            // VoiceBehaviour and a head inside the eyes' angle limit, and are ranked by distance
            // from AvatarRoot.
            var remote = Avatars.Remotes.Where(a =>
                    a.transform != AvatarRoot && a.GetComponentInChildren<VoiceBehaviour>() is VoiceBehaviour voice &&
                    voice.Speaking)
                .Select(a => a.TryGetBodyPart(Zensatra.Protocol.Proto.Avatar.BodyPart.Head)).Where(a =>
                {
                    if (a != null)
                    {
                        return eyes.IsWithinAngleLimit(a.transform.position);
                    }

                    return false;
                })
                .Select(a => a.transform).OrderBy(t => Vector3.Distance(t.position, AvatarRoot.position)).FirstOrDefault();

            // When both the local user and a remote speaker qualify, the one nearer to this
            // transform wins, and a tie goes to the local head. The local head is never
            // angle-checked.
            if (localIsSpeaking && remote)
            {
                if (Vector3.Distance(this.transform.position, localHead.position) <=
                    Vector3.Distance(this.transform.position, remote.position))
                {
                    return localHead;
                }

                return remote;
            }

            if (remote)
            {
                return remote;
            }

            if (localIsSpeaking)
            {
                return localHead;
            }

            return null;
        }
    }
}
