/*
 * Runtime settings consisting of two feature flags, base URLs, endpoint names or paths, auth
 * namespaces and client IDs, and a web cache clearing setting.
 */
namespace Zensatra.Managers
{
    public struct ZensatraConfig
    {
        public bool ForceTunneling;
        public bool EnableCloudWatchLog;

        public string ZensatraBaseUrl;
        public string JalnoRelUrl;
        
        /// <summary>
        /// These string fields are not combined with ZensatraBaseUrl anywhere in this struct.
        /// </summary>
        public string GetRooms;
        public string GetWorkspaces;
        public string StartSession;
        public string GenerateSignedUrl;
        public string UpdateSessionObject;
        public string GraphQL;
        public string DailyShare;
        
        public string Loading;
        public string WebRTCDataClient;
        
        public string AUTH0_Namespace;
        public string CognitoNamespace_Namespace;

        public string AUTH0_AppClientId;
        public string AUTH0_WebClientId;

        public string Cognito_ClientId;
        
        public string ClearWebCache;
    }
}
