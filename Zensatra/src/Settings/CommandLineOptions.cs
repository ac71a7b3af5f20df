/*
 * Parses the process command line into OptionsT the first time Parsed is read and caches the
 * result in a static field, one for each OptionsT. Unknown arguments are ignored and "--" gets no
 * special handling. When parsing fails, the errors are logged and the cache stays null.
 */
using UnityEngine;
using CommandLine;

namespace Zensatra.Settings
{
    public class CommandLineOptions<OptionsT> where OptionsT : class
    {
        public static OptionsT Parsed
        {
            get
            {
                // A null cache means a failed earlier parse is tried again on every read of
                // Parsed.
                if (parsed == null) {
                    Parse();
                }
                return parsed;
            }
        }

        static void Parse() {
            var args = System.Environment.GetCommandLineArgs();
            var parser = new Parser(settings => {
                settings.EnableDashDash = false;
                settings.IgnoreUnknownArguments = true;
            });
            parser.ParseArguments<OptionsT>(args)
                .WithParsed<OptionsT>(opts => {
                    Debug.Log("CommandLineOptions<" + typeof(OptionsT).Name + ">: Parsed: " + parser.FormatCommandLine(opts));
                    parsed = opts;
                })
                .WithNotParsed<OptionsT>(errors => {
                    foreach (CommandLine.Error error in errors) {
                        Debug.LogError("CommandLineOptions<" + typeof(OptionsT).Name + ">: Error: " + error);
                    }
                });
        }

        private static OptionsT parsed;
    }
}
