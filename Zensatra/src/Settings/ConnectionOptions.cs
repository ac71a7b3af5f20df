/*
 * Declares command-line options for reaching a session server; Port falls back to 7780 and Host
 * and SessionKey to null when omitted.
 */
using UnityEngine;
using CommandLine;

namespace Zensatra.Settings
{
    public class ConnectionOptions
    {
        [Option(Default = null, HelpText = "Hostname or IP of session server")]
        public string Host { get; set; }

        [Option(Default = 7780, HelpText = "Port of session server")]
        public int Port { get; set; }

        [Option(Default = null, HelpText = "Session authorisation key")]
        public string SessionKey { get; set; }
    }
}
