using Google.Protobuf;
using Xunit;
using Zensatra.MessageQueue.Proto;

namespace Zensatra.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void MessageFrameRoundTripsThroughTheWire()
        {
            var frame = new MessageFrame { From = 7, Type = 0xDEADBEEFCAFEUL, Payload = ByteString.CopyFromUtf8("hi") };
            var back = MessageFrame.Parser.ParseFrom(frame.ToByteArray());
            Assert.Equal(frame, back);
        }
    }
}
