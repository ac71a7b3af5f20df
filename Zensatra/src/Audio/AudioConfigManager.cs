/*
 * At startup, reads Unity's current audio configuration and sets the real and virtual voice limits
 * from the Android fields on Android or from the other fields everywhere else. It then applies the
 * result with AudioSettings.Reset.
 */
using UnityEngine;

namespace Zensatra.Audio
{
    public class AudioConfigManager : MonoBehaviour
    {
        /// <summary>
        /// Used only when Application.platform is Android; MaxRealVoices covers every other
        /// platform.
        /// </summary>
        public int AndroidMaxRealVoices = 16;
        public int MaxRealVoices = 32;

        public int AndroidMaxVirtualVoices = 256;
        public int MaxVirtualVoices = 512;

        void Start()
        {
            var audioConfig = AudioSettings.GetConfiguration();

            bool isAndroid = Application.platform == RuntimePlatform.Android;
            audioConfig.numRealVoices = isAndroid ? AndroidMaxRealVoices : MaxRealVoices;
            audioConfig.numVirtualVoices = isAndroid ? AndroidMaxVirtualVoices : MaxVirtualVoices;
            AudioSettings.Reset(audioConfig);
        }
    }
}
