/*
 * Components implementing this receive a NetworkAwake call.
 */
namespace Zensatra.Interfaces
{
    using Zensatra.Protocol.Proto;

    public interface INetworkComponent
    {
        void NetworkAwake();
    }
}
