using System.Reflection;
using RenderHeads.Media.AVProVideo;
using UnityEngine;
using Xunit;
using Zensatra.Interfaces;
using VideoPlayer = Zensatra.Media.Objects.VideoPlayer;

namespace Zensatra.Tests
{
    public class MediaTests
    {
        [Fact]
        public void VideoPlayerTakesPlayPauseAndSeekInTurn()
        {
            // The video player as its prefab holds it: the player, its material output and a material.
            var go = new GameObject("VideoPlayer");
            go.SetActive(false);
            var video = go.AddComponent<VideoPlayer>();
            var player = go.AddComponent<MediaPlayer>();
            void Set(string field, object value) => typeof(VideoPlayer).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(video, value);
            Set("mediaPlayer", player);
            Set("applyToMaterial", go.AddComponent<ApplyToMaterial>());
            Set("baseMaterial", new Material((Shader)null));
            ((IMediaObject)video).SetInitParameters(new VideoPlayer.State { Url = "https://127.0.0.1/v.mp4", IsPlaying = true });
            go.SetActive(true);
            void Frames() { for (int i = 0; i < 5; i++) EngineLoop.Frame(0.1f); }
            Frames();
            Assert.True(player.IsPlaying());
            // As the page's VideoPlayer.Play (already playing), Pause and Seek queue them.
            video.QueueLocalState(new VideoPlayer.State { IsPlaying = true });
            Frames();
            video.QueueLocalState(new VideoPlayer.State { IsPaused = true });
            Frames();
            Assert.True(player.IsPaused());
            video.QueueLocalState(new VideoPlayer.State { Time = 100 });
            Frames();
            Assert.Equal(100, video.GetCurrentState().Time);
            Object.DestroyImmediate(go);
        }
    }
}
