namespace Zensatra.MessageQueue {
    public static class Version {
        /// <summary>
        /// Version of the wire protocol. This version must exactly match on both ends of a connection.
        ///
        /// It might be possible to implement backwards-compatible deserialization, if required
        /// </summary>
        public const uint WIRE_VERSION = 3;
    }
}
