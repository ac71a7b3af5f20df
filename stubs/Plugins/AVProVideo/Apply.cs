// Stand-in for RenderHeads AVPro Video's output components (RenderHeads.Media.AVProVideo:
// ApplyToMaterial, ApplyToMesh, AudioOutput), written from this program's calls only. They keep
// what they are given; no video frame or sound is produced.
using UnityEngine;

namespace RenderHeads.Media.AVProVideo
{
    public class ApplyToMaterial : MonoBehaviour
    {
        public MediaPlayer Player { get; set; }
        public Material Material { get; set; }
        public Vector2 Scale { get; set; } = new Vector2(1, 1);
        public Vector2 Offset { get; set; }
        public void Apply() { }
        public void ForceUpdate() { }
    }

    public class ApplyToMesh : MonoBehaviour
    {
        public Vector2 Scale { get; set; } = new Vector2(1, 1);
        public Vector2 Offset { get; set; }
    }

    public class AudioOutput : MonoBehaviour
    {
        public MediaPlayer Player { get; set; }
        public AudioSource GetAudioSource() => GetComponent<AudioSource>();
        public void SetAudioSourceEnabled(bool enabled)
        {
            var source = GetAudioSource();
            if (source != null) source.enabled = enabled;
        }
    }
}
