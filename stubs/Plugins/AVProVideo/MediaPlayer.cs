// Stand-in for RenderHeads AVPro Video's player (RenderHeads.Media.AVProVideo: MediaPlayer,
// IMediaControl, IMediaInfo, MediaPath, MediaPlayerEvent, ErrorCode, TimeRanges, Helper), written
// from this program's calls only. Nothing is decoded: an opened media is a blank stream of the
// nominal format below (a local file that does not exist gives an Error event instead); the player
// keeps the state it is told, and its playback time advances with the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Plugins;

namespace RenderHeads.Media.AVProVideo
{
    /// <summary>
    /// HasAudio and IsBuffering are fixed to false here, and volume and mute are only stored. AVPro
    /// Video reports whether the media has an audio track and whether it is buffering, and it
    /// applies volume and mute to the sound.
    /// </summary>
    public enum MediaPathType { AbsolutePathOrURL }

    public class MediaPath
    {
        public string Path { get; }
        public MediaPathType PathType { get; }
        public MediaPath(string path, MediaPathType pathType) { Path = path; PathType = pathType; }
    }

    public enum ErrorCode { None, LoadFailed }

    public class MediaPlayerEvent
    {
        public enum EventType
        {
            MetaDataReady, Ready, Started, FirstFrameReady, FinishedPlaying, Closing, Error, SubtitleChange,
            Stalled, Unstalled, StartedSeeking, FinishedSeeking, StartedBuffering, FinishedBuffering
        }

        readonly List<Action<MediaPlayer, EventType, ErrorCode>> listeners = new List<Action<MediaPlayer, EventType, ErrorCode>>();
        public void AddListener(Action<MediaPlayer, EventType, ErrorCode> call) => listeners.Add(call);
        public void RemoveListener(Action<MediaPlayer, EventType, ErrorCode> call) => listeners.Remove(call);
        public void Invoke(MediaPlayer mp, EventType et, ErrorCode code) { foreach (var l in listeners.ToArray()) l(mp, et, code); }
    }

    public struct TimeRange
    {
        public double StartTime, EndTime;
    }

    public class TimeRanges
    {
        readonly TimeRange[] ranges;
        public TimeRanges(params TimeRange[] ranges) { this.ranges = ranges; }
        public int Count => ranges.Length;
        public TimeRange this[int index] => ranges[index];
    }

    public interface IMediaControl
    {
        bool CanPlay();
        bool IsPlaying();
        bool IsPaused();
        bool IsFinished();
        bool IsLooping();
        bool IsSeeking();
        bool IsBuffering();
        bool IsMuted();
        void Play();
        void Pause();
        void Rewind();
        void SeekToFrame(int frame, float overrideFrameRate = 0f);
        void MuteAudio(bool mute);
        void SetPlaybackRate(float rate);
        void SetVolume(float volume);
        float GetVolume();
        void SetLooping(bool looping);
        double GetCurrentTime();
        int GetCurrentTimeFrames(float overrideFrameRate = 0f);
        TimeRanges GetBufferedTimes();
    }

    public interface IMediaInfo
    {
        int GetVideoWidth();
        int GetVideoHeight();
        float GetVideoFrameRate();
        int GetMaxFrameNumber();
        double GetDuration();
        int GetDurationFrames();
        bool HasAudio();
    }

    public static class Helper
    {
        public static int ConvertTimeSecondsToFrame(double seconds, float frameRate) => (int)Math.Floor(seconds * frameRate);
    }

    public class MediaPlayer : MonoBehaviour, IMediaControl, IMediaInfo
    {
        // The nominal format of the blank stream an opened media becomes.
        public static int NominalWidth = 1920, NominalHeight = 1080;
        public static float NominalFrameRate = 30;
        public static double NominalDuration = 3600;

        public MediaPath MediaPath { get; private set; } = new MediaPath("", MediaPathType.AbsolutePathOrURL);
        public IMediaControl Control => this;
        public IMediaInfo Info => this;
        public MediaPlayerEvent Events { get; } = new MediaPlayerEvent();
        public float PlaybackRate { get => rate; set => rate = value; }
        public float AudioVolume { get => volume; set => volume = value; }

        bool opened, playing, finished, looping, muted, seeking, firstFrameSent;
        float rate = 1, volume = 1;
        double time;

        public bool OpenMedia(MediaPathType pathType, string path, bool autoPlay = true) => OpenMedia(new MediaPath(path, pathType), autoPlay);

