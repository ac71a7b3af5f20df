/*
 * Names two ping messages whose payload is protobuf's fieldless Empty, so only the name tells TCP
 * from UDP.
 */
using Google.Protobuf.WellKnownTypes;
using Zensatra.MessageQueue;

namespace Zensatra.Protocol.Message {
  public static class Server {
    public static readonly MessageName<Empty> PingTCP = new MessageName<Empty>("Server.PingTCP");
    public static readonly MessageName<Empty> PingUDP = new MessageName<Empty>("Server.PingUDP");
  }
}
