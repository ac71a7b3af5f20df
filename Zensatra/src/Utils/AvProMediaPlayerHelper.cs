using RenderHeads.Media.AVProVideo;
using UnityEngine;

namespace Zensatra.Utils
{
    public class AvProMediaPlayerHelper : MonoBehaviour
    {
        [SerializeField]
        MediaPlayer mediaPlayer;

        void Awake()
        {
        }

        /// <summary>Open the given URL and start playback immediately.</summary>
        public void SetUrlAndPlay(string url)
        {
            // autoPlay true starts playback once the media opens; mediaPlayer must be assigned or
            // this throws.
            mediaPlayer.OpenMedia(new MediaPath(url, MediaPathType.AbsolutePathOrURL), autoPlay: true);
        }

        /// <summary>Open the given URL without starting playback.</summary>
        public void SetUrl(string url)
        {
            mediaPlayer.OpenMedia(new MediaPath(url, MediaPathType.AbsolutePathOrURL), autoPlay: false);
        }
    }
}
