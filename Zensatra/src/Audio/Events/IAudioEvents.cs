/*
 * Defines the contract that audio event components follow, plus the serializable data for one
 * event. An ID is assigned to each template, and a clone takes its template's ID. Event types are
 * grouped by hundreds: playback in 1xx, stop in 2xx, fades in 3xx, and disable or enable from
 * 1000.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Zensatra.Audio.Events
{
    public interface IAudioEvents
    {
        public void SetId(string id);
        public string GetId();
        public GameObject GetGameObject();
        public bool ContainsEvent(string eventName);
        public void Trigger(string eventName);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation);
    }
    
    [Serializable]
    public struct AudioEvent
    {
        public AudioEventType Type;
        public string Name;
        public AnimationCurve FadeCurve;
        public float FadeDuration;
        public float IntervalDuration;
    }
    
    public enum AudioEventType
    {
        None = 0,
        Play = 100,
        PlayOneShot = 101,
        PlayInterval = 102,
        Stop = 200,
        FadeIn = 300,
        FadeOut = 301,
        Disable = 1000,
        Enable = 1001
    }
}
