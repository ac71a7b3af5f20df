/*
 * Declares authentication command-line options (gateway URL, meeting ID, custom zensatra URL);
 * each is null when the option is not given.
 */
using CommandLine;

namespace Zensatra.Settings
{
    public class AuthenticationOptions
    {
        [Option(Default = null, HelpText = "ZENSATRA Gateway URL")]
        public string GWURL { get; set; }

        [Option(Default = null, HelpText = "Meeting ID")]
        public string MID { get; set; }

        [Option(Default = null, HelpText = "Custom URL, zensatra://...")]
        public string url { get; set; }
    }
}
