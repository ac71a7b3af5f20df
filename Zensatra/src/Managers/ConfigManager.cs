using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zensatra.Managers
{
    /// <summary>
    /// Manages the configuration of the client for connecting to services and other environment settings.
    /// </summary>
    public class ConfigManager
    {
        const string CONFIG_FILE = "glueconfig";
        const string CONFIG_FILE_GLUEBASEURL = "gluebaseurl=";
        const string CONFIG_FILE_GLUEOSURL = "glueosurl=";


        static readonly ZensatraConfig DEFAULT_CONFIG = new ZensatraConfig
        {
            ForceTunneling = false, EnableCloudWatchLog = false,
            ZensatraBaseUrl = "https://staging.app.example",
            JalnoRelUrl = "https://os.internal.app.example",
            GetRooms = "/get-room",
            GetWorkspaces = "/get-user-teams",
            StartSession = "/start-session",
            GenerateSignedUrl = "/upload-file",
            UpdateSessionObject = "/update-session-object",
            GraphQL = "/graphql",
            DailyShare = "/dailyshare.html",
            Loading = "/loading.html",
            WebRTCDataClient = "/webrtc-data-client.html",
            AUTH0_Namespace = "auth.app.example",
            CognitoNamespace_Namespace = "https://cognito-idp.eu-west-1.amazonaws.com/<COGNITO_USER_POOL_ID>",
            AUTH0_AppClientId = "<AUTH0_APP_CLIENT_ID>",
            AUTH0_WebClientId = "<AUTH0_WEB_CLIENT_ID>",
            Cognito_ClientId = "<COGNITO_CLIENT_ID>",
            ClearWebCache = "ClearWebCache"
        };
        /// <summary>
        /// DEFAULT_CONFIG is treated as a value here; the boxing below relies on ZensatraConfig
        /// being a struct.
        /// </summary>
        static ZensatraConfig config = DEFAULT_CONFIG;
        static bool configurationLoaded = false;

        public static ZensatraConfig Config
        {
            get
            {
                // Loading happens lazily on first read and runs only once per process.
                LoadFromEnvironmentOrDefault();
                return config;
            }
        }

        private static void LoadFromConfigFile(ref ZensatraConfig config)
        {
            var zensatraConfigFile = Resources.Load<TextAsset>(CONFIG_FILE);

            if (zensatraConfigFile != null)
            {
                // Lines split on '\n' keep any trailing '\r', which TrimEnd in ParseStringConfig
                // removes.
                var configLines = zensatraConfigFile.text.Split('\n');

                foreach (string line in configLines)
                {
                    if (!String.IsNullOrEmpty(line))
                    {
                        // Only the two URL keys are read from the file; other lines are ignored.
                        if(line.StartsWith(CONFIG_FILE_GLUEBASEURL))
                        {
                            ParseStringConfig(CONFIG_FILE_GLUEBASEURL, line, ref config.ZensatraBaseUrl);
                        } 
                        else if(line.StartsWith(CONFIG_FILE_GLUEOSURL))
                        {
                            ParseStringConfig(CONFIG_FILE_GLUEOSURL, line, ref config.JalnoRelUrl);
                        }
                    }
                }
            }
            else
            {
                Debug.LogError("Config::LoadFromEnvironmentOrDefault: Failed to load glueconfig");
            }
        }

        private static void ParseStringConfig(string valueName, string valueLine, ref string valueRef)
        {
            // Replace removes every occurrence of the key, not just the prefix, so a URL
            // containing the key text would be altered.
            string url = valueLine.Replace(valueName, "").TrimEnd();
            // An empty value leaves the current URL unchanged.
            if(!String.IsNullOrEmpty(url))
            {
                Debug.Log("Config::ParseStringConfig: " + valueName + url);
                valueRef = url;
            }
        }

        /// <summary>
        /// Loads the configured values for the client from default config or from the command line.
        /// </summary>
        public static void LoadFromEnvironmentOrDefault()
        {
            if (configurationLoaded)
            {
                return;
            }

            LoadFromConfigFile(ref config);

            // The flag is set before arguments are read, so the file and command line are never
            // applied twice.
            configurationLoaded = true;

            var args = Environment.GetCommandLineArgs();

            var fields = typeof(ZensatraConfig).GetFields();
            // Command-line names are "-" plus the field name, compared case-insensitively, e.g.
            // "-zensatraBaseUrl" sets ZensatraBaseUrl.
            var argNames = fields.Select(field => "-" + field.Name).ToArray();

            for (int i = 0; i < argNames.Length; i++)
                argNames[i] = argNames[i].ToLowerInvariant();

            // The config is boxed because FieldInfo.SetValue on an unboxed struct would change
            // only a copy.
            object configBoxed = config;

            for (int i = 0; i < args.Length; i++)
            {
                var index = Array.IndexOf(argNames, args[i].ToLowerInvariant());
                if (index != -1)
                {
                    // A bool field is a bare switch and always set true; it takes no value
                    // argument.
                    if (fields[index].FieldType == typeof(bool))
                        fields[index].SetValue(configBoxed, true);
                    else if (i < args.Length - 1)
                    {
                        fields[index].SetValue(configBoxed, args[i + 1]);
                        // Skips the value so it is not read as another option name.
                        i++;
                    }
                }
            }

            // Unboxing copies the changed fields back into the static config.
            config = (ZensatraConfig)configBoxed;
        }


        /// <summary>
        /// Overrides the gateway URL for the current runtime - override persists until session ends.
        /// </summary>
        /// <param name="url">New gateway URL.</param>
        public static void SetZensatraBaseUrl(string url)
        {
            config.ZensatraBaseUrl = url;
        }

        /// <summary>
        /// Overrides the server (legacy JalnoRel, now DailyShare) URL for the current runtime - override persists until session ends.
        /// </summary>
        /// <param name="url">New server URL.</param>
        public static void SetJalnoRelUrl(string url)
        {
            config.JalnoRelUrl = url;
        }
        
        public static void SetForceTunneling(bool forceTunneling)
        {
            config.ForceTunneling = forceTunneling;
        }
    }
}