        public bool OpenMedia(MediaPath path, bool autoPlay = true)
        {
            CloseMedia();
            MediaPath = path;
            FrameHook.NextFrame(() =>
            {
                if (MediaPath != path) return;
                var p = path.Path ?? "";
                if (string.IsNullOrEmpty(p) || (Path.IsPathRooted(p) && !p.Contains("://") && !File.Exists(p)))
                {
                    Events.Invoke(this, MediaPlayerEvent.EventType.Error, ErrorCode.LoadFailed);
                    return;
                }
                opened = true;
                Events.Invoke(this, MediaPlayerEvent.EventType.MetaDataReady, ErrorCode.None);
                Events.Invoke(this, MediaPlayerEvent.EventType.Ready, ErrorCode.None);
                if (autoPlay) Play();
            });
            return true;
        }

        public void CloseMedia()
        {
            if (opened) Events.Invoke(this, MediaPlayerEvent.EventType.Closing, ErrorCode.None);
            opened = playing = finished = seeking = firstFrameSent = false;
            time = 0;
        }

        public void Play()
        {
            if (!opened) return;
            if (finished) { time = 0; finished = false; }
            playing = true;
            Events.Invoke(this, MediaPlayerEvent.EventType.Started, ErrorCode.None);
            if (!firstFrameSent)
            {
                firstFrameSent = true;
                Events.Invoke(this, MediaPlayerEvent.EventType.FirstFrameReady, ErrorCode.None);
            }
        }

        public void Pause() => playing = false;

        public void Stop()
        {
            playing = false;
            time = 0;
        }

        public void Rewind() => SeekToFrame(0);

        // A seek takes one frame: IsSeeking is true until the next frame.
        public void SeekToFrame(int frame, float overrideFrameRate = 0f)
        {
            if (!opened) return;
            time = Math.Clamp(frame / (overrideFrameRate > 0 ? overrideFrameRate : NominalFrameRate), 0, NominalDuration);
            finished = false;
            seeking = true;
            Events.Invoke(this, MediaPlayerEvent.EventType.StartedSeeking, ErrorCode.None);
            FrameHook.NextFrame(() =>
            {
                seeking = false;
                Events.Invoke(this, MediaPlayerEvent.EventType.FinishedSeeking, ErrorCode.None);
            });
        }

        protected void Update()
        {
            if (!playing || seeking) return;
            time += Time.deltaTime * rate;
            if (time < NominalDuration) return;
            if (looping) { time %= NominalDuration; return; }
            time = NominalDuration;
            playing = false;
            finished = true;
            Events.Invoke(this, MediaPlayerEvent.EventType.FinishedPlaying, ErrorCode.None);
        }

        public bool CanPlay() => opened;
        public bool IsPlaying() => playing;
        public bool IsPaused() => opened && !playing;
        public bool IsFinished() => finished;
        public bool IsLooping() => looping;
        public bool IsSeeking() => seeking;
        public bool IsBuffering() => false;
        public bool IsMuted() => muted;
        public void MuteAudio(bool mute) => muted = mute;
        public void SetPlaybackRate(float rate) => this.rate = rate;
        public void SetVolume(float volume) => this.volume = volume;
        public float GetVolume() => volume;
        public void SetLooping(bool looping) => this.looping = looping;
        public double GetCurrentTime() => time;
        public int GetCurrentTimeFrames(float overrideFrameRate = 0f) => Helper.ConvertTimeSecondsToFrame(time, overrideFrameRate > 0 ? overrideFrameRate : NominalFrameRate);
        /// <summary>
        /// The whole nominal duration reads as buffered as soon as a media is open, whereas AVPro
        /// Video reports only the ranges actually buffered so far.
        /// </summary>
        public TimeRanges GetBufferedTimes() => opened ? new TimeRanges(new TimeRange { StartTime = 0, EndTime = NominalDuration }) : new TimeRanges();

        public int GetVideoWidth() => opened ? NominalWidth : 0;
        public int GetVideoHeight() => opened ? NominalHeight : 0;
        public float GetVideoFrameRate() => NominalFrameRate;
        public int GetMaxFrameNumber() => GetDurationFrames() - 1;
        public double GetDuration() => opened ? NominalDuration : 0;
        public int GetDurationFrames() => Helper.ConvertTimeSecondsToFrame(GetDuration(), NominalFrameRate);
        public bool HasAudio() => false;
    }
}
