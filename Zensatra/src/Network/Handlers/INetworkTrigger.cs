/*
 * Names a network trigger through a getter and a setter.
 */
using Zensatra.Protocol.Proto;
using UnityEngine;

namespace Zensatra.Network.Handlers
{
    public interface INetworkTrigger
    {
        public string GetName();
        public void SetName(string name);
    }
}
