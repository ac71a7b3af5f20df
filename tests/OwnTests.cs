/*
 * Checks three utilities. First, WdlResampler converts one second of a 48 kHz tone to 44.1 kHz
 * while keeping its length and pitch. Second, Dispatcher.RunOnMainThread called from a worker
 * thread runs its action only on the next engine frame, on the test's thread. Third, Base64 URL
 * encoding round-trips text whose encoding needs padding and both URL-safe characters.
 */
using System;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;
using Zensatra.Audio.Resampler;
using Zensatra.Managers;
using Zensatra.Utils;

namespace Zensatra.Tests
{
    public class OwnTests
    {
        [Fact]
        public void WdlResamplerTurns48kInto44k1WithTheRightLengthAndPitch()
        {
            // QueuedAudioSource's settings, fed 50 packets of 20 ms of a 1 kHz tone at amplitude 0.5.
            var resampler = new WdlResampler();
            resampler.SetMode(true, 2, false, 64, 32);
            resampler.SetFilterParms(0.693f, 0.707f);
            resampler.SetFeedMode(true);
            resampler.SetRates(48000, 44100);
            var output = new System.Collections.Generic.List<float>();
            for (int p = 0; p < 50; p++)
            {
                // The sine phase counts samples from the start of the stream, p * 960 + i, so the
                // tone runs on across packets.
                int n = resampler.ResamplePrepare(960, 1, out float[] inbuf, out int offset);
                for (int i = 0; i < n; i++) inbuf[offset + i] = 0.5f * (float)Math.Sin(2 * Math.PI * 1000 * (p * 960 + i) / 48000.0);
                var outbuf = new float[960];
                int written = resampler.ResampleOut(outbuf, 0, n, outbuf.Length, 1);
                output.AddRange(new ArraySegment<float>(outbuf, 0, written));
            }
            // 50 packets of 960 samples make 48000 input samples, one second, so about 44100
            // output samples are expected; the range allows a few held back by the filter.
            Assert.InRange(output.Count, 44090, 44100);             // one second at 44.1 kHz
            int crossings = 0;
            // Starting at 22051 compares samples from 22050 on, the second half second, past the
            // filter's start. A 1 kHz tone gives about 500 upward crossings in those roughly 22050
            // samples.
            for (int i = 22051; i < 44100 && i < output.Count; i++)
                if (output[i - 1] < 0 && output[i] >= 0) crossings++;
            Assert.InRange(crossings, 499, 501);                    // still 1 kHz over the last 0.5 s
        }

        [Fact]
        public void DispatcherRunsAnActionFromAnotherThreadOnTheNextFrame()
        {
            var go = new GameObject("Dispatcher");
            go.AddComponent<Dispatcher>();
            int mainThread = Thread.CurrentThread.ManagedThreadId, ranOn = 0;
            var worker = new Thread(() => Dispatcher.RunOnMainThread(() => ranOn = Thread.CurrentThread.ManagedThreadId));
            worker.Start();
            worker.Join();
            // After Join the action is only queued, so ranOn is still 0.
            Assert.Equal(0, ranOn);
            // Advancing one frame on this thread runs the queued action here.
            EngineLoop.Frame(0.02f);
            Assert.Equal(mainThread, ranOn);
            UnityEngine.Object.DestroyImmediate(go);
        }

        [Fact]
        public void Base64UrlRoundTripsAPaddedJwtPart()
        {
            // The text is chosen so its encoding contains both '-' and '_' and has a length that
            // is not a multiple of four once padding is removed.
            string text = "{\"sub\":\"<<???>>>!\"}";   // base64url: eyJzdWIiOiI8PD8_Pz4-PiEifQ
            string encoded = Base64.URLEncode(Encoding.UTF8.GetBytes(text));
            Assert.DoesNotContain("=", encoded);
            Assert.DoesNotContain("+", encoded);
            Assert.DoesNotContain("/", encoded);
            Assert.Contains("-", encoded);
            Assert.Contains("_", encoded);
            Assert.NotEqual(0, encoded.Length % 4);
            // Pad restores a length that is a multiple of four, which URLDecode is given here.
            Assert.Equal(0, Base64.Pad(encoded).Length % 4);
            Assert.Equal(text, Base64.URLDecode(Base64.Pad(encoded)));
        }
    }
}
