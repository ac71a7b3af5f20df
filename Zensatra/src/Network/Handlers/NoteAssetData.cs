/*
 * Serializable note asset data. Unlike NoteData, it holds alignment, font and colors as protocol
 * types, and clientLockId in place of an instance ID.
 */
using System;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Newtonsoft.Json;

namespace Zensatra.Network.Handlers
{
    [Serializable]
    public struct NoteAssetData
    {
        public string content;
        public Zensatra.Protocol.Proto.NoteAlignment alignment;
        public Zensatra.Protocol.Proto.Vector4 fontColor;
        public Zensatra.Protocol.Proto.NoteFont font;
        /// <summary>
        /// Font style is held as a uint here, while NoteData holds it as a string.
        /// </summary>
        public uint fontStyle;
        public float fontSize;
        public float width;
        public float height;
        public Zensatra.Protocol.Proto.Vector4 bgColor;
        public uint clientLockId;
        public bool isDuplicate;
        public UnityEngine.Vector3 objectScale;
    }
}
