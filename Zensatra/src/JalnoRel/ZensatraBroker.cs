/*
 * Serializable message shapes: a topic with typed args, a topic with args as a raw string, and
 * wrappers that each hold a single bool, float, int or string value.
 */
using System;

namespace Zensatra.JalnoRel
{
    [Serializable]
    public struct Message<T>
    {
        public string topic;
        public T args;
    }
    
    [Serializable]
    public struct RawMessage
    {
        public string topic;
        /// <summary>
        /// Args kept as an unparsed string, for cases where the type is known only once the topic
        /// is read.
        /// </summary>
        public string args;
    }
    
    [Serializable]
    public struct BooleanMessage
    {
        public bool value;
    }
    
    [Serializable]
    public struct FloatMessage
    {
        public float value;
    }

    [Serializable]
    public struct IntMessage
    {
        public int value;
    }
    
    [Serializable]
    public struct StringMessage
    {
        public string value;
    }
}
