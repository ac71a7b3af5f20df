/*
 * Hands out one clip per GetClip call from Clips according to Type, keeping clipIndex between
 * calls. Single always returns the first clip, Sequence steps forward and wraps to the start, and
 * Random picks any clip. Reset sets the index back so the next Sequence call returns index 0.
 */
using UnityEngine;
using UnityEngine.Audio;
using System.Linq;
using System.Collections.Generic;

namespace Zensatra.Audio
{
    public class AudioClipList : MonoBehaviour
    {
        private int clipIndex = -1;
        public ListType Type = ListType.Sequence;
        public List<AudioClip> Clips = new List<AudioClip>();
        public enum ListType
        {
            None = 0,
            Single = 10,
            Sequence = 20,
            Random = 30
        }

        public void Reset()
        {
            clipIndex = -1;
        }

        public AudioClip GetClip()
        {
            switch (this.Type)
            {
                case ListType.Single:
                    clipIndex = 0;
                    break;
                case ListType.Sequence:

                    // With 3 clips the index advances -1→0→1→2, then 2+1=3 wraps to 0.
                    clipIndex = (int)Mathf.Repeat(clipIndex + 1, Clips.Count);
                    break;
                case ListType.Random:

                    clipIndex = GetRandomClipIndex(this.Clips, clipIndex);

                    break;
            }

            // Under None the index is left as it was, and an out-of-range index such as -1 yields
            // null.
            return this.Clips.ElementAtOrDefault(clipIndex);
        }

        static int GetRandomClipIndex(List<AudioClip> clips, int previousIndex)
        {
            AudioClip clip = clips.ElementAtOrDefault(Random.Range(0, clips.Count()));

            // IndexOf returns the first match, so a repeated clip always maps to its first
            // position.
            return clips.IndexOf(clip);
        }
    }
}
