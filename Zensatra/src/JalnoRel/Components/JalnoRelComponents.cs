/*
 * Serializable note layout and content data that uses strings for colors, fonts and alignment, a
 * release message carrying only an instance ID, and a platform description with a list of
 * capabilities.
 */
using Zensatra.Protocol.Proto;

namespace Zensatra.JalnoRel.Components
{
    [System.Serializable]
    public struct NoteData
    {
        public string content;
        public string alignment;
        public string fontColor;
        public string font;
        public string fontStyle;
        public float fontSize;
        public float width;
        public float height;
        public string bgColor;
        /// <summary>
        /// Identifies the note instance, and a release message carries the same kind of ID.
        /// </summary>
        public uint instanceId;
        public bool isDuplicate;
        public UnityEngine.Vector3 objectScale;
    }
    
    [System.Serializable]
    public struct NoteReleaseData
    {
        public uint instanceId;
    }
    
    
    public struct PlatformInfo
    {
        public string OS;
        public string DeviceModel;
        public string PlatformType;
        public string[] Capabilities;
    }
}
