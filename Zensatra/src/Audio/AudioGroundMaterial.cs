/*
 * Marks a ground object with a surface type and maps a given surface type to a footstep audio
 * path. Custom returns this object's CustomAudioString, and any unlisted type returns an empty
 * string.
 */
using UnityEngine;

namespace Zensatra.Audio
{
    public class AudioGroundMaterial : MonoBehaviour
    {
        public MaterialType SurfaceType;
        public string CustomAudioString;

        public string GetAudioString(MaterialType materialType)
        {
            return materialType switch
            {
                MaterialType.Wood => "Foley/Fs/Generic/Parquet",
                MaterialType.Concrete => "Foley/Fs/Generic/Concrete",
                MaterialType.Gravel => "Foley/Fs/Generic/Gravel",
                MaterialType.Grass => "Foley/Fs/Generic/Grass",
                MaterialType.Custom => CustomAudioString,
                _ => ""
            };
        }
    }
}
