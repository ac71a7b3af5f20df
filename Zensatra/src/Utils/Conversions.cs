/*
 * Extension and static methods that copy Unity vectors, rotations, colours and brush strokes into
 * protobuf messages and back, and turn unmanaged values into raw bytes and back. The reverse
 * conversions accept a missing message, so a partly filled protobuf still yields a usable value.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Mathematics;
using UnityEngine;
using Zensatra.Objects;
using Proto = Zensatra.Protocol.Proto;

namespace Zensatra.Utils
{
    /// <summary>
    /// Converts between Unity values and their protobuf messages. A missing message gives the
    /// default value.
    /// </summary>
    public static class Conversions
    {
        public static Proto.Vector3 ToVector3(this Vector3 v)
        {
            return new Proto.Vector3 { X = v.x, Y = v.y, Z = v.z };
        }

        public static Vector3 ToVector3(this Proto.Vector3 v)
        {
            return v == null ? Vector3.zero : new Vector3(v.X, v.Y, v.Z);
        }

        public static Proto.Vector4 ToVector4(this Vector4 v)
        {
            return new Proto.Vector4 { X = v.x, Y = v.y, Z = v.z, W = v.w };
        }

        public static Proto.Vector4 ToVector4(this Quaternion q)
        {
            return new Proto.Vector4 { X = q.x, Y = q.y, Z = q.z, W = q.w };
        }

        public static Proto.Vector4 ToVector4(this Color c)
        {
            return new Proto.Vector4 { X = c.r, Y = c.g, Z = c.b, W = c.a };
        }

        public static Quaternion ToQuaternion(this Proto.Vector4 v)
        {
            // A missing rotation becomes identity instead of the all-zero quaternion, which is not
            // a usable rotation.
            return v == null ? Quaternion.identity : new Quaternion(v.X, v.Y, v.Z, v.W);
        }

        public static Color ToColor(this Proto.Vector4 v)
        {
            // A missing colour gives default, all four channels 0, which is fully transparent
            // black.
            return v == null ? default : new Color(v.X, v.Y, v.Z, v.W);
        }

        /// <summary>
        /// The colour is left to the sender, which sets it on the message itself.
        /// </summary>
        public static Proto.Drawing2DStroke ToStroke(PaintingCanvas.BrushStroke s)
        {
            // Positions are 2-D: only X and Y are filled and Z stays 0. Any nonzero IsTextured
            // byte becomes true.
            return new Proto.Drawing2DStroke
            {
                Radius = s.Radius,
                StartPosition = new Proto.Vector3 { X = s.StartPosition.x, Y = s.StartPosition.y },
                EndPosition = new Proto.Vector3 { X = s.EndPosition.x, Y = s.EndPosition.y },
                Rotation = s.Rotation,
                StartStrength = s.StartStrength,
                EndStrength = s.EndStrength,
                IsTextured = s.IsTextured != 0,
                Order = s.Order
            };
        }

        public static PaintingCanvas.BrushStroke ToStroke(Proto.Drawing2DStroke s)
        {
            // Reverse of the other ToStroke: a missing position reads as (0, 0), true becomes byte
            // 1 and false 0, and the colour is read from the message through ToColor.
            return new PaintingCanvas.BrushStroke
            {
                Radius = s.Radius,
                StartPosition = new float2(s.StartPosition?.X ?? 0, s.StartPosition?.Y ?? 0),
                EndPosition = new float2(s.EndPosition?.X ?? 0, s.EndPosition?.Y ?? 0),
                Color = s.Color.ToColor(),
                Rotation = s.Rotation,
                StartStrength = s.StartStrength,
                EndStrength = s.EndStrength,
                IsTextured = (byte)(s.IsTextured ? 1 : 0),
                Order = s.Order
            };
        }

        /// <summary>
        /// The raw bytes of a blittable value, as sent in tool event data.
        /// </summary>
        public static byte[] ToBytes<T>(this T value) where T : unmanaged
        {
            // Views the local copy of value as a one-element span, reinterprets it as bytes in the
            // host's byte order and copies them out; an int 1 on a little-endian machine gives 01
            // 00 00 00.
            return MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1)).ToArray();
        }

        public static T FromBytes<T>(this byte[] data) where T : unmanaged
        {
            // Reads sizeof(T) bytes from the start of data; extra bytes are ignored and a shorter
            // array throws.
            return MemoryMarshal.Read<T>(data);
        }
    }
}
