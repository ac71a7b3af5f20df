/*
 * Holds the voice packet message name as a bare string with no payload type.
 */
namespace Zensatra.Protocol.Message {
  public static class Voip {
    public const string EncodedPacket = "Voip.EncodedPacket";
  }
}
