/*
 * Checks the generated protobuf types in three ways. It round-trips the MessageFrame envelope
 * through binary, round-trips enum-carrying messages through JSON, and confirms that a oneof's
 * case follows the field set last, even after a binary round trip. Generated messages compare by
 * value, so Assert.Equal checks every field.
 */
using Google.Protobuf;
using Xunit;
using Zensatra.MessageQueue.Proto;
using Zensatra.Protocol.Proto;
using Zensatra.Protocol.Proto.Avatar;
using Zensatra.Protocol.Proto.MediaObject;
using Zensatra.Protocol.Proto.Presentation;

namespace Zensatra.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void MessageFrameRoundTripsThroughTheWire()
        {
            // Type holds a value wider than 32 bits, so equality after the round trip shows the
            // full 64-bit value survives.
            var frame = new MessageFrame { From = 7, Type = 0xDEADBEEFCAFEUL, Payload = ByteString.CopyFromUtf8("hi") };
            var back = MessageFrame.Parser.ParseFrom(frame.ToByteArray());
            Assert.Equal(frame, back);
        }

        [Fact]
        public void ImportedEnumSchemasMatchTheirEnumsAndOneofCaseFollowsTheField()
        {
            // JSON goes through the descriptors of the reflection classes added to the three
            // hand-kept enum files, so a member missing from an imported schema fails here.
            var set = new SetEvent { Type = EventType.ControllerEmoji, BodyPart = BodyPart.Tool, Event = new Event { Tool = new ToolEvent { EventType = ToolEventType.Update } } };
            var trigger = new Trigger { Type = TriggerType.String, String = "x" };
            var start = new Start { Type = Start.Types.Type.WebView, State = new MediaObjectState { Video = new VideoState { CompleteState = new VideoCompleteState { State = VideoPlaybackState.Paused } } } };
            // JsonFormatter writes enum values by their schema names, such as BODY_PART_TOOL,
            // rather than as numbers.
            Assert.Contains("BODY_PART_TOOL", JsonFormatter.Default.Format(set));
            Assert.Equal(set, JsonParser.Default.Parse<SetEvent>(JsonFormatter.Default.Format(set)));
            Assert.Equal(trigger, JsonParser.Default.Parse<Trigger>(JsonFormatter.Default.Format(trigger)));
            Assert.Equal(start, JsonParser.Default.Parse<Start>(JsonFormatter.Default.Format(start)));
            // MediaManager tells video from web presentations by this case.
            start.State.Web = new WebState { Url = "u" };
            // Setting Web replaces the Video state in the same oneof, and the parsed copy reports
            // Web as its case.
            Assert.Equal(MediaObjectState.StateOneofCase.Web, Start.Parser.ParseFrom(start.ToByteArray()).State.StateCase);
        }
    }
}
