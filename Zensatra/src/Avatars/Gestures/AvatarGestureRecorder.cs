/*
 * Samples the local avatar's root, head and hands at a fixed rate while recording is on, then
 * turns the samples into a Transform animation clip. LateUpdate advances a time accumulator and
 * calls RecordFrame once per whole frame interval. Each call appends one array indexed by body
 * part. CreateAnimClip then builds seven curves per recorded part from those arrays. The expected
 * sequence is StartRecording, PauseRecording, CreateAnimClip, then ClearRecording before the next
 * take.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Avatars.Gestures
{
    /// <summary>
    /// Helper to record animations and save them to unity animation files.
    /// </summary>
    public class AvatarGestureRecorder : MonoBehaviour
    {
        [System.Serializable]
        public struct FrameInfo
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public float Time;
        }
        /// <summary>
        /// One slot per BodyPart value plus a final slot for the flying root. Parts are stored by
        /// casting BodyPart to int, so with N enum values the flying root sits at index N.
        /// </summary>
        private readonly int bodyPartCount = System.Enum.GetValues(typeof(Protocol.Proto.Avatar.BodyPart)).Length + 1;
        public float Framerate = 60;
        private readonly int flyingRootIndex = System.Enum.GetValues(typeof(Protocol.Proto.Avatar.BodyPart)).Length;
        private bool recording = false;
        private float recordingLength;
        public bool Recording => recording;    
        public float RecordingLength => recordingLength;
        public int FrameCount => frames.Count;
        private List<FrameInfo[]> frames = new List<FrameInfo[]>();
        private float acc;
        private Avatar localAvatar = null;

        private void RecordFrame()
		{

            // The avatar is looked up lazily. While none exists the call returns without a frame,
            // but LateUpdate has already advanced recordingLength, so the next stored frame's time
            // skips ahead.
            if (localAvatar == null)
            {
                localAvatar = Avatars.Local;
            }
            if (localAvatar == null)
            {
                return;
            }

            FrameInfo[] info = new FrameInfo[bodyPartCount];

            Transform bodyPartTransform = localAvatar.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.Root).transform;
            info[(int)Protocol.Proto.Avatar.BodyPart.Root].Position = bodyPartTransform.localPosition;
            info[(int)Protocol.Proto.Avatar.BodyPart.Root].Rotation = bodyPartTransform.localRotation;
            info[(int)Protocol.Proto.Avatar.BodyPart.Root].Time = recordingLength;

            // The head's height is moved onto the flying root, which keeps identity rotation and
            // zero x and z.
            Transform flyingRootTransform = localAvatar.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.Head).transform;
            info[flyingRootIndex].Position = new Vector3(0, flyingRootTransform.localPosition.y, 0);
            info[flyingRootIndex].Rotation = Quaternion.identity;
            info[flyingRootIndex].Time = recordingLength;

            // The head keeps only its horizontal offset, so Head under FlyingRoot restores the
            // full height. A head at local (0.1, 1.6, 0.2) becomes flying root (0, 1.6, 0) and
            // head (0.1, 0, 0.2).
            Vector3 pos = flyingRootTransform.localPosition;
            pos.y = 0;
            info[(int)Protocol.Proto.Avatar.BodyPart.Head].Position = pos;
            info[(int)Protocol.Proto.Avatar.BodyPart.Head].Rotation = flyingRootTransform.localRotation;
            info[(int)Protocol.Proto.Avatar.BodyPart.Head].Time = recordingLength;

            bodyPartTransform = localAvatar.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.LeftHand).transform;
            pos = bodyPartTransform.localPosition;
            // Hand heights are made relative to the flying root by subtracting the head height. A
            // hand at y 1.2 with the head at 1.6 is stored at -0.4.
            pos.y -= flyingRootTransform.localPosition.y;
            info[(int)Protocol.Proto.Avatar.BodyPart.LeftHand].Position = pos;
            info[(int)Protocol.Proto.Avatar.BodyPart.LeftHand].Rotation = bodyPartTransform.localRotation;
            info[(int)Protocol.Proto.Avatar.BodyPart.LeftHand].Time = recordingLength;

            bodyPartTransform = localAvatar.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.RightHand).transform;
            pos = bodyPartTransform.localPosition;
            pos.y -= flyingRootTransform.localPosition.y;
            info[(int)Protocol.Proto.Avatar.BodyPart.RightHand].Position = pos;
            info[(int)Protocol.Proto.Avatar.BodyPart.RightHand].Rotation = bodyPartTransform.localRotation;
            info[(int)Protocol.Proto.Avatar.BodyPart.RightHand].Time = recordingLength;

            frames.Add(info);
		}

        /// <summary>
        /// Unity LateUpdate function.
        /// </summary>
        private void LateUpdate()
        {
            if (recording)
            {
                // Fixed-step sampling: at 60 fps the step is about 0.0167 s, so a 0.05 s frame
                // yields three samples and the remainder carries over. Time advances before each
                // sample, so the first key lands at one step rather than at zero.
                acc += Time.deltaTime;
                float mod = 1 / Framerate;
                while (acc >= mod)
                {
                    acc -= mod;
                    recordingLength += mod;
                    RecordFrame();
                }
            }
        }

        /// <summary>
        /// Turns the frame keys into an animation curve.
        /// </summary>
        /// <param name="clip">Animation clip to create the animation for.</param>
        /// <param name="bodyPart">The bodypart to record (head, left hand, right hand, etc.)</param>
        /// <param name="path">Transform path of the bone</param>
        private void CreateAnimCurves(AnimationClip clip, Protocol.Proto.Avatar.BodyPart bodyPart, string path)
        {
            // Seven curves per part: position x, y and z, followed by rotation x, y, z and w.
            Keyframe[][] keys = new Keyframe[7][];
            keys[0] = new Keyframe[FrameCount];
            keys[1] = new Keyframe[FrameCount];
            keys[2] = new Keyframe[FrameCount];

            keys[3] = new Keyframe[FrameCount];
            keys[4] = new Keyframe[FrameCount];
            keys[5] = new Keyframe[FrameCount];
            keys[6] = new Keyframe[FrameCount];

            for (int i = 0; i < FrameCount; i++)
            {
                // All key times come from recordingLength, which advances by one frame interval
                // per sample.
                FrameInfo info = frames[i][(int)bodyPart];
                keys[0][i] = new Keyframe(info.Time, info.Position.x);
                keys[1][i] = new Keyframe(info.Time, info.Position.y);
                keys[2][i] = new Keyframe(info.Time, info.Position.z);

                keys[3][i] = new Keyframe(info.Time, info.Rotation.x);
                keys[4][i] = new Keyframe(info.Time, info.Rotation.y);
                keys[5][i] = new Keyframe(info.Time, info.Rotation.z);
                keys[6][i] = new Keyframe(info.Time, info.Rotation.w);
            }

            clip.SetCurve(path, typeof(Transform), "m_LocalPosition.x", new AnimationCurve(keys[0]));
            clip.SetCurve(path, typeof(Transform), "m_LocalPosition.y", new AnimationCurve(keys[1]));
            clip.SetCurve(path, typeof(Transform), "m_LocalPosition.z", new AnimationCurve(keys[2]));

            // Rotation is keyed as raw quaternion components, which is why the finished clip goes
            // through EnsureQuaternionContinuity.
            clip.SetCurve(path, typeof(Transform), "m_LocalRotation.x", new AnimationCurve(keys[3]));
            clip.SetCurve(path, typeof(Transform), "m_LocalRotation.y", new AnimationCurve(keys[4]));
            clip.SetCurve(path, typeof(Transform), "m_LocalRotation.z", new AnimationCurve(keys[5]));
            clip.SetCurve(path, typeof(Transform), "m_LocalRotation.w", new AnimationCurve(keys[6]));
        }

        /// <summary>
        /// Aggregates the animation curves.
        /// </summary>
        /// <param name="clip">Outputted animation clip with all the curves set.</param>
        public void CreateAnimClip(out AnimationClip clip)
        {
            clip = new AnimationClip();
            // These paths fix the hierarchy the clip drives. The flying-root slot is reached by
            // casting its index to BodyPart.
            CreateAnimCurves(clip, Protocol.Proto.Avatar.BodyPart.Root, "Root");
            CreateAnimCurves(clip, (Protocol.Proto.Avatar.BodyPart)flyingRootIndex, "Root/FlyingRoot");
            CreateAnimCurves(clip, Protocol.Proto.Avatar.BodyPart.Head, "Root/FlyingRoot/Head");
            CreateAnimCurves(clip, Protocol.Proto.Avatar.BodyPart.LeftHand, "Root/FlyingRoot/LeftHand");
            CreateAnimCurves(clip, Protocol.Proto.Avatar.BodyPart.RightHand, "Root/FlyingRoot/RightHand");
            // Realigns quaternion key signs so neighbouring keys interpolate along the shorter
            // path.
            clip.EnsureQuaternionContinuity();
        }

        public void StartRecording()
        {
            recording = true;
        }

        public void PauseRecording()
        {
            recording = false;
        }

        /// <summary>
        /// Resets time and frames but not the accumulator or the recording flag, so clearing during
        /// recording keeps sampling from time zero.
        /// </summary>
        public void ClearRecording()
        {
            recordingLength = 0;
            frames.Clear();
        }
    }
}
