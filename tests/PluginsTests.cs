using System;
using System.Linq;
using POpusCodec;
using POpusCodec.Enums;
using Xunit;

namespace Zensatra.Tests
{
    public class PluginsTests
    {
        // Voice path as Microphone.cs and VOIPSystem.cs call it: 48 kHz mono, 128 kbit/s, 20 ms
        // frames; each decoded packet is a frame as long as the one encoded, with its energy.
        [Fact]
        public void OpusSineFrameSurvivesEncodeAndDecode()
        {
            using var encoder = new OpusEncoder(SamplingRate.Sampling48000, Channels.Mono, 128000, OpusApplicationType.Voip, Delay.Delay20ms);
            using var decoder = new OpusDecoder(SamplingRate.Sampling48000, Channels.Mono);
            int n = encoder.FrameSizePerChannel * (int)Channels.Mono;
            Assert.Equal(960, n);

            float[] decoded = null, previous = null;
            for (int f = 0; f < 10; f++)
            {
                var frame = Enumerable.Range(f * n, n).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 48000f)).ToArray();
                byte[] packet = encoder.Encode(frame);
                Assert.InRange(packet.Length, 1, frame.Length * 4 - 1);
                previous = decoded;
                decoded = decoder.DecodePacketFloat(packet);
                Assert.Equal(n, decoded.Length);
            }

            Assert.NotSame(previous, decoded);
            double inEnergy = 0.25 * 0.5 * n; // mean of (0.5 sin)^2 over whole periods
            double outEnergy = decoded.Sum(x => (double)x * x);
            Assert.InRange(outEnergy / inEnergy, 0.7, 1.3);
        }
    }
}
