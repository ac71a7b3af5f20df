using System.IO;

namespace Zensatra.Network
{
    public partial class WebSocketServer
    {
        internal string userName;
        internal string password;
        internal bool acceptOnce;

        /// <summary>
        /// Listens for clients that send their data by events. With a userName, clients must give
        /// these credentials (HTTP basic); without continuousAccept only one client is taken.
        /// The server binds loopback either way, so useLocalIP changes nothing here.
        /// </summary>
        public void Listen(string userName, string password, bool continuousAccept, bool useLocalIP)
        {
            this.userName = userName;
            this.password = password;
            acceptOnce = !continuousAccept;
            Listen((MemoryStream)null, null, true, true);
        }
    }
}
