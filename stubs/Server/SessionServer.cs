// Stands in for the session server (a game's server) the client reaches over TCP and UDP.
using System;

namespace Zensatra.StandInServer
{
    public sealed class SessionServer : IDisposable
    {
        public readonly string SessionId = Guid.NewGuid().ToString();
        public SessionServer(Space space, string key) { }
        public void Dispose() { }
    }
}
