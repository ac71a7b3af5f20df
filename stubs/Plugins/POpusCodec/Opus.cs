// Stand-in for POpusCodec, the Opus wrapper (POpusCodec: OpusEncoder, OpusDecoder;
// POpusCodec.Enums: SamplingRate, Channels, OpusApplicationType, Delay), written from this
// program's calls only. Voice is really encoded and decoded: the calls go to the Concentus package
// (Opus in C#).
using System;
using Concentus;
using Concentus.Enums;
using POpusCodec.Enums;

namespace POpusCodec.Enums
{
    public enum SamplingRate { Sampling08000 = 8000, Sampling12000 = 12000, Sampling16000 = 16000, Sampling24000 = 24000, Sampling48000 = 48000 }

    public enum Channels { Mono = 1 }

    public enum OpusApplicationType { Voip, Audio, RestrictedLowDelay }

    // The frame length, in tenths of a millisecond.
    public enum Delay { Delay2dot5ms = 25, Delay5ms = 50, Delay10ms = 100, Delay20ms = 200, Delay40ms = 400, Delay60ms = 600 }
}

namespace POpusCodec
{
    public class OpusEncoder : IDisposable
    {
        readonly IOpusEncoder encoder;
        readonly int channels;
        readonly byte[] packet = new byte[4000];

        public int FrameSizePerChannel { get; }

        public OpusEncoder(SamplingRate rate, Channels channels, int bitrate, OpusApplicationType application, Delay delay)
        {
            if (!Enum.IsDefined(rate)) throw new ArgumentOutOfRangeException(nameof(rate), rate, "OpusEncoder: unsupported sampling rate");
            this.channels = (int)channels;
            var app = application == OpusApplicationType.Audio ? OpusApplication.OPUS_APPLICATION_AUDIO
                : application == OpusApplicationType.RestrictedLowDelay ? OpusApplication.OPUS_APPLICATION_RESTRICTED_LOWDELAY
                : OpusApplication.OPUS_APPLICATION_VOIP;
            encoder = OpusCodecFactory.CreateEncoder((int)rate, this.channels, app);
            encoder.Bitrate = bitrate;
            FrameSizePerChannel = (int)rate * (int)delay / 10000;
        }

        // One frame of FrameSizePerChannel samples per channel in, one Opus packet out.
        public byte[] Encode(float[] pcm)
        {
            lock (packet)
            {
                int length = encoder.Encode(pcm, FrameSizePerChannel, packet, packet.Length);
                return packet.AsSpan(0, length).ToArray();
            }
        }

        public void Dispose() { }
    }

    public class OpusDecoder : IDisposable
    {
        readonly IOpusDecoder decoder;
        readonly int channels;
        readonly float[] buffer;

        public OpusDecoder(SamplingRate rate, Channels channels)
        {
            this.channels = (int)channels;
            decoder = OpusCodecFactory.CreateDecoder((int)rate, this.channels);
            buffer = new float[(int)rate * 120 / 1000 * this.channels];
        }

        // Returns a fresh array each call: the callers keep the reference.
        public float[] DecodePacketFloat(byte[] packet)
        {
            lock (buffer)
            {
                int samples = decoder.Decode(packet, buffer, buffer.Length / channels, false);
                return buffer.AsSpan(0, samples * channels).ToArray();
            }
        }

        public void Dispose() { }
    }
}
