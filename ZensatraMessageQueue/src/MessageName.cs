/*
 * Pairs a message name with its payload type T and precomputes the TypeHash that frames carry for
 * that pair.
 */
using Google.Protobuf;

namespace Zensatra.MessageQueue
{
    public class MessageName<T> where T : IMessage<T>
    {
        public string Name { get; }
        public TypeHash Hash { get; }

        public MessageName(string name)
        {
            Name = name;
            Hash = new TypeHash(name, typeof(T));
        }

        public override string ToString() => $"{Name} ({typeof(T).Name})";
    }
}
