/*
 * A serializable pairing of an exposed mixer variable name with a volume channel, plus a list of
 * surface material kinds.
 */
using System;
using Zensatra.Managers;

namespace Zensatra.Audio
{
    [Serializable]
    public struct ZensatraAudioMixerChannel
    {
        public string ExposedVariableName;
        public VolumeChannel VolumeChannel;
    }
    
    public enum MaterialType { None, Wood, Concrete, Gravel, Grass, Custom }
}
