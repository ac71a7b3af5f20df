/*
 * Wraps a protobuf MessageFrame whose Type is a 64-bit hash of a message name and payload type,
 * and whose Payload holds the serialized body. A Message is built from a typed name and object,
 * from an empty body, or from a received frame, and Unwrap parses the payload back into T.
 */
using Google.Protobuf;
using Zensatra.MessageQueue.Proto;

namespace Zensatra.MessageQueue
{
    public class Message
    {
        public MessageFrame Raw { get; set; }
        public TypeHash Type => TypeHash.FromUInt64(Raw.Type);

        Message(MessageFrame frame)
        {
            Raw = frame;
        }

        public static Message Empty(string name) => new Message(new MessageFrame {
            Type = new TypeHash(name, typeof(Google.Protobuf.WellKnownTypes.Empty)).ToUInt64()
        });

        public static Message FromObject<T>(MessageName<T> name, T obj) where T : IMessage<T> => new Message(new MessageFrame {
            Type = name.Hash.ToUInt64(),
            Payload = obj.ToByteString()
        });

        public static Message FromFrame(MessageFrame frame) => new Message(frame);

        public T Unwrap<T>() where T : IMessage<T>, new() => Parser<T>.Instance.ParseFrom(Raw.Payload);

        static class Parser<T> where T : IMessage<T>, new()
        {
            /// <summary>
            /// Holds one parser per T, created on first use and reused by every Unwrap.
            /// </summary>
            public static readonly MessageParser<T> Instance = new MessageParser<T>(() => new T());
        }
    }
}
