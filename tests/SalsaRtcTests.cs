/*
 * Holds two independent checks. One covers Salsa3D lip sync moving a face's blend shapes over
 * EngineLoop frames. The other covers the static TCP stream of WebRTCSessionConnection, which
 * reads from an input stream that grows and passes writes to a send callback. The assembly
 * attribute turns off parallel runs for every test in the assembly, not just these.
 */
using System.IO;
using CrazyMinnow.SALSA;
using UnityEngine;
using Xunit;
using Zensatra.RTC;

// The engine stand-in's frame loop and objects are static: tests that run frames must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zensatra.Tests
{
    public class SalsaRtcTests
    {
        [Fact]
        public void Salsa3DOpensTheMouthShapeOfTheAmplitudeBandAndClosesItInSilence()
        {
            var go = new GameObject("Talker");
            var face = go.AddComponent<SkinnedMeshRenderer>();
            var salsa = go.AddComponent<Salsa3D>();
            salsa.skinnedMeshRenderer = face;
            // Blend shapes 0, 1 and 2 are the small, medium and large mouth shapes.
            salsa.saySmallIndex = 0; salsa.sayMediumIndex = 1; salsa.sayLargeIndex = 2;

            // As SalsaLipSync feeds it: amplitude^0.65 * 0.012 (0.2 lands in the medium band).
            salsa.average = Mathf.Pow(0.2f, 0.65f) * 0.012f;
            // Five 0.02 s frames let the medium shape reach at least 40 while the other two stay
            // at 0.
            for (int i = 0; i < 5; i++) EngineLoop.Frame(0.02f);
            Assert.Equal("Medium", salsa.say);
            Assert.True(face.GetBlendShapeWeight(1) >= 40f);
            Assert.Equal(0f, face.GetBlendShapeWeight(0));
            Assert.Equal(0f, face.GetBlendShapeWeight(2));

            salsa.average = 0f;
            // Eight frames of silence bring the state back to Rest and the medium weight down to
            // 0.
            for (int i = 0; i < 8; i++) EngineLoop.Frame(0.02f);
            Assert.Equal("Rest", salsa.say);
            Assert.Equal(0f, face.GetBlendShapeWeight(1));
            Object.Destroy(go);
            // Destroy is deferred, so one more frame removes the object before the next test runs.
            EngineLoop.Frame(0.02f);
        }

        [Fact]
        public void WebRTCTcpStreamReadsAppendsInOrderAndWritesToTheSendCallback()
        {
            byte[] sent = null; int sentLength = -1;
            var input = new MemoryStream();
            // The constructor stores its stream in the static customTcpStream. Reads come from
            // input, and writes go to the callback as buffer and count.
            new WebRTCSessionConnection("channel", "", null, (d, n) => { sent = d; sentLength = n; }, null, input, new MemoryStream());
            var tcp = WebRTCSessionConnection.customTcpStream;
            // Append moves the MemoryStream's position to its end. The reads below still return
            // earlier bytes, which shows the TCP stream keeps its own read offset.
            void Append(params byte[] b) { lock (input) { input.Seek(0, SeekOrigin.End); input.Write(b, 0, b.Length); } }

            var buf = new byte[8];
            Append(1, 2, 3);
            Assert.Equal(2, tcp.Read(buf, 0, 2));
            Append(4, 5);
            // Six bytes are requested but only 3, 4 and 5 remain, so Read returns 3 without
            // waiting for more.
            Assert.Equal(3, tcp.Read(buf, 2, 6));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, buf[..5]);
            // Once everything has been read, Read returns 0 instead of blocking.
            Assert.Equal(0, tcp.Read(buf, 0, 8));

            tcp.Write(new byte[] { 9, 8, 7 }, 0, 3);
            Assert.Equal(3, sentLength);
            Assert.Equal(new byte[] { 9, 8, 7 }, sent);

            tcp.Dispose();
            // After Dispose, a read throws IOException.
            Assert.Throws<IOException>(() => tcp.Read(buf, 0, 1));
        }
    }
}
