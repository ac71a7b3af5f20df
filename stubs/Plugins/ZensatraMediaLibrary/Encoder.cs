// Stand-in for the native hardware H.264 encoder (Zensatra.MediaLibrary.Video), which cannot be
// had here: it encodes nothing. At the target frame rate it raises EncodedFrame with the source
// texture's RGBA bytes (a Texture2D's pixels; blank for other textures), and its Header
// names only the size and rate.
using System;
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Zensatra.MediaLibrary.Video
{
    public class EncoderSettings
    {
        public int OutputBufferSize;
        public int TargetFramerate;
        public int TargetBitrate;
        public int Qmin;
        public int Qmax;
        public int Slices;
        public int Profile;
        public int Keyint_min;
        public int FramebufferCount;
        public int ThreadCount;
    }

    public class Encoder
    {
        /// <summary>
        /// The buffer is valid only during the call.
        /// </summary>
        public event Action<NativeArray<byte>> EncodedFrame;

        public byte[] Header { get; }

        private readonly int width;
        private readonly int height;
        private readonly float interval;
        private Texture source;
        private float nextFrameTime;

        public Encoder(int width, int height, GraphicsFormat format, EncoderSettings settings)
        {
            this.width = width;
            this.height = height;
            interval = 1f / Mathf.Max(1, settings.TargetFramerate);
            MemoryStream header = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(header))
            {
                writer.Write(width);
                writer.Write(height);
                writer.Write(settings.TargetFramerate);
            }
            Header = header.ToArray();
        }

        public void Init(Texture source)
        {
            this.source = source;
            nextFrameTime = Time.time;
        }

        public void Update()
        {
            if (source == null || Time.time < nextFrameTime)
            {
                return;
            }
            nextFrameTime = Time.time + interval;
            byte[] frame = new byte[width * height * 4];
            if (source is Texture2D texture)
            {
                Color32[] pixels = texture.GetPixels32();
                for (int i = 0; i < pixels.Length && i * 4 + 3 < frame.Length; i++)
                {
                    frame[i * 4] = pixels[i].r;
                    frame[i * 4 + 1] = pixels[i].g;
                    frame[i * 4 + 2] = pixels[i].b;
                    frame[i * 4 + 3] = pixels[i].a;
                }
            }
            NativeArray<byte> data = new NativeArray<byte>(frame, Allocator.Temp);
            EncodedFrame?.Invoke(data);
            data.Dispose();
        }

        public void Stop()
        {
            source = null;
        }
    }
}
