// Stand-in for the Unity engine's animation types (Animator, Animation, AnimationClip,
// AnimationCurve, Keyframe, Avatar), written from this program's calls only. Animator parameters
// are held; curves evaluate for real; no clip plays.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
    }
    public struct AnimatorClipInfo { public AnimationClip clip { get; internal set; } }
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        static int Id(string name) => Shader.PropertyToID(name);
        public void SetBool(string name, bool value) => parameters[Id(name)] = value;
        public void SetFloat(string name, float value) => parameters[Id(name)] = value;
        public void SetFloat(int id, float value) => parameters[id] = value;
        public void SetInteger(string name, int value) => parameters[Id(name)] = value;
        public void SetInteger(int id, int value) => parameters[id] = value;
        public int GetInteger(string name) => GetInteger(Id(name));
        public int GetInteger(int id) => parameters.TryGetValue(id, out var v) && v is int i ? i : 0;
        /// <summary>
        /// The trigger stays true until set otherwise, since no state machine here consumes it.
        /// Unity resets a trigger when a transition uses it.
        /// </summary>
        public void SetTrigger(string name) => parameters[Id(name)] = true;
        /// <summary>
        /// Always the default here, so normalizedTime reads 0. Unity reports the layer's current
        /// state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        // No controller runs here, so no clip is playing.
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
    }
    public class Animation : Behaviour { }
    public class AnimationClip : Object
    {
        readonly Dictionary<(string, Type, string), AnimationCurve> curves = new Dictionary<(string, Type, string), AnimationCurve>();
        public float length { get; private set; }
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves[(relativePath, type, propertyName)] = curve;
            if (curve != null && curve.length > 0) length = Mathf.Max(length, curve[curve.length - 1].time);
        }
        /// <summary>
        /// Empty in this stub. Unity rewrites the clip's rotation keys so that neighbouring
        /// quaternions take the shorter path.
        /// </summary>
        public void EnsureQuaternionContinuity() { }
    }
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone(); Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time)); }
        public int length => keys.Length;
        public Keyframe this[int index] => keys[index];
        // Cubic Hermite between neighbouring keys with their tangents; clamped outside the keys.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            if (time >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
            int i = 1; while (keys[i].time < time) i++;
            Keyframe a = keys[i - 1], b = keys[i];
            float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * a.outTangent * dt + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
    }
    public class Avatar : Object { }
}
